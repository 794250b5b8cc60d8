/*
 * Represents one navigation menu entry that can hold nested child entries and tells bindings when
 * its title, key, footer icon or visibility change. The key also yields a derived automation key,
 * so a change to Key raises notifications for both properties. Icon glyph, view-model type,
 * command and settings flag are plain properties that raise no notifications.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace PersonalRechnung.Models;

public class NavMenuItem : INotifyPropertyChanged
{
    private string _title = string.Empty;
    public string Title
    {
        get => _title;
        set => SetField(ref _title, value);
    }
    
    // Anzeigename und interner Schluessel sind getrennt; null wird als leerer Schluessel gespeichert.
    private string _key = string.Empty;
    public string Key
    {
        get => _key;
        set
        {
            // Key does not use SetField, so it raises both events on every assignment, even when
            // the value is unchanged.
            _key = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Key)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutomationKey)));
        }
    }

    /// <summary>
    /// Aus dem Key abgeleiteter Schluessel der Form `nav.{snake_case(Key ohne Menu_Praefix)}`.
    /// Leer bei leerem Key.
    /// </summary>
    public string AutomationKey => BuildAutomationKey(_key);

    /// <summary>
    /// Bildet den AutomationKey für einen Menu-Key (null/leer ⇒ leer).
    /// </summary>
    public static string BuildAutomationKey(string? menuKey)
    {
        if (string.IsNullOrWhiteSpace(menuKey))
        {
            return string.Empty;
        }

        // Example: "Menu_ZahlungenOffen" loses its prefix and becomes "ZahlungenOffen", which the
        // loop turns into "nav.zahlungen_offen".
        var stamm = menuKey.StartsWith("Menu_", StringComparison.Ordinal)
            ? menuKey["Menu_".Length..]
            : menuKey;

        var builder = new StringBuilder("nav.");
        for (var i = 0; i < stamm.Length; i++)
        {
            var c = stamm[i];
            // The i > 0 check keeps a leading capital from producing a leading underscore.
            // Consecutive capitals each get their own underscore, so "ABC" becomes "nav.a_b_c".
            if (char.IsUpper(c) && i > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }
    
    private string? _footerIconGlyph;
    public string? FooterIconGlyph
    {
        get => _footerIconGlyph;
        set => SetField(ref _footerIconGlyph, value);
    }
    
    public string? IconGlyph { get; set; }
    
    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public Type? ViewModelType { get; set; }

    public ObservableCollection<NavMenuItem> Children { get; } = new();

    public System.Windows.Input.ICommand? Command { get; set; }
    public bool IsSettings { get; set; } = false;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // If the new value equals the current one under the default comparer, the field is left as
        // it is and no event is raised.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
