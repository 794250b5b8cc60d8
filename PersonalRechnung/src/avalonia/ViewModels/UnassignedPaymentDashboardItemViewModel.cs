/*
 * Turns one unassigned payment into fixed display strings for a dashboard list, formatting
 * everything once in the constructor.
 */
using PersonalRechnung.Localization;

namespace PersonalRechnung.ViewModels;

public sealed class UnassignedPaymentDashboardItemViewModel
{
    public string DatumText { get; }

    public string BetragText { get; }

    public string AbsenderText { get; }

    public string ReferenzText { get; }

    public UnassignedPaymentDashboardItemViewModel(
        System.DateOnly datum,
        decimal betrag,
        string absender,
        string referenz)
    {
        DatumText = datum.ToString("dd.MM.yyyy");
        // N2 follows the current culture: 1234.5 becomes 1.234,50 € under German settings.
        BetragText = $"{betrag:N2} €";
        // Null, empty or whitespace-only values fall back to localized placeholders.
        AbsenderText = string.IsNullOrWhiteSpace(absender)
            ? AppText.Get("Dashboard_Unassigned_WithoutSender")
            : absender;
        ReferenzText = string.IsNullOrWhiteSpace(referenz)
            ? AppText.Get("Dashboard_Unassigned_None")
            : referenz;
    }
}
