/*
 * Holds one document kind's candidate templates and its current selection, and passes the kind and
 * template id of a user's pick to the injected callback. Selections are reported only after
 * SetzeOhneSpeichern has run once.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Printing;

namespace PersonalRechnung.ViewModels;

public sealed partial class VorlagenAuswahlZeile : ObservableObject
{
    private readonly Func<DocumentKind, Guid, Task> _setzeAuswahl;

    public ObservableCollection<DokumentVorlage> Kandidaten { get; } = [];

    private DokumentVorlage? _ausgewaehlt;

    private bool _initialisiert;

    public VorlagenAuswahlZeile(DocumentKind typ, Func<DocumentKind, Guid, Task> setzeAuswahl)
    {
        Typ = typ;
        TypName = typ.ToString();
        _setzeAuswahl = setzeAuswahl;
    }

    public DocumentKind Typ { get; }
    public string TypName { get; }
    public bool IstLeer => Kandidaten.Count == 0;

    public DokumentVorlage? Ausgewaehlt
    {
        get => _ausgewaehlt;
        set
        {
            // Assigning the same instance again returns early, with no notification or callback.
            if (!SetProperty(ref _ausgewaehlt, value))
            {
                return;
            }
            // Nur während der Benutzer klickt nachziehen, nicht bei Aufbau oder Reload.
            if (_initialisiert && value is not null)
            {
                // The task is discarded, so the setter neither waits for the callback nor observes
                // its failure.
                _ = _setzeAuswahl(Typ, value.Id);
            }
        }
    }

    public void SetzeOhneSpeichern(DokumentVorlage? vorlage)
    {
        // Lowering the flag keeps this assignment from reaching the callback.
        _initialisiert = false;
        Ausgewaehlt = vorlage;
        _initialisiert = true;
    }
}
