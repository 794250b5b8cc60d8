/*
 * Backs the templates page. Loading reads the company's own data and checks the required sender
 * fields to decide whether the area counts as unlocked. It then reads the output and template
 * folder settings and builds two lists: every library template with a flag for whether its file
 * exists, and, for each selectable document kind, the usable candidates with the current choice.
 * Commands pick folders or files through the main window's storage provider, call the services,
 * and usually rerun LadeAsync so the lists match the stored state. Whenever it is needed, the tax
 * regime is derived again from IstKleinunternehmer of freshly loaded data. Most commands report
 * failures in FehlerMeldung and successes in StatusMeldung.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.ViewModels;

public sealed partial class VorlagenViewModel : ViewModelBase
{
    /// <summary>Die Dokumenttypen, für die sich eine Vorlage verbindlich wählen lässt.</summary>
    private static readonly DocumentKind[] WaehlbareTypen =
    {
        DocumentKind.Rechnung,
        DocumentKind.Angebot,
        DocumentKind.Auftrag,
        DocumentKind.Lieferschein,
        DocumentKind.Bestellung,
        DocumentKind.Quittung,
        DocumentKind.StornoRechnung,
        DocumentKind.Gutschrift,
        DocumentKind.Zahlungserinnerung,
        DocumentKind.Mahnung1,
        DocumentKind.Mahnung2,
        DocumentKind.Mahnung3,
        DocumentKind.Brief,
    };

    /// <summary>
    /// Injected services. The library, path and checker services hold the persisted state, and this
    /// class only mirrors it into bindable properties.
    /// </summary>
    private readonly IVorlagenBibliothekService _bibliothek;
    private readonly IVorlagenPfadService _vorlagenPfade;
    private readonly IAusgabePfadService _ausgabePfade;
    private readonly IVorlagenPruefer _pruefer;
    private readonly IPlaceholderCatalog _katalog;
    private readonly EigeneDatenStorageService _storage;
    /// <summary>
    /// Optional: when no feature state is passed in, KannVorlagenVerwalten is true and every
    /// management command is allowed.
    /// </summary>
    private readonly IAppFeatureStateService? _features;

    /// <summary>
    /// Der Vorlagen-Bereich gilt als freigeschaltet, wenn die eigenen Firmendaten die Pflichtangaben enthalten.
    /// Die Liste (<see cref="LadeAsync"/>) bleibt auch ohne Freischaltung sichtbar.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IstGesperrt))]
    private bool istFreigeschaltet;

    /// <summary>
    /// Set only by PruefeFirmendaten to a localized list of the missing fields, or null when
    /// nothing is missing.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatFehlendeAngaben))]
    private string? fehlendeAngaben;

    /// <summary>
    /// Empfehlung statt Voraussetzung – ohne Logo wirkt das Dokument schlichter, bleibt aber gueltig.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatEmpfehlung))]
    private string? empfehlung;

    /// <summary>
    /// Der zentrale Ausgabeordner fuer fertige Dokumente samt Beispiel fuer den Unterordner einer Rechnung.
    /// </summary>
    [ObservableProperty] private string? ausgabeBasisOrdner;
    [ObservableProperty] private string? ausgabeUnterordnerBeispiel;
    /// <summary>
    /// Localized text naming the regime whose selections the Auswahl rows show, filled at the end
    /// of LadeBibliothekAsync.
    /// </summary>
    [ObservableProperty] private string? auswahlRegime;

    /// <summary>
    /// Both lists are replaced as whole new collections on each reload rather than edited in place,
    /// so bindings are notified through the property change.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DokumentVorlageZeile> vorlagen = new();
    [ObservableProperty] private ObservableCollection<VorlagenAuswahlZeile> auswahl = new();
    [ObservableProperty] private string? vorlagenOrdner;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatStatusMeldung))]
    private string? statusMeldung;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatFehlerMeldung))]
    private string? fehlerMeldung;
    /// <summary>
    /// Only ZeigePruefErgebnis sets this, and it sets it to true; nothing in this class hides the
    /// result again.
    /// </summary>
    [ObservableProperty] private bool istPruefErgebnisSichtbar;

    /// <summary>
    /// Anzahl der Vorlagen, deren Datei nicht (mehr) vorhanden ist. Der Hinweistext kommt fertig aus der Ressource
    /// (mit der Anzahl eingesetzt).
    /// </summary>
    [ObservableProperty] private int anzahlFehlendeDateien;
    /// <summary>
    /// A stored flag, unlike the computed Hat* properties, and it must be kept in step with
    /// AnzahlFehlendeDateien; LadeBibliothekAsync sets both together.
    /// </summary>
    [ObservableProperty] private bool hatFehlendeDateien;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatFehlendeDateienHinweis))]
    private string? fehlendeDateienHinweis;

    /// <summary>
    /// After a reload this is restored by template Id, because the row objects are rebuilt and the
    /// old instance no longer appears in Vorlagen.
    /// </summary>
    [ObservableProperty] private DokumentVorlageZeile? ausgewaehlteZeile;

    /// <summary>Das Ergebnis der letzten Vorlagenpruefung als Text.</summary>
    private string? _pruefErgebnis;

    /// <summary>
    /// The constructor starts a first load without awaiting it. LadeAsync catches its own
    /// exceptions into FehlerMeldung, so the discarded task does not surface failures, and
    /// properties fill in as each await completes.
    /// </summary>
    public VorlagenViewModel(
        IVorlagenBibliothekService bibliothek,
        IVorlagenPfadService vorlagenPfade,
        IAusgabePfadService ausgabePfade,
        IVorlagenPruefer pruefer,
        IPlaceholderCatalog katalog,
        EigeneDatenStorageService storage,
        IAppFeatureStateService? features = null)
    {
        _bibliothek = bibliothek;
        _vorlagenPfade = vorlagenPfade;
        _ausgabePfade = ausgabePfade;
        _pruefer = pruefer;
        _katalog = katalog;
        _storage = storage;
        _features = features;

        // The command passes no token, so loads started from the UI cannot be cancelled.
        LadeCommand = new AsyncRelayCommand(() => LadeAsync());
        _ = LadeAsync();
    }

    /// <summary>
    /// Per Kommando aufrufbar, damit die Vorlagen-Seite den aktuellen Stand ohne Neustart nachzieht.
    /// </summary>
    public IAsyncRelayCommand LadeCommand { get; }

    public string? PruefErgebnis
    {
        get => _pruefErgebnis;
        private set
        {
            // SetProperty returns true only when the value actually changed, and only then is
            // HatPruefErgebnis raised. The attribute-generated properties do this through
            // NotifyPropertyChangedFor instead.
            if (SetProperty(ref _pruefErgebnis, value))
            {
                OnPropertyChanged(nameof(HatPruefErgebnis));
            }
        }
    }

    /// <summary>Was sich im UI „Gesperrt“ nennt, ist das Gegenteil von <see cref="IstFreigeschaltet"/>.</summary>
    public bool IstGesperrt => !IstFreigeschaltet;

    /// <summary>
    /// The Hat* properties are recomputed whenever their source property raises a change, because
    /// of the NotifyPropertyChangedFor attributes above.
    /// </summary>
    public bool HatFehlendeAngaben => !string.IsNullOrWhiteSpace(FehlendeAngaben);

    /// <summary>Der weiche Branding-Hinweis auf der Vorlagen-Seite (Empfehlung, keine Sperre).</summary>
    public bool HatEmpfehlung => !string.IsNullOrWhiteSpace(Empfehlung);
    public bool HatStatusMeldung => !string.IsNullOrWhiteSpace(StatusMeldung);
    public bool HatFehlerMeldung => !string.IsNullOrWhiteSpace(FehlerMeldung);
    public bool HatPruefErgebnis => !string.IsNullOrWhiteSpace(PruefErgebnis);
    public bool HatFehlendeDateienHinweis => !string.IsNullOrWhiteSpace(FehlendeDateienHinweis);

    /// <summary>
    /// Ob die Vorlagen-Verwaltung (Exportieren, Pruefen, Importieren, Neu verknuepfen, Loeschen) erlaubt ist:
    /// ohne Feature-State immer, sonst nur in der Pro-Edition. Die Ansicht und die Ordner-Aktionen sind davon unabhaengig.
    /// </summary>
    public bool KannVorlagenVerwalten => _features is null || _features.Edition == AppEdition.Pro;

    /// <summary>
    /// Liest Firmendaten, Steuerangaben, Ordner, Bibliothek und Auswahl.
    /// </summary>
    public async Task LadeAsync(CancellationToken ct = default)
    {
        // The order matters: the company data is read first because both the unlock gate and the
        // regime for the library rows come from it. Any exception stops all later steps, and
        // properties already set keep their new values.
        try
        {
            FehlerMeldung = null;
            // The token is not passed to this call; only the path and library services receive it.
            var daten = await _storage.LoadAsync();
            PruefeFirmendaten(daten);
            await _ausgabePfade.LadeAsync(ct);
            AusgabeBasisOrdner = _ausgabePfade.AktuellerOrdner;
            // The subfolder preview always uses Rechnung as its example kind.
            AusgabeUnterordnerBeispiel = _ausgabePfade.OrdnerUebersicht(DocumentKind.Rechnung);

            await _vorlagenPfade.LadeAsync(ct);
            VorlagenOrdner = _vorlagenPfade.AktuellerOrdner;

            // The same loaded data is passed on, so the gate and the regime of the lists come from
            // one read.
            await LadeBibliothekAsync(daten, ct);
        }
        catch (Exception ex)
        {
            // Clearing FehlerMeldung at the start means an old error disappears once a reload
            // succeeds.
            FehlerMeldung = FehlerText(ex);
        }
    }

    /// <summary>
    /// Prueft die Pflichtangaben der eigenen Firmendaten (Name, Anschrift und je nach Regime Steuernummer
    /// bzw. USt-IdNr. oder Steuernummer). Ein fehlendes Logo ergibt nur eine Empfehlung.
    /// </summary>
    private void PruefeFirmendaten(EigeneDaten daten)
    {
        // Collects display names of the missing fields; the list's count decides the gate.
        var fehlend = new List<string>();
        var adresse = daten.Adresse;

        if (string.IsNullOrWhiteSpace(daten.Name))
        {
            // Anzeige turns the placeholder token into its catalog display name, or keeps the
            // token when the catalog has no match.
            fehlend.Add(Anzeige("AbsenderName"));
        }
        if (string.IsNullOrWhiteSpace(adresse?.Strasse))
        {
            fehlend.Add(Anzeige("AbsenderStrasse"));
        }
        if (string.IsNullOrWhiteSpace(adresse?.Plz))
        {
            fehlend.Add(Anzeige("AbsenderPlz"));
        }
        if (string.IsNullOrWhiteSpace(adresse?.Ort))
        {
            fehlend.Add(Anzeige("AbsenderOrt"));
        }

        // A small business needs only a tax number. Under regular taxation either field is enough:
        // with UstId empty and Steuernummer set, nothing is added.
        if (daten.IstKleinunternehmer)
        {
            if (string.IsNullOrWhiteSpace(daten.Steuerangaben?.Steuernummer))
            {
                fehlend.Add(Anzeige("AbsenderSteuernummer"));
            }
        }
        else
        {
            // §14-Pflicht: USt-IdNr. ODER Steuernummer.
            if (string.IsNullOrWhiteSpace(daten.Steuerangaben?.UstId)
                && string.IsNullOrWhiteSpace(daten.Steuerangaben?.Steuernummer))
            {
                // When both fields are empty, the single entry added uses the VAT ID label.
                fehlend.Add(Anzeige("AbsenderUstId"));
            }
        }

        // For example, with Plz and Ort empty and everything else filled, the gate stays closed
        // and FehlendeAngaben becomes the localized message with the two display names joined by
        // ", ".
        IstFreigeschaltet = fehlend.Count == 0;
        FehlendeAngaben = fehlend.Count == 0 ? null
                          : AppText.Format("Ui_Vorlagen_Gate_Missing", string.Join(", ", fehlend));
        // The logo affects only the soft hint and never the gate.
        Empfehlung = string.IsNullOrWhiteSpace(daten.LogoPfad)
            ? AppText.Get("Ui_Vorlagen_Hint_NoLogo")
            : null;
    }

    /// <summary>
    /// Synchronising the factory templates comes first, so the GetAllAsync call below already
    /// includes them.
    /// </summary>
    private async Task LadeBibliothekAsync(EigeneDaten daten, CancellationToken ct)
    {
        await _bibliothek.SynchronisiereWerkseinstellungenAsync(ct);

        // Both the candidate lists and the stored selection are looked up for this regime, so
        // switching the small-business flag shows a different set.
        var regime = daten.IstKleinunternehmer ? TaxRegime.Kleinunternehmer : TaxRegime.Regelbesteuerung;

        var alle = await _bibliothek.GetAllAsync(ct);
        var zeilen = new List<DokumentVorlageZeile>(alle.Count);
        foreach (var vorlage in alle)
        {
            // File existence is checked once per template at load time; a file that disappears
            // later shows up only after the next reload.
            zeilen.Add(new DokumentVorlageZeile(vorlage, DateiVorhanden(vorlage)));
        }

        var auswahlZeilen = new List<VorlagenAuswahlZeile>(WaehlbareTypen.Length);
        foreach (var typ in WaehlbareTypen)
        {
            // Each row receives SetzeAuswahlAsync as its callback, so a user's change in that row
            // is saved through that method.
            var zeile = new VorlagenAuswahlZeile(typ, SetzeAuswahlAsync);
            foreach (var kandidat in await _bibliothek.GetEinsetzbareAsync(typ, regime, ct))
            {
                zeile.Kandidaten.Add(kandidat);
            }

            // Die gespeicherte Auswahl vorbelegen, sonst den ersten Kandidaten – ohne erneut zu speichern.
            var empfohlen = await _bibliothek.GetAusgewaehlteAsync(typ, regime, ct);
            // The stored choice is matched by Id among the candidates. If it is missing, or not
            // among them, the first candidate is used, and with no candidates the row has no
            // selection. SetzeOhneSpeichern keeps this preselection from being written back.
            zeile.SetzeOhneSpeichern(
                zeile.Kandidaten.FirstOrDefault(k => k.Id == empfohlen?.Id) ?? zeile.Kandidaten.FirstOrDefault());
            auswahlZeilen.Add(zeile);
        }

        // Counted from the fresh rows before the collections are swapped, so the count and the
        // hint describe the same load.
        var fehlendeAnzahl = zeilen.Count(z => !z.DateiVorhanden);
        // Die Anzeige soll nach dem Neuladen auf derselben Vorlage bleiben.
        var vorherGewaehlt = AusgewaehlteZeile?.Vorlage.Id;
        // The previous selection's Id was read just above, before this swap replaces the rows it
        // belongs to.
        Vorlagen = new ObservableCollection<DokumentVorlageZeile>(zeilen);
        Auswahl = new ObservableCollection<VorlagenAuswahlZeile>(auswahlZeilen);
        // Falls back to the first row when the previous template is gone or none was selected;
        // with an empty library the selection becomes null.
        AusgewaehlteZeile = Vorlagen.FirstOrDefault(z => z.Vorlage.Id == vorherGewaehlt) ?? Vorlagen.FirstOrDefault();
        AnzahlFehlendeDateien = fehlendeAnzahl;
        HatFehlendeDateien = fehlendeAnzahl > 0;
        FehlendeDateienHinweis = fehlendeAnzahl == 0
            ? null
            : AppText.Format("Ui_Vorlagen_Missing_Warning", fehlendeAnzahl);
        // The enum name of the regime is inserted into the localized text.
        AuswahlRegime = AppText.Format("Ui_Vorlagen_Selection_Regime", regime.ToString());
    }

    /// <summary>
    /// The stored path is resolved through the template path service, so changing the template
    /// folder can change the result for the same template.
    /// </summary>
    private bool DateiVorhanden(DokumentVorlage vorlage) => File.Exists(_vorlagenPfade.Aufloesen(vorlage.Pfad));

    /// <summary>
    /// Called from a selection row when the user picks a candidate. The lists are not reloaded
    /// here, so only the status message changes.
    /// </summary>
    private async Task SetzeAuswahlAsync(DocumentKind typ, Guid vorlageId)
    {
        try
        {
            // Die Auswahl gilt dem Regime der eigenen Daten.
            var regime = (await _storage.LoadAsync()).IstKleinunternehmer
                ? TaxRegime.Kleinunternehmer
                : TaxRegime.Regelbesteuerung;
            await _bibliothek.SetzeAuswahlAsync(typ, vorlageId, regime);
            StatusMeldung = AppText.Format("Ui_Vorlagen_Status_SelectionSaved", typ.ToString());
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    /// <summary>
    /// Waehlt den zentralen Ausgabeordner fuer fertige Dokumente.
    /// </summary>
    [RelayCommand]
    private async Task AusgabeOrdnerWaehlenAsync()
    {
        // The picker helper returns null when there is no desktop main window, the user cancels,
        // or the choice has no local path.
        var ordner = await WaehleOrdnerAsync(AppText.Get("Ui_Vorlagen_Pick_OutputFolder"));
        if (ordner is null)
        {
            return;
        }

        // There is no try/catch here, so a failure in the service goes to the command rather than
        // into FehlerMeldung.
        await _ausgabePfade.SetzeBasisOrdnerAsync(ordner);
        // The displayed value is read back from the service instead of using the picked path, so
        // it shows what the service actually kept.
        AusgabeBasisOrdner = _ausgabePfade.AktuellerOrdner;
        AusgabeUnterordnerBeispiel = _ausgabePfade.OrdnerUebersicht(DocumentKind.Rechnung);
        StatusMeldung = AppText.Format("Ui_Vorlagen_Status_OutputFolderSaved", AusgabeBasisOrdner);
    }

    /// <summary>
    /// Zurueck auf den Standard-Ausgabeordner.
    /// </summary>
    [RelayCommand]
    private async Task AusgabeOrdnerZuruecksetzenAsync()
    {
        // Passing null means no custom folder, and the service's AktuellerOrdner then reports its
        // default.
        await _ausgabePfade.SetzeBasisOrdnerAsync(null);
        AusgabeBasisOrdner = _ausgabePfade.AktuellerOrdner;
        AusgabeUnterordnerBeispiel = _ausgabePfade.OrdnerUebersicht(DocumentKind.Rechnung);
        StatusMeldung = AppText.Get("Ui_Vorlagen_Status_OutputFolderReset");
    }

    /// <summary>
    /// Waehlt den Bibliotheksordner, in dem Werkseinstellung und importierte Vorlagen liegen, und laedt neu.
    /// </summary>
    [RelayCommand]
    private async Task VorlagenOrdnerWaehlenAsync()
    {
        var ordner = await WaehleOrdnerAsync(AppText.Get("Ui_Vorlagen_Pick_TemplateFolder"));
        if (ordner is null)
        {
            return;
        }

        // A different template folder means a different library location, so the full load below
        // runs to rebuild both lists.
        await _vorlagenPfade.SetzeOrdnerAsync(ordner);
        VorlagenOrdner = _vorlagenPfade.AktuellerOrdner;
        // LadeAsync clears FehlerMeldung and handles its own errors; the status message is set
        // after it regardless.
        await LadeAsync();
        StatusMeldung = AppText.Format("Ui_Vorlagen_Status_TemplateFolderSaved", VorlagenOrdner);
    }

    /// <summary>Zurueck auf den Standard-Bibliotheksordner.</summary>
    [RelayCommand]
    private async Task VorlagenOrdnerZuruecksetzenAsync()
    {
        await _vorlagenPfade.SetzeOrdnerAsync(null);
        VorlagenOrdner = _vorlagenPfade.AktuellerOrdner;
        await LadeAsync();
        StatusMeldung = AppText.Get("Ui_Vorlagen_Status_TemplateFolderReset");
    }

    [RelayCommand]
    private async Task ExportierenAsync(DokumentVorlageZeile? zeile)
    {
        // The generated command may run with a null parameter, and the edition gate is checked
        // again here even if the UI hides the action.
        if (!KannVorlagenVerwalten || zeile is null)
        {
            return;
        }

        try
        {
            FehlerMeldung = null;
            // The suggested file name is the row name with a .docx extension; cancelling the
            // dialog returns null and ends quietly.
            var ziel = await WaehleSpeicherortAsync(zeile.Name + ".docx", AppText.Get("Ui_Vorlagen_Pick_ExportTarget"));
            if (ziel is null)
            {
                return;
            }

            // Export goes through the library by template Id, not through the row's file path.
            await _bibliothek.ExportiereAsync(zeile.Vorlage.Id, ziel);
            StatusMeldung = AppText.Format("Ui_Vorlagen_Status_Exported", ziel);
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    [RelayCommand]
    private async Task PruefenAsync()
    {
        if (!KannVorlagenVerwalten)
        {
            return;
        }

        try
        {
            FehlerMeldung = null;
            // The file picker only offers *.docx files.
            var datei = await WaehleDateiAsync(AppText.Get("Ui_Vorlagen_Pick_CheckFile"));
            if (datei is null)
            {
                return;
            }

            // uebernehmen false means check only, and nothing is registered.
            await PruefeDateiAsync(datei, uebernehmen: false);
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    [RelayCommand]
    private async Task ImportierenAsync()
    {
        if (!KannVorlagenVerwalten)
        {
            return;
        }

        try
        {
            FehlerMeldung = null;
            var datei = await WaehleDateiAsync(AppText.Get("Ui_Vorlagen_Pick_ImportFile"));
            if (datei is null)
            {
                return;
            }

            // Same flow as PruefenAsync, but a valid file is also registered in the library.
            await PruefeDateiAsync(datei, uebernehmen: true);
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    /// <summary>Prüfung (<paramref name="uebernehmen"/>=<see langword="false"/>) bzw. Prüfung + Import (<see langword="true"/>).</summary>
    private async Task PruefeDateiAsync(string datei, bool uebernehmen)
    {
        // Die Pflichtangaben haengen vom Regime der eigenen Daten ab.
        var daten = await _storage.LoadAsync();
        // Required fields differ between the two regimes, so the check and the registration both
        // use the regime of the current data.
        var regime = daten.IstKleinunternehmer ? TaxRegime.Kleinunternehmer : TaxRegime.Regelbesteuerung;

        // Der Dokumenttyp wird aus dem Dateinamen erkannt, sonst gilt Rechnung.
        var typ = ErrateTyp(datei);

        // The check runs synchronously, and its result is shown before the import decision, so
        // rejected imports still list their issues.
        var pruefung = _pruefer.Pruefe(datei, typ, regime);
        ZeigePruefErgebnis(datei, pruefung);

        if (!uebernehmen)
        {
            // Die Prüfung allein schreibt nichts in die Bibliothek.
            return;
        }

        // Ungueltige Vorlagen werden nicht importiert.
        if (!pruefung.IstGueltig)
        {
            // Rejection is reported as a status message, not as an error, and nothing is written.
            StatusMeldung = AppText.Get("Ui_Vorlagen_Status_ImportRejected");
            return;
        }

        // The name becomes the file name without extension, together with the guessed type, the
        // current regime and a localized description.
        var vorlage = await _bibliothek.RegistriereAsync(
            datei,
            Path.GetFileNameWithoutExtension(datei),
            typ,
            regime,
            AppText.Get("Ui_Vorlagen_Import_Description"));

        // Reloading makes the new template appear in the list and among the candidates of its
        // type.
        await LadeAsync();
        StatusMeldung = AppText.Format("Ui_Vorlagen_Status_Imported", vorlage.Name);
    }

    /// <summary>
    /// Builds one text out of the file name and one line per issue, for example "a.docx – &lt;error
    /// label&gt;: message" followed by a hint line with the hint label.
    /// </summary>
    private void ZeigePruefErgebnis(string datei, VorlagenPruefung pruefung)
    {
        var dateiname = Path.GetFileName(datei);
        // With no issues at all, only the OK text is shown.
        if (pruefung.Issues.Count == 0)
        {
            PruefErgebnis = dateiname + " – " + AppText.Get("Ui_Vorlagen_Check_Ok");
        }
        else
        {
            // Blocking issues get the error label and all others get the hint label; string.Join
            // below materialises the lazy sequence.
            var zeilen = pruefung.Issues.Select(i =>
            {
                var prefix = i.IsBlocking
                    ? AppText.Get("Ui_Vorlagen_Check_Error")
                    : AppText.Get("Ui_Vorlagen_Check_Hint");
                return $"{prefix}: {i.Message}";
            });
            PruefErgebnis = dateiname + " – " + string.Join(
                Environment.NewLine, zeilen);
        }

        IstPruefErgebnisSichtbar = true;
    }

    /// <summary>Das Prüfergebnis in die Zwischenablage.</summary>
    [RelayCommand]
    private async Task FehlerlisteKopierenAsync()
    {
        // Nothing is copied until a check has produced text.
        if (string.IsNullOrWhiteSpace(PruefErgebnis))
        {
            return;
        }

        // When no desktop clipboard is available, the helper returns false and no status is set.
        if (await KopiereInZwischenablageAsync(PruefErgebnis))
        {
            StatusMeldung = AppText.Get("Ui_Vorlagen_Status_IssuesCopied");
        }
    }

    /// <summary>
    /// „Erneut prüfen“: prueft alle Vorlagen ausser den Werkseinstellungen neu und laedt die Liste anschliessend neu.
    /// </summary>
    [RelayCommand]
    private async Task ErneutPruefenAsync()
    {
        // Re-checks every imported template against the current regime, one after another, then
        // reloads so the list reflects the updated entries.
        try
        {
            FehlerMeldung = null;
            var daten = await _storage.LoadAsync();
            var regime = daten.IstKleinunternehmer ? TaxRegime.Kleinunternehmer : TaxRegime.Regelbesteuerung;

            var alleVorlagen = await _bibliothek.GetAllAsync();
            // Factory templates are skipped.
            foreach (var vorlage in alleVorlagen.Where(v => !v.IstWerkseinstellung))
            {
                await _bibliothek.PruefeUndAktualisiereAsync(vorlage.Id, regime);
            }

            await LadeAsync();
            StatusMeldung = AppText.Get("Ui_Vorlagen_Status_Rechecked");
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    /// <summary>
    /// Pro Zeile "Datei neu verknuepfen": waehlt eine neue Datei und ersetzt den Pfad der bestehenden Vorlage,
    /// statt eine neue Vorlage zu registrieren.
    /// </summary>
    [RelayCommand]
    private async Task NeuVerknuepfenAsync(DokumentVorlageZeile? zeile)
    {
        // Replaces the file of an existing template instead of registering a new one, so its Id,
        // and any selection that refers to it, stays the same.
        if (!KannVorlagenVerwalten || zeile is null)
        {
            return;
        }

        try
        {
            FehlerMeldung = null;
            var datei = await WaehleDateiAsync(AppText.Get("Ui_Vorlagen_Pick_RelinkFile"));
            if (datei is null)
            {
                return;
            }

            var daten = await _storage.LoadAsync();
            var regime = daten.IstKleinunternehmer ? TaxRegime.Kleinunternehmer : TaxRegime.Regelbesteuerung;
            // The library performs the repair and returns the check for the new file, which is
            // then shown like a manual check.
            var pruefung = await _bibliothek.RepariereAsync(zeile.Vorlage.Id, datei, regime);
            ZeigePruefErgebnis(datei, pruefung);

            await LadeAsync();
            // An invalid check result is reported with the draft status message rather than as an
            // error.
            StatusMeldung = pruefung.IstGueltig
                ? AppText.Format("Ui_Vorlagen_Status_Relinked", zeile.Name)
                : AppText.Get("Ui_Vorlagen_Status_RelinkDraft");
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    [RelayCommand]
    private async Task LoeschenAsync(DokumentVorlageZeile? zeile)
    {
        // The edition gate comes first; after it, rows that do not allow deletion get a status
        // message instead of an error.
        if (!KannVorlagenVerwalten || zeile is null)
        {
            return;
        }

        try
        {
            FehlerMeldung = null;
            if (!zeile.KannLoeschen)
            {
                StatusMeldung = AppText.Get("Ui_Vorlagen_Status_SystemNotDeletable");
                return;
            }

            // Deletion is by Id; the row object is still used afterwards for its name, even after
            // the reload has replaced the list.
            await _bibliothek.LoescheAsync(zeile.Vorlage.Id);
            await LadeAsync();
            StatusMeldung = AppText.Format("Ui_Vorlagen_Status_Deleted", zeile.Name);
        }
        catch (Exception ex)
        {
            FehlerMeldung = FehlerText(ex);
        }
    }

    /// <summary>
    /// Display names come from the catalog of placeholders for Rechnung and are matched ignoring
    /// case. A token with no match is shown as it is, for example "AbsenderPlz".
    /// </summary>
    private string Anzeige(string token) =>
        _katalog.For(DocumentKind.Rechnung).FirstOrDefault(p => string.Equals(p.Token, token, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? token;

    /// <summary>
    /// Die Kette der Exception-Meldungen ohne Dubletten, damit auch die Meldung der inneren Ausnahme sichtbar wird.
    /// </summary>
    private static string FehlerText(Exception ausnahme)
    {
        // Walks the InnerException chain and skips messages already seen (ordinal comparison):
        // outer "A", inner "B" and innermost "A" give "A -> B".
        var meldungen = new List<string> { ausnahme.Message };
        for (var inner = ausnahme.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (!meldungen.Contains(inner.Message, StringComparer.Ordinal))
            {
                meldungen.Add(inner.Message);
            }
        }

        return string.Join(" -> ", meldungen);
    }

    /// <summary>
    /// Erkennt den Dokumenttyp aus dem Dateinamen; ohne Treffer gilt Rechnung.
    /// </summary>
    private static DocumentKind ErrateTyp(string datei) =>
        TemplateFileName.TryParse(Path.GetFileName(datei), out var name) && name is not null
            ? name.Kind
            : DocumentKind.Rechnung;

    /// <summary>Das Hauptfenster der Desktop-Anwendung, sofern vorhanden.</summary>
    private static Avalonia.Controls.Window? Hauptfenster
        => (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Returns null when there is no desktop main window, the user cancels (an empty result), or
    /// the folder has no local file system path.
    /// </summary>
    private static async Task<string?> WaehleOrdnerAsync(string titel)
    {
        var provider = Hauptfenster?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var gewaehlt = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = titel, AllowMultiple = false });
        return gewaehlt.FirstOrDefault()?.TryGetLocalPath();
    }

    private static async Task<string?> WaehleDateiAsync(string titel)
    {
        var provider = Hauptfenster?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        // A single .docx file only; the same null cases apply as for folders.
        var gewaehlt = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = titel,
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Word") { Patterns = new[] { "*.docx" } } },
        });
        return gewaehlt.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// The save dialog returns null on cancel, which then also yields null.
    /// </summary>
    private static async Task<string?> WaehleSpeicherortAsync(string dateiname, string titel)
    {
        var provider = Hauptfenster?.StorageProvider;
        if (provider is null)
        {
            return null;
        }

        var gewaehlt = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = titel,
            SuggestedFileName = dateiname,
            FileTypeChoices = new[] { new FilePickerFileType("Word") { Patterns = new[] { "*.docx" } } },
        });
        // TryGetLocalPath gives null for locations without a local path, and callers treat that as
        // a cancel.
        return gewaehlt?.TryGetLocalPath();
    }

    /// <summary>
    /// Returns whether the text was handed to the clipboard, so callers set a status only on
    /// success.
    /// </summary>
    private static async Task<bool> KopiereInZwischenablageAsync(string text)
    {
        var clipboard = Hauptfenster?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        await clipboard.SetTextAsync(text);
        return true;
    }
}
