namespace PersonalRechnung.Core.Models.V2;

/// <summary>
/// Ein Konto, auf dem Zahlungen gebucht werden (z.B. Cash, Bank).
/// </summary>
public class Konto
{
    /// <summary>
    /// Jede Zahlung verweist auf ein Konto.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Bezeichnung des Kontos</summary>
    public required string Bezeichnung { get; set; }

    /// <summary>Art des Kontos, z.B. Bank, Cash, Kreditkarte</summary>
    public KontoArt Art { get; set; }

    /// <summary>IBAN, Kartennummer (optional)</summary>
    public string Kennung { get; set; }

    
    /// <summary>ein inaktives Konto bleibt lesbar, bekommt aber nichts Neues</summary>
    public bool Aktiv { get; set; } = true;
    
    /// <summary>
    /// Payments booked on this account. The list is init-only, so entries are added to it rather
    /// than the list being replaced.
    /// </summary>
    public ICollection<Zahlung> Zahlungen { get; init; } = new List<Zahlung>();
}
