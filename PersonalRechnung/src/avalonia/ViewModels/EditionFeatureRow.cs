namespace PersonalRechnung.ViewModels;

/// <summary>
/// Eine Zeile der Editionsübersicht: Feature-Bezeichnung mit drei Ja/Nein-Spalten je Edition.
/// </summary>
public sealed record EditionFeatureZeile(string Bezeichnung, bool InFrei, bool InBasis, bool InPro);
