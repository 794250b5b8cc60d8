/*
 * XAML markup extension that turns a resource key into its localized text. The text is fixed when
 * the markup is loaded and does not follow later culture changes.
 */
using System.Resources;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Localization;

public class LocExtension : MarkupExtension
{
    public string Key { get; }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return AppText.Get(Key);
    }
}
