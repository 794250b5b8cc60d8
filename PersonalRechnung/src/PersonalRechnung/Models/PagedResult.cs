namespace PersonalRechnung.Models;

/// <summary>
/// Repräsentiert ein paginiertes Ergebnis mit Items und Metadaten.
/// </summary>
public sealed class PagedResult<T>
{
    /// <summary>
    /// Die Listenelemente der aktuellen Seite.
    /// </summary>
    public required IReadOnlyList<T> Items { get; init; }

    /// <summary>
    /// Gesamtanzahl der verfügbaren Elemente.
    /// </summary>
    public required int TotalCount { get; init; }

    /// <summary>
    /// Die aktuelle Seitennummer (1-basiert).
    /// </summary>
    public required int PageNumber { get; init; }

    /// <summary>
    /// Maximale Anzahl Elemente pro Seite.
    /// </summary>
    public required int PageSize { get; init; }

    /// <summary>
    /// Berechnete Gesamtanzahl der Seiten.
    /// </summary>
    public int TotalPages => PageSize <= 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);
}
