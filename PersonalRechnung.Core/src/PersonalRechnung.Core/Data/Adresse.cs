/*
 * Holds the five parts of a postal address as observable properties, so bound views are notified
 * of each change, and reports whether every part is filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Core.Models
{
    public sealed partial class Adresse : ObservableObject
    {
        [ObservableProperty] string strasse = string.Empty;
        [ObservableProperty] string hausnummer = string.Empty;
        [ObservableProperty] string plz = string.Empty; // Postleitzahl
        [ObservableProperty] string ort = string.Empty;
        [ObservableProperty] string land = string.Empty;

        /// <summary>
        /// Whitespace-only values count as missing, so one blank part makes this false.
        /// </summary>
        public bool IsComplete =>
            !string.IsNullOrWhiteSpace(Strasse) &&
            !string.IsNullOrWhiteSpace(Hausnummer) &&
            !string.IsNullOrWhiteSpace(Plz) &&
            !string.IsNullOrWhiteSpace(Ort) &&
            !string.IsNullOrWhiteSpace(Land);
    }
}
