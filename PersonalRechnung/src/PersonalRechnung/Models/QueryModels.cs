namespace PersonalRechnung.Models;

/// <summary>
/// Parameter für Abfragen mit Suche, Sortierung und Paginierung.
/// </summary>
public sealed class QueryOptions
{
    public string? SearchText { get; init; }
    public string? SortBy { get; init; }
    public bool SortDesc { get; init; }
    /// <summary>
    /// Without initializers both stay 0.
    /// </summary>
    public int PageNumber { get; init; }
    public int PageSize { get; init; }
}
