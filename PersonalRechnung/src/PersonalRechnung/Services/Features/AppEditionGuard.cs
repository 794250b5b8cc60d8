/*
 * Throws an InvalidOperationException with a localized message naming the function and the current
 * edition unless that edition is Pro. A null features service counts as Pro and passes.
 */
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services.Features;

public static class AppEditionGuard
{
    /// <summary>Reine Pro-Oberflächen (Berichte, Konten, Buchungen, Mahnungen, …).</summary>
    public static void RequirePro(IAppFeatureStateService? features, string funktion)
    {
        var edition = features?.Edition ?? AppEdition.Pro;
        if (edition == AppEdition.Pro)
            return;

        throw new InvalidOperationException(
            AppText.Format("Feature_Error_NurPro", funktion, AppEditionInfo.DisplayName(edition)));
    }
}
