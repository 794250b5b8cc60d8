/*
 * Carries data for the Mahnwesen services between layers; none of these types compute anything.
 * The policy type and its update request hold the same nine values: one base interest percentage,
 * plus a day count and a fee for each of four stages. CreateMahnungRequest describes one new
 * notice for a Rechnung. MahnfallDto is a flat row per invoice, combining customer address lines,
 * due dates, the next stage and computed amounts. The two records list, per Mahnung, the charged,
 * paid and open amounts side by side.
 */
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public sealed class MahnPolicyDto
{
    public decimal BasiszinsProzent { get; init; }
    public int TageZahlungserinnerung { get; init; }
    public decimal GebuehrZahlungserinnerung { get; init; }
    public int TageMahnung1 { get; init; }
    public decimal GebuehrMahnung1 { get; init; }
    public int TageMahnung2 { get; init; }
    public decimal GebuehrMahnung2 { get; init; }
    public int TageMahnung3 { get; init; }
    public decimal GebuehrMahnung3 { get; init; }
}

/// <summary>
/// This type mirrors MahnPolicyDto field for field but is a separate type, so code mapping between
/// them must copy all nine values.
/// </summary>
public sealed class MahnPolicyUpdateRequest
{
    public decimal BasiszinsProzent { get; init; }
    public int TageZahlungserinnerung { get; init; }
    public decimal GebuehrZahlungserinnerung { get; init; }
    public int TageMahnung1 { get; init; }
    public decimal GebuehrMahnung1 { get; init; }
    public int TageMahnung2 { get; init; }
    public decimal GebuehrMahnung2 { get; init; }
    public int TageMahnung3 { get; init; }
    public decimal GebuehrMahnung3 { get; init; }
}

public sealed class CreateMahnungRequest
{
    public Guid RechnungId { get; init; }
    public Mahnstufe Stufe { get; init; }
    /// <summary>
    /// Datum is nullable, so a request may leave the notice date unset.
    /// </summary>
    public DateOnly? Datum { get; init; }
    public decimal BasiszinsProzent { get; init; }
    public string? Text { get; init; }
    public MahnVersandart Versandart { get; init; }
    public string? Notiz { get; init; }
}

public sealed class MahnfallDto
{
    public Guid RechnungId { get; init; }
    public Guid? KundeId { get; init; }
    /// <summary>
    /// The strings default to empty rather than null, so consumers can format them without null
    /// checks.
    /// </summary>
    public string Rechnungsnummer { get; init; } = string.Empty;
    public string Kunde { get; init; } = string.Empty;
    public string KundeAdresseZeile1 { get; init; } = string.Empty;
    public string KundeAdresseZeile2 { get; init; } = string.Empty;
    public string KundeAdresseZeile3 { get; init; } = string.Empty;
    /// <summary>
    /// KundeTyp is a free string that falls back to "B2C" when not set.
    /// </summary>
    public string KundeTyp { get; init; } = "B2C";
    /// <summary>
    /// The Money amounts start as new(0), so an unset amount is zero, not null.
    /// </summary>
    public Money OffenerBetrag { get; init; } = new(0);
    public Mahnstufe? AktuelleMahnstufe { get; init; }
    public DateOnly Rechnungsdatum { get; init; }
    public DateOnly Faelligkeitsdatum { get; init; }
    public int TageUeberfaellig { get; init; }
    public Mahnstufe NaechsteMahnstufe { get; init; }
    public decimal VerzugszinsProzent { get; init; }
    public DateOnly? LetzteMahnungAm { get; init; }
    public int BisherigeMahnungenZurNaechstenStufe { get; init; }
    public Money BisherigeMahngebuehren { get; init; } = new(0);
    public Money Mahngebuehr { get; init; } = new(0);
    public Money VerzugszinsBetrag { get; init; } = new(0);
    public DateOnly FaelligAb { get; init; }
    public bool IstFaelligAmStichtag { get; init; }
}

/// <summary>
/// As positional records, two entries with equal values compare equal.
/// </summary>
public sealed record OffeneMahngebuehrInfo(
    Guid MahnungId,
    Mahnstufe Stufe,
    DateOnly Datum,
    Money Gebuehr,
    Money Bezahlt,
    Money Offen);

/// <summary>
/// This is like OffeneMahngebuehrInfo but adds Art, so one Mahnung can yield several entries of
/// different kinds.
/// </summary>
public sealed record OffeneMahnforderungInfo(
    Guid MahnungId,
    Mahnstufe Stufe,
    DateOnly Datum,
    MahnNebenforderungArt Art,
    Money Betrag,
    Money Bezahlt,
    Money Offen);
