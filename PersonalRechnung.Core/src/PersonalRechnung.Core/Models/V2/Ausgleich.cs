/*
 * Abstract base for a customer's balancing entry. It holds the full amount and the part not yet
 * assigned. From those two values it derives whether the entry is fully assigned and how much is
 * already assigned.
 */
namespace PersonalRechnung.Core.Models.V2;

public abstract class Ausgleich
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public Guid KundeId { get; set; }
    public Kunde Kunde { get; set; } = null!;
    
    public DateTime Datum          { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Has only a protected init, so a subclass constructor sets it; Zahlung sets
    /// AusgleichTyp.Zahlung.
    /// </summary>
    public AusgleichTyp Typ      { get; protected init; }

    public decimal Betrag        { get; set; }
    /// <summary>
    /// The unassigned rest. For example, Betrag 100 with VerbleibenBetrag 30 gives
    /// ZugeordneterBetrag 70. The entry counts as fully assigned once this value reaches 0 or less.
    /// </summary>
    public decimal VerbleibenBetrag  { get; set; }
    
    
    /// <summary>Verwendungszweck</summary>
    public string?  Referenz       { get; set; }
    
    public string?  Notiz          { get; set; }

    public ICollection<AusgleichZuordnung> Zuordnungen { get; init; } =
        new List<AusgleichZuordnung>();
    
    /// <summary>
    /// Ist der Ausgleich vollständig zugeordnet?
    /// </summary>
    public bool IstVollstaendigZugeordnet => VerbleibenBetrag <= 0m;

    /// <summary>
    /// Wie viel wurde bereits zugeordnet?
    /// </summary>
    public decimal ZugeordneterBetrag => Betrag - VerbleibenBetrag;
}
