using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Ein Vorschlag zur Zusammenführung von Namens- und Schreibweisen-Dubletten (PRD 5.1.2.2).
/// </summary>
/// <typeparam name="T">Original-Stammdatum (z.B. Artikel).</typeparam>
/// <param name="IstExakt">
/// <c>true</c>: Übereinstimmung von normalisiertem Name und Ort. <c>false</c>: Tippfehler-Vorschlag.
/// </param>
public sealed record ZusammenfuehrVorschlag<T>(
    string VorgeschlagenerName,
    string? Ort,
    IReadOnlyList<T> Quellen,
    IReadOnlyList<string> VorkommendeNamen,
    bool IstExakt);
