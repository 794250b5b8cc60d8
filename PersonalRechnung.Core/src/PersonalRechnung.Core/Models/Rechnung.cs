/*
 * Holds one invoice as an observable model for UI binding, with keys and a row-version token for
 * persistence. Net, tax and gross totals are computed on each read from the positions, after
 * spreading the overall discount across them by whole cents. The open amount subtracts the sum of
 * payment allocations that are not linked to a dunning notice, and the status is derived from that
 * open amount. Change hooks keep the payment terms consistent: setting a term in days moves the
 * due date, and switching to immediate payment stores the term and restores it when switched back.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class Rechnung : ObservableObject
{
    /// <summary>
    /// The initial value is a version 7 GUID, whose leading bits carry a timestamp, so new invoices
    /// get keys that sort roughly by creation time.
    /// </summary>
    [ObservableProperty, Key] public Guid id = Guid.CreateVersion7();
    [ObservableProperty] private string rechnungsnummer = string.Empty;
    [ObservableProperty] private int lfdNummer;
    [ObservableProperty] private DateOnly datum;
    [ObservableProperty] private DateOnly? faelligkeitsdatum;

    /// <summary>
    /// Fallback term in days, used when immediate payment is switched off and no earlier term was
    /// stored.
    /// </summary>
    public const int StandardZahlungszielTage = 14;

    [ObservableProperty] private int? zahlungsziel;

    /// <summary>
    /// Not observable and not generated as a property. It keeps the term that was active before
    /// SofortOhneAbzug was turned on, so the term can be restored later.
    /// </summary>
    private int? _zahlungszielVorSofort;

    [ObservableProperty] private bool sofortOhneAbzug;
    [ObservableProperty] private decimal? skontoProzent;
    [ObservableProperty] private int? skontoTage;

    [ObservableProperty] private Bankverbindung bankverbindung = new();
    [ObservableProperty] private string? steuerhinweis;

    [ObservableProperty] private bool isKleinunternehmer = true; 
    
    [ObservableProperty] private Rechnungstyp rechnungstyp = Rechnungstyp.Kleinunternehmer;
    
    [ObservableProperty] private Rechnungstyp steuerModusZumZeitpunkt = Rechnungstyp.Kleinunternehmer;
    [ObservableProperty] private string? steuerhinweisSnapshot;
    [ObservableProperty] private string? steuernummerSnapshot;
    [ObservableProperty] private string? ustIdSnapshot;

    [ObservableProperty] private string? floskelDanke;
    [ObservableProperty] private string? floskelAngebot;
    [ObservableProperty] private string? floskelAuftrag;
    [ObservableProperty] private string? floskelRechnung;

    [ObservableProperty] private DateOnly? lieferdatum;

    [ObservableProperty] private Guid kundeId;
    [ObservableProperty] private Kunde? kunde;
    [ObservableProperty] private string kundenname = string.Empty;
    [ObservableProperty] private string? kundenUstId;
    [ObservableProperty] private string? ansprechpartnerVorname;
    [ObservableProperty] private string? ansprechpartnerNachname;
    [ObservableProperty] private string waehrung = "EUR";
    [ObservableProperty] private Adresse? rechnungsadresse;
    [ObservableProperty] private Adresse? lieferadresse;

    [ObservableProperty] private string? notiz;
    [ObservableProperty] private string? referenz;
    [ObservableProperty] private VorlageTyp vorlageTyp = VorlageTyp.Rechnung;
    [ObservableProperty] private Guid? vorlageId;
    [ObservableProperty] private RechnungsStatus status;

    [ObservableProperty] private string? zahlungsartVorschlag;
    [ObservableProperty] private string? eRechnungProfil;
    [ObservableProperty] private string? eRechnungId;

    [ObservableProperty] private List<Position> positionen = [];

    public List<ZahlungsZuordnung> ZahlungsZuordnungen { get; set; } = [];

    [ObservableProperty] private List<Mahnung> mahnungen = [];
    [ObservableProperty] private Money summeNetto;
    [ObservableProperty] private Money summeSteuer;
    [ObservableProperty] private Money summeBrutto;
    /// <summary>
    /// Uses the computed Brutto, not the stored SummeBrutto, so it follows the current positions
    /// and discount.
    /// </summary>
    [NotMapped] public Money OffenerBetrag => Brutto - BezahlterBetrag;
    [NotMapped] public Money BezahlterBetrag => ZahlungszuordnungenAufRechnungsrest;
    [ObservableProperty] private Money summeBezahlt;
    [ObservableProperty] private string? steuerAufschluesselungJson;
    [ObservableProperty] private Money rabattGesamt;
    [ObservableProperty] private Mahnstufe? mahnstufe;
    [ObservableProperty] private bool mahnstopp;
    
    [Timestamp] public byte[]? RowVersion { get; set; }
    
    [ObservableProperty] private DateTime createdAt = DateTime.UtcNow;
    [ObservableProperty] private DateTime? updatedAt;
    [ObservableProperty] private string? createdBy;
    [ObservableProperty] private string? updatedBy;

    public Rechnung()
    {
    }
    
    /// <summary>
    /// A null list counts as empty. Only allocations without a MahnungId are added up, so payments
    /// that go against a dunning notice do not reduce the invoice balance. For example, allocations
    /// of 5000 and 300 cents, where the 300 has a MahnungId, give 5000.
    /// </summary>
    [NotMapped]
    private Money ZahlungszuordnungenAufRechnungsrest => new(
        (ZahlungsZuordnungen ?? Enumerable.Empty<ZahlungsZuordnung>())
        .Where(z => z.MahnungId == null)
        .Sum(z => z.Betrag.Cents)
    );

    [NotMapped] public DateOnly EffektivesFaelligkeitsdatum => Faelligkeitsdatum ?? Datum;

    [NotMapped]
    public int TageUeberfaellig
    {
        get
        {
            // A default DateOnly means neither date has been set, so no overdue days are reported.
            var effectiveDueDate = EffektivesFaelligkeitsdatum;
            if (effectiveDueDate == default)
                return 0;

            var today = DateOnly.FromDateTime(DateTime.Today);
            // For a due date of the 10th and today being the 15th, this gives 5. A due date in the
            // future gives a negative number, which is raised to 0.
            var days = today.DayNumber - effectiveDueDate.DayNumber;
            return Math.Max(0, days);
        }
    }

    /// <summary>
    /// A paid invoice past its due date is not overdue, and neither is an unpaid one that is not
    /// yet due.
    /// </summary>
    [NotMapped]
    public bool IstUeberfaellig => TageUeberfaellig > 0 && OffenerBetrag.Cents > 0;

    public bool ShowZahlungsziel => !SofortOhneAbzug;
    public bool ShowSkonto => !SofortOhneAbzug && Zahlungsziel is > 0;

    partial void OnDatumChanged(DateOnly value)
    {
        // The generator only raises a notification for Datum itself, so the computed properties
        // that depend on it are raised by hand. The stored Faelligkeitsdatum is not recalculated
        // here.
        OnPropertyChanged(nameof(EffektivesFaelligkeitsdatum));
        OnPropertyChanged(nameof(TageUeberfaellig));
    }

    partial void OnFaelligkeitsdatumChanged(DateOnly? value)
    {
        OnPropertyChanged(nameof(EffektivesFaelligkeitsdatum));
        OnPropertyChanged(nameof(TageUeberfaellig));
    }
    
    partial void OnZahlungszielChanged(int? value)
    {
        // A term of 14 days on an invoice dated the 1st sets the due date to the 15th. Clearing
        // the term leaves the due date as it is.
        if (Datum != default && value is not null)
        {
            Faelligkeitsdatum = Datum.AddDays(value.Value);
        }

        OnPropertyChanged(nameof(ShowSkonto));
        OnPropertyChanged(nameof(ShowZahlungsziel));
    }

    partial void OnSofortOhneAbzugChanged(bool value)
    {
        if (value)
        {
            // The term is stored before it is cleared, because clearing it loses the value.
            // Clearing it re-enters OnZahlungszielChanged with null, which leaves the due date
            // alone, so the due date is then set to the invoice date.
            _zahlungszielVorSofort = Zahlungsziel ?? StandardZahlungszielTage;

            if (Zahlungsziel is not null)
            {
                Zahlungsziel = null;
            }

            if (Datum != default)
            {
                Faelligkeitsdatum = Datum;
            }
        }
        else if (Zahlungsziel is null)
        {
            // Setting the term re-enters OnZahlungszielChanged, which recomputes the due date from
            // Datum. A term that is already set is kept.
            Zahlungsziel = _zahlungszielVorSofort ?? StandardZahlungszielTage;
        }

        OnPropertyChanged(nameof(ShowZahlungsziel));
        OnPropertyChanged(nameof(ShowSkonto));
    }

    partial void OnSkontoProzentChanged(decimal? value)
    {
        if (value.HasValue)
        {
            // Rounds to one decimal place, with halves going away from zero, so 2.25 becomes 2.3
            // and 2.24 becomes 2.2.
            var gerundet = decimal.Round(value.Value, 1, MidpointRounding.AwayFromZero);
            // The value is assigned again only when rounding changed it. The nested call then
            // finds an already rounded value and stops, so the setter does not recurse endlessly.
            if (gerundet != value.Value)
            {
                SkontoProzent = gerundet;
            }
        }
    }

    partial void OnKundeChanged(Kunde? value)
    {
        // The name goes through the generated property and raises a notification. The contact
        // fields are written directly and raise none. A null customer clears all three.
        Kundenname = value?.Name ?? string.Empty;
        ansprechpartnerNachname = value?.Ansprechpartner?.Nachname;
        ansprechpartnerVorname = value?.Ansprechpartner?.Vorname;
    }

    partial void OnRabattGesamtChanged(Money value)
    {
        // Only the discount raises these computed totals. Edits to the positions list do not
        // notify them here.
        OnPropertyChanged(nameof(Netto));
        OnPropertyChanged(nameof(Steuer));
        OnPropertyChanged(nameof(Brutto));
    }
    
    
    public void AktualisiereStatus()
    {
        Status = BerechneStatus();
    }

    public RechnungsStatus BerechneStatus()
    {
        return BerechneStatus(this);
    }
    
    /// <summary>
    /// The checks run in order. A cancelled invoice stays cancelled, a zero balance counts as paid,
    /// a positive balance as open, and a negative, overpaid balance as in progress. An invoice with
    /// no positions has a zero balance and so counts as paid.
    /// </summary>
    public static RechnungsStatus BerechneStatus(Rechnung r)
    {
        if (r.Status == RechnungsStatus.Storniert)
            return RechnungsStatus.Storniert;

        if (r.OffenerBetrag.IsZero)
            return RechnungsStatus.Bezahlt;

        if (r.OffenerBetrag.Cents > 0)
            return RechnungsStatus.Offen;

        return RechnungsStatus.InBearbeitung;
    }
    
    /// <summary>
    /// Returns each position with its net value in cents after its share of the overall discount
    /// has been taken off.
    /// </summary>
    public IReadOnlyList<(Position Position, Money Nettowert)> GetNettoNachGesamtRabattProPosition()
    {
        var positionen = (Positionen ?? Enumerable.Empty<Position>()).ToList();
        var ergebnis = new List<(Position Position, Money Nettowert)>();

        if (positionen.Count == 0)
        {
            return ergebnis;
        }

        // A negative position sum counts as 0, so it neither takes part of the discount nor lowers
        // the total.
        var basisNetto = positionen
            .Select(p => Math.Max(0L, p.Summe.Cents))
            .ToArray();
        var nettoGesamt = basisNetto.Sum();

        if (nettoGesamt <= 0 || RabattGesamt.Cents <= 0)
        {
            for (var i = 0; i < positionen.Count; i++)
            {
                ergebnis.Add((positionen[i], new Money(basisNetto[i])));
            }

            return ergebnis;
        }

        // The discount cannot be larger than the total net, so no position can go below zero
        // through its share.
        var rabattGesamt = Math.Min(RabattGesamt.Cents, nettoGesamt);
        var rabattAnteile = new long[positionen.Count];
        var remainder = new decimal[positionen.Count];
        var summeRabatt = 0L;

        for (var i = 0; i < positionen.Count; i++)
        {
            // Shares are split by the largest-remainder method. For a discount of 100 cents on
            // nets of 100 and 200, the exact shares are 33.33 and 66.67, the rounded-down shares
            // are 33 and 66, and 1 cent is left over.
            var exakterAnteil = (decimal)rabattGesamt * basisNetto[i] / nettoGesamt;
            var anteil = (long)Math.Floor(exakterAnteil);
            rabattAnteile[i] = anteil;
            remainder[i] = exakterAnteil - anteil;
            summeRabatt += anteil;
        }

        var offenerRabatt = rabattGesamt - summeRabatt;
        if (offenerRabatt > 0)
        {
            // The leftover cents go to the largest fractional parts first, and ties go to the
            // larger net. Each rounding-down loses less than a cent, so every position gets at
            // most one extra cent. In the example above, the cent goes to the second position,
            // which ends at 67 and then at a net of 133.
            var sortiert = Enumerable.Range(0, positionen.Count)
                .OrderByDescending(i => remainder[i])
                .ThenByDescending(i => basisNetto[i])
                .ToList();

            for (var i = 0; i < sortiert.Count && offenerRabatt > 0; i++, offenerRabatt--)
            {
                rabattAnteile[sortiert[i]]++;
            }
        }

        for (var i = 0; i < positionen.Count; i++)
        {
            var nettoNachRabatt = Math.Max(0L, basisNetto[i] - rabattAnteile[i]);
            ergebnis.Add((positionen[i], new Money(nettoNachRabatt)));
        }

        return ergebnis;
    }
   
    [NotMapped]
    public Money Netto
    {
        get
        {
            // The discount split is recalculated on every read, and Brutto triggers it twice, once
            // through Netto and once through Steuer.
            var summe = new Money(0);
            foreach (var (_, nettowert) in GetNettoNachGesamtRabattProPosition())
                summe += nettowert;
            return summe;
        }
    }
 
    [NotMapped]
    public Money Steuer
    {
        get
        {
            var summe = new Money(0);
            foreach (var (pos, nettowert) in GetNettoNachGesamtRabattProPosition())
            {
                // The tax factor is looked up for the position's service date, falling back to the
                // invoice date, so a rate that changes over time is applied for the right day.
                var steuerDatum = pos.Leistungsdatum ?? Datum;
                summe += nettowert * pos.Steuersatz.GetFaktor(steuerDatum);
            }

            return summe;
        }
    }

    /// <summary>
    /// This is derived on each read and is separate from the stored SummeBrutto field, which is
    /// never updated here.
    /// </summary>
    [NotMapped]
    public Money Brutto => Netto + Steuer;

}
