namespace PersonalRechnung.Core.Models.V2;

/// <summary>
/// Eine Rechnungsposition: Ware/Dienstleistung, Menge & Einzelpreis (Netto), MwSt.-Satz.
/// </summary>
public class RechnungsPosition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    /// <summary>
    /// Foreign key of the owning invoice, paired with the Rechnung navigation below.
    /// </summary>
    public Guid RechnungId { get; set; }

    /// <summary>
    /// The derived amounts below are never rounded. Menge 2 at 50 gives 100 net, 19 VAT and 119
    /// gross, while Einzelpreis 0.99 gives MwstBetrag 0.1881.
    /// </summary>
    public Rechnung Rechnung { get; set; } = null!;

    /// <summary>Beschreibung der Position (z.B. "Beratung 2 Stunden")</summary>
    public required string Beschreibung { get; set; }

    /// <summary>Menge</summary>
    public decimal Menge { get; set; } = 1;

    /// <summary>Einzelpreis netto.</summary>
    public decimal Einzelpreis { get; set; } = 0m;

    /// <summary>MwSt.-Satz als Bruch (0,19 = 19%).</summary>
    public decimal MwstSatz { get; set; } = 0.19m;

    /// <summary>Nettobetrag = Menge × Einzelpreis.</summary>
    public decimal Nettobetrag => Menge * Einzelpreis;

    /// <summary>MwSt.-Betrag = Nettobetrag × MwstSatz.</summary>
    public decimal MwstBetrag => Nettobetrag * MwstSatz;

    /// <summary>Gesamtpreis = Nettobetrag + MwstBetrag.</summary>
    public decimal Gesamtpreis => Nettobetrag + MwstBetrag;
}
