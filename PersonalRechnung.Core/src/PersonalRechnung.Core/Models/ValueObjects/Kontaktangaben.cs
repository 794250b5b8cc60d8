/*
 * Observable holders for contact and tax data. The CommunityToolkit generator turns each
 * [ObservableProperty] field into a capitalised public property, such as telefon into Telefon,
 * that raises change notifications when set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models.ValueObjects
{
    /// <summary>
    /// Geteilte Kontaktangaben (Telefon, Handy, Fax, E-Mail, Webseite).
    /// </summary>
    public partial class Kontaktangaben : ObservableObject
    {
        [ObservableProperty]
        private string telefon = string.Empty;

        /// <summary>
        /// Of the contact fields, only Handy is nullable and starts as null; the others start
        /// empty.
        /// </summary>
        [ObservableProperty]
        private string? handy;

        [ObservableProperty]
        private string fax = string.Empty;

        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string webseite = string.Empty;
    }

    /// <summary>
    /// Geteilte deutsche Steuerangaben (Steuernummer, USt-IdNr.).
    /// </summary>
    public partial class Steuerangaben : ObservableObject
    {
        [ObservableProperty]
        private string steuernummer;

        [ObservableProperty]
        private string ustId;
    }
}
