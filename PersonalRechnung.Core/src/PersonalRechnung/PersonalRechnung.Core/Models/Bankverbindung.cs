/*
 * Holds four bank account strings, empty by default, and raises change notifications for bound
 * views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class Bankverbindung : ObservableObject
{
    /// <summary>
    /// Generates a public Iban property from this field, so the class must stay partial.
    /// </summary>
    [ObservableProperty]
    private string iban = string.Empty;

    [ObservableProperty]
    private string bic = string.Empty;

    [ObservableProperty]
    private string kontoinhaber = string.Empty;

    [ObservableProperty]
    private string bank = string.Empty;
}
