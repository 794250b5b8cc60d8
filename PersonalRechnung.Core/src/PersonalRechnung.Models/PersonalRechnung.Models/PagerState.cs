namespace PersonalRechnung.Models
{
    /// <summary>
    /// Gemeinsamer Zwischenspeicher für die Ansichts-Kriterien (Pager, Suche, Sortierung) aller Listen.
    /// </summary>
    public sealed class PagerState
    {
        public string? SearchText { get; set; }
        public string SortBy { get; set; } = "name";
        public bool SortDesc { get; set; }
        public bool UsePagination { get; set; } = true;
        /// <summary>
        /// Defaults: page 1, 25 entries per page, ascending by "name"; shared by all lists.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 25;
    }
}
