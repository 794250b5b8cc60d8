using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels.Editoren;

/// <summary>
/// Wrapper ViewModel fuer den Rechnungs-Picker in der Erlös-Verknüpfung:
/// haelt eine Rechnung sowie den berechneten Match-Score in Bezug auf
/// die vom User eingegebenen Suchkriterien.
/// </summary>
public sealed partial class RechnungsKandidatViewModel : ObservableObject
{
    public Rechnung Rechnung { get; }

    /// <summary>
    /// Match-Score des Kandidaten. Wird beim Erstellen ermittelt
    /// und nicht mehr aktualisiert.
    /// </summary>
    public int MatchScore { get; }

    /// <summary>
    /// The toolkit generates a public IsSelected property with change notification from this field,
    /// which is why the class must stay partial. Rechnung and MatchScore stay fixed.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    public RechnungsKandidatViewModel(Rechnung rechnung, int matchScore)
    {
        Rechnung = rechnung;
        MatchScore = matchScore;
    }
}
