/*
 * Defines the UI language codes and the list offered for selection, and applies a code as the UI
 * culture. Any unknown code, or one whose culture cannot be created, falls back to German.
 */
using System.Globalization;

namespace PersonalRechnung.Localization;

public static class AppLanguages
{
    public const string German = "de";
    public const string English = "en";
    public const string Turkish = "tr";

    private static readonly UiSpracheOption[] _angeboteneSprachen =
    [
        new UiSpracheOption(German, "Deutsch"),
        new UiSpracheOption(English, "English")
    ];

    public static IReadOnlyList<UiSpracheOption> UiSpracheOptionen => _angeboteneSprachen;

    /// <summary>
    /// The match is ordinal and case-sensitive, so "EN" or " de" return false. Turkish counts as
    /// supported even though it is not in the offered list.
    /// </summary>
    public static bool IsSupported(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        return string.Equals(code, German, StringComparison.Ordinal)
            || string.Equals(code, English, StringComparison.Ordinal)
            || string.Equals(code, Turkish, StringComparison.Ordinal);
    }

    public static void ApplyUiCulture(string? code)
    {
        var normalized = IsSupported(code) ? code! : German;
        try
        {
            var culture = new CultureInfo(normalized);
            CultureInfo.CurrentUICulture = culture;
            // Also sets the default for threads created later, so they start with the same UI
            // culture.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            var culture = new CultureInfo(German);
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
