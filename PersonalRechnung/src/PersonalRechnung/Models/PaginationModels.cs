/*
 * Holds the state of a searchable, sortable list view: the query text, sort column and direction,
 * page number and size, total count and loaded items. It starts with a descending sort on page 1,
 * 100 items per page and paging switched on. Items has no setter, so the same collection is
 * refilled.
 */
using System.Collections.ObjectModel;

namespace PersonalRechnung.Models;

/// <summary>
/// Repräsentiert das gepagedete und durchsuchbare Ergebnis einer Listenabfrage.
/// </summary>
public class Pager<T>
{
    public string? SearchText { get; set; }
    public string? SortBy { get; set; }
    public bool SortDesc { get; set; } = true;
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 100;
    public bool UsePagination { get; set; } = true;
    public int TotalCount { get; set; } = 0;
    public ObservableCollection<T> Items { get; } = new();
}
