namespace PersonalRechnung.Printing;

/// <summary>
/// Steuerblock der Vorlagen, orthogonal zum <see cref="DocumentKind"/>.
/// </summary>
public enum TaxRegime
{
    /// <summary>
    /// Members are numbered implicitly, so reordering them changes their numeric values.
    /// </summary>
    Kleinunternehmer,
    Regelbesteuerung,
    ReverseCharge
}
