namespace PersonalRechnung.Core.Models.V2;

/// <summary>
/// Der Rechnungsempfaenger.
/// </summary>
public class Kunde
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    /// <summary>Pflicht: Name des Kunden</summary>
    public required string Name { get; set; }
    
    /// <summary>E-Mail</summary>
    public string? Email { get; set; }
    
    /// <summary>Adresse als Freitext</summary>
    public string? Adresse { get; set; }
    
    /// <summary>
    /// Invoices of this customer, linked back through Rechnung.KundeId.
    /// </summary>
    public ICollection<Rechnung> Rechnungen { get; init; } = new List<Rechnung>();

    /// <summary>
    /// Settlements of this customer, of any Ausgleich subtype such as Zahlung.
    /// </summary>
    public ICollection<Ausgleich> Ausglaiche { get; init; } = new List<Ausgleich>();
}
