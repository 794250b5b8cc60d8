/*
 * Loads the overdue invoices that are due for a reminder (Mahnung) into rows for a grid and lets
 * the user create reminders for the selected row, for checked rows, or for every case the service
 * finds due. A single row can also be rendered to PDF, stored and opened. The shared IsBusy flag
 * blocks the load and create commands while one of them runs, and the PDF command also waits on
 * IsGeneratingPdf. Each create action clears IsBusy and then reloads, so the grid shows the new
 * reminder stages. Handlers on the collection and on each row re-evaluate the batch command
 * whenever a row's IsSelected changes.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;
using PersonalRechnung.Localization;

namespace PersonalRechnung.ViewModels;

public partial class MahnwesenViewModel : ViewModelBase
{
    private readonly IMahnService _mahnService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    private readonly IPdfMahnungRenderService _pdfMahnungRenderService;
    private readonly IWordMahnungRenderService _wordMahnungRenderService;
    private readonly IDokumentArtefaktService _dokumentArtefakte;
    /// <summary>
    /// Has one slot and is only taken with a zero timeout, so a second LoadAsync call arriving
    /// during a load returns at once instead of queuing behind it.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Base interest rate from the active policy, cached at load time and copied into every
    /// CreateMahnungRequest built here.
    /// </summary>
    private decimal _basiszinsProzent;

    [ObservableProperty]
    private bool basiszinsFehlt;

    [ObservableProperty]
    private ObservableCollection<MahnfallRowViewModel> mahnfaelle = [];

    [ObservableProperty]
    private MahnfallRowViewModel? selectedMahnfall;

    [ObservableProperty]
    private string? lastGeneratedPdfPath;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isGeneratingPdf;

    [ObservableProperty]
    private string? pdfStatusMessage;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? successMessage;

    public IAsyncRelayCommand AusgewaehlteMahnungenErstellenCommand { get; }

    public IAsyncRelayCommand AutomatischeMahnungenErstellenCommand { get; }

    public MahnwesenViewModel(
        IMahnService mahnService,
        EigeneDatenStorageService eigeneDatenStorageService,
        IPdfMahnungRenderService pdfMahnungRenderService,
        IWordMahnungRenderService wordMahnungRenderService,
        IDokumentArtefaktService dokumentArtefakte)
    {
        _mahnService = mahnService;
        _eigeneDatenStorageService = eigeneDatenStorageService;
        _pdfMahnungRenderService = pdfMahnungRenderService;
        _wordMahnungRenderService = wordMahnungRenderService;
        _dokumentArtefakte = dokumentArtefakte;

        AusgewaehlteMahnungenErstellenCommand = new AsyncRelayCommand(
            AusgewaehlteMahnungenErstellenAsync,
            CanAusgewaehlteMahnungenErstellen);
        AutomatischeMahnungenErstellenCommand = new AsyncRelayCommand(
            AutomatischeMahnungenErstellenAsync,
            CanAutomatischeMahnungenErstellen);

        // The constructor does not await the first load. Its errors end up in ErrorMessage through
        // LoadAsync's own catch block.
        LoadAsync().FireAndForget();
    }

    private bool CanLoad() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        // Create methods call this method after they set IsBusy back to false. A call made while
        // any operation is still busy does nothing, not even a later retry.
        if (IsBusy)
        {
            return;
        }

        // If the token is already cancelled, WaitAsync throws here, outside the try block, so that
        // exception reaches the caller.
        if (!await _loadGate.WaitAsync(0, ct))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            var policy = await _mahnService.GetActivePolicyAsync(ct);
            _basiszinsProzent = policy.BasiszinsProzent;
            // A policy rate of 0 or less, for example 0m, sets BasiszinsFehlt to true. The value
            // is still cached and sent with new requests.
            BasiszinsFehlt = policy.BasiszinsProzent <= 0m;

            var faelle = await _mahnService.EvaluateDueCasesAsync(ct: ct);
            // Collection komplett ersetzen statt Clear() + Add(): das erzeugt ein einzelnes,
            // eindeutiges Property-Changed-Event für das DataGrid.
            Mahnfaelle = [.. faelle.Select(x => new MahnfallRowViewModel
            {
                RechnungId = x.RechnungId,
                KundeId = x.KundeId,
                AktuelleMahnstufe = x.AktuelleMahnstufe,
                Rechnungsnummer = x.Rechnungsnummer,
                Kunde = x.Kunde,
                KundeAdresseZeile1 = x.KundeAdresseZeile1,
                KundeAdresseZeile2 = x.KundeAdresseZeile2,
                KundeAdresseZeile3 = x.KundeAdresseZeile3,
                KundeTyp = x.KundeTyp,
                Rechnungsdatum = x.Rechnungsdatum,
                Faelligkeitsdatum = x.Faelligkeitsdatum,
                TageUeberfaellig = x.TageUeberfaellig,
                OffenerBetrag = x.OffenerBetrag,
                BisherigeMahngebuehren = x.BisherigeMahngebuehren,
                NaechsteMahnstufe = x.NaechsteMahnstufe,
                BisherigeMahnungenZurNaechstenStufe = x.BisherigeMahnungenZurNaechstenStufe,
                Mahngebuehr = x.Mahngebuehr,
                VerzugszinsProzent = x.VerzugszinsProzent,
                VerzugszinsBetrag = x.VerzugszinsBetrag,
                LetzteMahnungAm = x.LetzteMahnungAm,
                FaelligAb = x.FaelligAb,
                IstFaelligAmStichtag = x.IstFaelligAmStichtag,
            })];
            // Selects the first row again after every reload, or null when no case is due. An
            // earlier selection is not kept.
            SelectedMahnfall = Mahnfaelle.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Every failure in the try block, including cancellation, ends up here. Callers
            // awaiting this method therefore see no exception from the reload.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Runs only after the gate was acquired above, so each Release matches one successful
            // WaitAsync.
            _loadGate.Release();
        }
    }

    private bool CanMahnungErstellen() => !IsBusy && SelectedMahnfall is not null;

    /// <summary>
    /// PDF creation has its own busy flag. IsBusy still blocks it, but it does not set IsBusy
    /// itself.
    /// </summary>
    private bool CanMahnungPdfErstellen() => !IsBusy && !IsGeneratingPdf && SelectedMahnfall is not null;

    [RelayCommand(CanExecute = nameof(CanMahnungErstellen), IncludeCancelCommand = true)]
    private async Task MahnungErstellenAsync(CancellationToken ct = default)
    {
        if (SelectedMahnfall is null)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            // The reminder uses the row's next stage and today's date, and it starts as not yet
            // sent.
            var request = new CreateMahnungRequest
            {
                RechnungId = SelectedMahnfall.RechnungId,
                Stufe = SelectedMahnfall.NaechsteMahnstufe,
                Datum = DateOnly.FromDateTime(DateTime.Today),
                BasiszinsProzent = _basiszinsProzent,
                Versandart = MahnVersandart.Noch_Nicht_Versendet,
                Notiz = $"MVP-Mahnung erstellt am {DateTime.Now:yyyy-MM-dd HH:mm}.",
            };

            var mahnung = await _mahnService.CreateMahnungAsync(request, ct);
            // The invoice number is read before the reload, because LoadAsync replaces
            // SelectedMahnfall.
            SuccessMessage = AppText.Format("Mahn_Status_Gespeichert", MahnstufenNamen.Label(mahnung.Stufe), SelectedMahnfall.Rechnungsnummer);
            // Must be cleared before the reload, because LoadAsync returns at once while IsBusy is
            // true.
            IsBusy = false;
            await LoadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = AppText.Get("Common_Abgebrochen");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanMahnungPdfErstellen))]
    private async Task MahnungPdfErstellenAsync(CancellationToken ct = default)
    {
        if (SelectedMahnfall is null)
        {
            return;
        }

        try
        {
            ErrorMessage = null;
            SuccessMessage = null;
            IsGeneratingPdf = true;
            PdfStatusMessage = AppText.Get("Pdf_Status_WirdErstellt");

            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();

            // Zuerst über die Word-Vorlage rendern; bei Fehlschlag auf den direkten PDF-Renderer zurückfallen.
            var render = await _wordMahnungRenderService.RenderMahnungPdfAsync(SelectedMahnfall, eigeneDaten);
            // A failed result and a result without bytes are treated the same, and either one
            // sends the request to the direct PDF renderer.
            if (!render.Success || render.PdfBytes is null)
            {
                render = await _pdfMahnungRenderService.RenderMahnungPdfAsync(SelectedMahnfall, eigeneDaten);
            }
            if (!render.Success || render.PdfBytes is null)
            {
                // Only the second renderer's message is shown. The Word renderer's error is
                // dropped once the fallback has run.
                ErrorMessage = render.ErrorMessage ?? AppText.Get("Pdf_Error_ExportFehlgeschlagen");
                return;
            }

            var pdfBytes = render.PdfBytes;
            // An empty or whitespace invoice number is replaced by the current timestamp, for
            // example 20250102_143000, so the document number is never left without a base.
            var fileBasis = string.IsNullOrWhiteSpace(SelectedMahnfall.Rechnungsnummer)
                ? DateTime.Now.ToString("yyyyMMdd_HHmmss")
                : SelectedMahnfall.Rechnungsnummer;

            // Zentrale Ablage (Tresor + DokumentArtefakt-Eintrag) über den IDokumentArtefaktService.
            var ablage = await _dokumentArtefakte.AblegenAsync(new DokumentArtefaktAnfrage(
                DokumentTypen.FuerMahnstufe(SelectedMahnfall.NaechsteMahnstufe),
                Belegnummer: $"Mahnung_{SelectedMahnfall.NaechsteMahnstufe}_{fileBasis}",
                PdfInhalt: pdfBytes,
                BelegId: SelectedMahnfall.RechnungId), ct);

            var tresorPfad = ablage.PdfPfad;
            var dateiname = ablage.Artefakt.Dateiname;

            // Later open commands use this stored path, not a path chosen again.
            LastGeneratedPdfPath = tresorPfad;

            // Im Standard-PDF-Programm öffnen (vom Tresor-Pfad)
            if (PdfOpenService.TryOpenFile(tresorPfad, out var openError))
            {
                SuccessMessage = AppText.Format("Mahn_Status_PdfErstelltGeoeffnet", dateiname);
            }
            else
            {
                // The PDF is stored even when it cannot be opened, so success is still reported
                // and the open error is shown beside it.
                SuccessMessage = AppText.Format("Mahn_Status_PdfErstellt", dateiname);
                if (!string.IsNullOrWhiteSpace(openError))
                {
                    ErrorMessage = openError;
                }
            }
            // Both open commands check LastGeneratedPdfPath and File.Exists, and nothing observes
            // those values. They have to be re-evaluated by hand after a new path is set.
            OpenLastPdfCommand.NotifyCanExecuteChanged();
            OpenLastPdfFolderCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = AppText.Get("Common_Abgebrochen");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Also runs after the early return for a failed render, so the PDF command becomes
            // available again.
            IsGeneratingPdf = false;
            PdfStatusMessage = null;
        }
    }

    private bool CanAusgewaehlteMahnungenErstellen()
    {
        // Scans every row, so it depends on the per-row PropertyChanged handlers to be re-run when
        // a checkbox changes.
        return !IsBusy && Mahnfaelle.Any(x => x.IsSelected);
    }

    private bool CanAutomatischeMahnungenErstellen() => !IsBusy;

    private async Task AusgewaehlteMahnungenErstellenAsync(CancellationToken ct = default)
    {
        // The checked rows are copied into a list first, so the reload that replaces Mahnfaelle
        // cannot change the set being processed.
        var ausgewaehlt = Mahnfaelle.Where(x => x.IsSelected).ToList();
        if (ausgewaehlt.Count == 0)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            // One request per checked row, each with its own next stage and all with the same
            // date, base rate and note.
            var requests = ausgewaehlt
                .Select(mahnfall => new CreateMahnungRequest
                {
                    RechnungId = mahnfall.RechnungId,
                    Stufe = mahnfall.NaechsteMahnstufe,
                    Datum = DateOnly.FromDateTime(DateTime.Today),
                    BasiszinsProzent = _basiszinsProzent,
                    Versandart = MahnVersandart.Noch_Nicht_Versendet,
                    Notiz = $"MVP-Batchmahnung erstellt am {DateTime.Now:yyyy-MM-dd HH:mm}.",
                })
                .ToList();

            var erstellt = await _mahnService.CreateMahnungenAsync(requests, ct);
            // The count comes from the service's returned list, not from the number of rows that
            // were checked.
            SuccessMessage = AppText.Format("Mahn_Status_AnzahlGespeichert", erstellt.Count);
            IsBusy = false;
            await LoadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = AppText.Get("Common_Abgebrochen");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AutomatischeMahnungenErstellenAsync(CancellationToken ct = default)
    {
        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;

        try
        {
            // The service decides by itself which cases are due. No row state from this view model
            // is passed in.
            var erstellt = await _mahnService.CreateDueMahnungenAsync(versandart: MahnVersandart.Noch_Nicht_Versendet, ct: ct);
            // An empty result is reported as "none due" and is not treated as an error.
            SuccessMessage = erstellt.Count == 0
                ? AppText.Get("Mahn_Status_KeineFaellig")
                : AppText.Format("Mahn_Status_AutomatischGespeichert", erstellt.Count);
            // Cleared before the reload for the same reason as in the single-case method.
            IsBusy = false;
            await LoadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = AppText.Get("Common_Abgebrochen");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Keeps the row subscriptions in step with additions and removals, so removed rows no longer
    /// re-evaluate the batch command.
    /// </summary>
    private void Mahnfaelle_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (var oldItem in e.OldItems.OfType<MahnfallRowViewModel>())
            {
                oldItem.PropertyChanged -= Mahnfall_PropertyChanged;
            }
        }
        
        if (e.NewItems != null)
        {
            foreach (var newItem in e.NewItems.OfType<MahnfallRowViewModel>())
            {
                newItem.PropertyChanged += Mahnfall_PropertyChanged;
            }
        }

        AusgewaehlteMahnungenErstellenCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only IsSelected matters, because that is the only row property the batch command's
    /// CanExecute reads.
    /// </summary>
    private void Mahnfall_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MahnfallRowViewModel.IsSelected))
        {
            AusgewaehlteMahnungenErstellenCommand.NotifyCanExecuteChanged();
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        // Each command whose CanExecute reads IsBusy is refreshed here, and so are the two
        // open-PDF commands.
        LoadCommand.NotifyCanExecuteChanged();
        MahnungErstellenCommand.NotifyCanExecuteChanged();
        AusgewaehlteMahnungenErstellenCommand.NotifyCanExecuteChanged();
        AutomatischeMahnungenErstellenCommand.NotifyCanExecuteChanged();
        MahnungPdfErstellenCommand.NotifyCanExecuteChanged();
        OpenLastPdfCommand.NotifyCanExecuteChanged();
        OpenLastPdfFolderCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsGeneratingPdfChanged(bool value)
    {
        MahnungPdfErstellenCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs whenever LoadAsync assigns a new collection. It subscribes to the new collection and to
    /// rows that already exist, because those rows never show up in a CollectionChanged event.
    /// </summary>
    partial void OnMahnfaelleChanged(ObservableCollection<MahnfallRowViewModel> value)
    {
        value.CollectionChanged += Mahnfaelle_CollectionChanged;
        foreach (var item in value)
        {
            item.PropertyChanged += Mahnfall_PropertyChanged;
        }

        AusgewaehlteMahnungenErstellenCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanOpenLastPdf))]
    private void OpenLastPdf()
    {
        // An open failure with an empty message leaves ErrorMessage unchanged.
        if (!PdfOpenService.TryOpenFile(LastGeneratedPdfPath, out var error))
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                ErrorMessage = error;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenLastPdfFolder))]
    private void OpenLastPdfFolder()
    {
        if (!PdfOpenService.TryOpenFolderAndSelectFile(LastGeneratedPdfPath, out var error))
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                ErrorMessage = error;
            }
        }
    }

    /// <summary>
    /// Checks the file system each time it is evaluated, so a PDF deleted from outside disables the
    /// command on the next re-evaluation.
    /// </summary>
    private bool CanOpenLastPdf() => !string.IsNullOrWhiteSpace(LastGeneratedPdfPath) && File.Exists(LastGeneratedPdfPath);

    private bool CanOpenLastPdfFolder() => !string.IsNullOrWhiteSpace(LastGeneratedPdfPath) && File.Exists(LastGeneratedPdfPath);
}
