namespace PersonalRechnung.Printing.DocumentFields;

/// <summary>
/// Eine geflattete, renderer-neutrale Dokumenteingabe: feste Felder plus
/// wiederholte Positionszeilen.
/// </summary>
/// <param name="Fields">Feldschlüssel → Anzeigewert (Schlüssel in
/// <see cref="DocumentFieldKeys"/>).</param>
/// <param name="PositionRows">0..n wiederholte Positionszeilen.</param>
public sealed record FlatDocumentData(
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<FlatRow> PositionRows);

/// <summary>Eine Positionszeile: Spaltenschlüssel → Anzeigewert.</summary>
public sealed record FlatRow(IReadOnlyDictionary<string, string> Values);
