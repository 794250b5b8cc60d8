/*
 * Looks up localized strings in the AppStrings resources for the current UI culture.
 */
using System.Globalization;
using System.Resources;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Localization;

public static class AppText
{
    private static readonly ResourceManager ResourceManager =
        new("PersonalRechnung.Resources.AppStrings", typeof(AppText).Assembly);

    public static string Get(string key)
    {
        // A missing key returns the key itself, so Format then uses the key as its format string.
        return ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }

    public static string Format(string key, params object?[] args)
    {
        return string.Format(CultureInfo.CurrentUICulture, Get(key), args);
    }
}
