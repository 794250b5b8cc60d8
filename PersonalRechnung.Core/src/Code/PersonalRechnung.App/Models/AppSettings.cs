using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Models;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Persistierte App-Einstellungen. Als <see cref="ObservableObject"/> meldet
/// <see cref="IsTopMenuLayout"/> Änderungen, damit die Oberfläche zur Laufzeit umschalten kann.
/// </summary>
public sealed partial class AppSettings : ObservableObject
{
    /// <summary>
    /// <c>true</c> = horizontales Top-Menu statt der Seitenleiste. Default
    /// <c>false</c>.
    /// </summary>
    [ObservableProperty]
    public bool isTopMenuLayout;

    /// <summary>Pager-Zustand der Kundenliste.</summary>
    public PagerState CustomersPager { get; set; } = new();
}
