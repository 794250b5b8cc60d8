/*
 * Gives AppModule a Pro-only flag used for module visibility and maps the four UI modules to their
 * license feature ids.
 */
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Features;

public static class AppModuleExtensions
{
    /// <summary>
    /// Reports, Payments, Dunning und Accounts sind zentral Pro-only.
    /// </summary>
    public static bool IsProOnly(this AppModule module) => true;

    /// <summary>
    /// Other modules get an empty id, which FeatureGate.IsEnabled never reports as enabled.
    /// </summary>
    public static FeatureId ToFeatureId(this AppModule module) => module switch
    {
        AppModule.Reports => FeatureIds.UiReports,
        AppModule.Dunning => FeatureIds.UiDunning,
        AppModule.Payments => FeatureIds.UiPayments,
        AppModule.Accounts => FeatureIds.UiAccounts,
        _ => new FeatureId(string.Empty)
    };
}
