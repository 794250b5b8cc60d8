using PersonalRechnung.Localization;
using PersonalRechnung.Printing;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Eine Zeile in der Vorlagen-Tabelle. Bündelt die Vorlage mit ihrer Dateisituation
/// und berechneten Anzeigefeldern; so muss die View nichts selbst zusammenbauen.
/// </summary>
public sealed class DokumentVorlageZeile(DokumentVorlage vorlage, bool dateiVorhanden)
{
    public DokumentVorlage Vorlage { get; } = vorlage;

    /// <summary>False = Pfad zeigt ins Leere; die Zeile ist dann defekt.</summary>
    public bool DateiVorhanden { get; } = dateiVorhanden;

    public string Name => Vorlage.Name;
    public string TypName => Vorlage.Typ.ToString();
    public string FormatName => Vorlage.Format.ToString();
    /// <summary>
    /// A template without regime scope shows the localized "all regimes" label.
    /// </summary>
    public string RegimeName => Vorlage.RegimeScope?.ToString() ?? AppText.Get("Ui_Vorlagen_Regime_All");
    /// <summary>
    /// Converted to local time first, then printed in a fixed pattern that does not depend on the
    /// UI culture.
    /// </summary>
    public string Aenderung => Vorlage.GeaendertAm.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public bool IstWerkseinstellung => Vorlage.IstWerkseinstellung;

    /// <summary>Werkseinstellungen sind nicht löschbar.</summary>
    public bool KannLoeschen => !IstWerkseinstellung;

    /// <summary>Fehlende Datei und fehlendes Gültigkeits-Flag sehen beide wie "Problem" aus.</summary>
    public bool StatusIstProblem => !DateiVorhanden || !Vorlage.IstGueltig;

    /// <summary>
    /// Order matters: a missing file wins over an invalid template, and only valid rows with a file
    /// can show system or ok.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!DateiVorhanden)
            {
                return AppText.Get("Ui_Vorlagen_Status_Missing");
            }
            if (!Vorlage.IstGueltig)
            {
                return AppText.Get("Ui_Vorlagen_Status_Draft");
            }
            return IstWerkseinstellung
                ? AppText.Get("Ui_Vorlagen_Status_System")
                : AppText.Get("Ui_Vorlagen_Status_Ok");
        }
    }
}
