using System.Diagnostics.CodeAnalysis;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Ein im Rahmen der Stammdaten zu prüfendes Element (z.B. ein Artikel oder eine Rechnungsposition).
/// Der Ort ist optional (PRD 5.1.2.2) - fehlt er, gelten namensgleiche Elemente ohne Ort als Dublette.
/// </summary>
/// <typeparam name="T">Original-Stammdatum (z.B. Artikel), wird für die Rückmeldung in der Ansicht benötigt.</typeparam>
public sealed record ZuPruefendesElement<T>(T Quelle, string Name, string? Ort = null);
