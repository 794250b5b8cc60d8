namespace PersonalRechnung.Services.Features;

/// <summary>
/// Edition der Anwendung. Pro ist der Vorgabewert (0): der automatische Mahnlauf laeuft nur,
/// solange die Edition <c>default</c> ist. Persistiert wird der Name (features.json).
/// </summary>
public enum AppEdition
{
    /// <summary>
    /// The value 0 is what default(AppEdition) yields. Persistence uses names, so reordering only
    /// changes the default.
    /// </summary>
    Pro = 0,
    Basis,
    Frei,
    Kleinunternehmer,
    StudentGetaetigt,
    FachkraftGetaetigt,
}
