namespace PersonalRechnung.Services;

/// <summary>Bevorzugtes Thema der Oberflaeche (gespeichert von <see cref="ThemeSettingsService"/>).</summary>
public enum ThemePreference
{
    /// <summary>
    /// First member, so an unset or default preference is System.
    /// </summary>
    System,
    Light,
    Dark,
}
