namespace PersonalRechnung.Core.Models.V2;

/// <summary>
/// Ein Ausgleich durch Zahlung auf einem Konto.
/// </summary>
public class Zahlung : Ausgleich
{
    public Zahlung()
    {
        // Fixes the type that Ausgleich only lets subclasses set.
        Typ = AusgleichTyp.Zahlung;
    }

    public Guid KontoId { get; set; }
        public Konto Konto { get; set; } = null!;
}
