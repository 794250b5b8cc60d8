namespace PersonalRechnung.Core.Models.V2;

/// <summary>
///  Die Rechnung mit Positionen und Gesamtbetrag.
/// </summary>
public class Rechnung
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public Guid KundeId { get; set; }
    /// <summary>
    /// Navigation for KundeId. The null! default assumes the reference is assigned or loaded before
    /// use.
    /// </summary>
    public Kunde Kunde { get; set; } = null!;

    /// <summary>Verweis auf die Rechnung, auf die sich diese bezieht (optional).</summary>
    public Guid? BezugRechnungId { get; set; }

    /// <summary>
    /// Navigation for BezugRechnungId. It is null when the invoice refers to no other invoice.
    /// </summary>
    public Rechnung? BezugRechnung { get; set; }
    
    /// <summary>Rechnungsnummer</summary>
    public required string Nummer { get; set; }
    
    /// <summary>Art der Rechnung</summary>
    public RechnungsTyp Typ { get; set; }
    
    /// <summary>Status der Rechnung</summary>
    public RechnungsStatus Status { get; set; }
    
    /// <summary>Rechnungsdatum (UTC)</summary>
    public DateTime Datum { get; set; } = DateTime.UtcNow;
    
    /// <summary>Mahnstufe</summary>
    public int? Mahnstufe { get; set; }
    
    public DateTime? Faelligkeitsdatum { get; set; }
    
    /// <summary>Waehrungscode (ISO 4217, Default EUR).</summary>
    public string Waehrung { get; set; } = "EUR";
    
    /// <summary>Gesamtbetrag (Summe aller Positionen).</summary>
    public decimal Gesamtbetrag { get; set; } = 0m;

    /// <summary>Offener Betrag (Rest nach Ausgleich). 0 = vollstaendig ausgeglichen.</summary>
    public decimal OffenerBetrag { get; set; } = 0m;

    /// <summary>Ausgeglichener Betrag.</summary>
    public decimal AusgeglichenerBetrag => Gesamtbetrag - OffenerBetrag;

    /// <summary>Ist die Rechnung voll ausgeglichen? (OffenerBetrag &lt;= 0)</summary>
    public bool IstAusgeglichen => OffenerBetrag <= 0m;

    /// <summary>Ist die Rechnung teilausgeglichen?</summary>
    public bool IstTeilausgeglichen => AusgeglichenerBetrag > 0m && !IstAusgeglichen;

    /// <summary>
    /// Source for BerechneGesamtbetrag. Editing this list alone does not change Gesamtbetrag until
    /// that method runs again.
    /// </summary>
    public ICollection<RechnungsPosition> Positionen { get; init; } = new List<RechnungsPosition>();

    /// <summary>Zuordnungen von Ausgleichen zu dieser Rechnung.</summary>
    public ICollection<AusgleichZuordnung> AusgleichZuordnungen { get; init; } =
        new List<AusgleichZuordnung>();

    /// <summary>Kinder-Rechnungen in der Kette (Mahn-/Folgerechnungen mit BezugRechnung = diese Instanz).</summary>
    public ICollection<Rechnung> FolgeRechnungen { get; init; } = new List<Rechnung>();

    public ICollection<GutschriftRechnung> GutschriftAusglaiche { get; init; } = new List<GutschriftRechnung>();

    /// <summary>
    /// Berechnet den Gesamtbetrag aus den Positionen. Ist der offene Betrag 0,
    /// wird er auf den Gesamtbetrag gesetzt.
    /// </summary>
    public void BerechneGesamtbetrag()
    {
        // Sums gross prices (net plus VAT) of all positions, without rounding to cents. With no
        // positions the total is 0.
        Gesamtbetrag = Positionen.Sum(p => p.Gesamtpreis);
        // Only a zero open amount is replaced. Any other value is kept even if the new total
        // differs, e.g. 50 open stays 50 after the total changes from 119 to 238.
        if (OffenerBetrag == 0m) OffenerBetrag = Gesamtbetrag;
    }
}
