/*
 * Shows the article master list with paging, a debounced text search, and commands to create, edit
 * and delete articles. The Pager holds the query state and the loaded items, and the
 * PagerViewModel mirrors page number, page size and total for the paging control. Changes flow
 * both ways: paging-control edits are copied into the Pager and trigger a reload, and each load
 * writes the results back to the control. The constructor starts InitializeAsync without awaiting
 * it; that reads the stored own data for the small-business flag and then loads the first page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.ViewModels.Controls;

namespace PersonalRechnung.ViewModels;

public sealed partial class ArtikelViewModel : ViewModelBase
{
    private readonly IArtikelService _artikelService;
    private readonly SettingsViewModel _settings;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    /// <summary>
    /// Set only once, in InitializeAsync, from the stored own data.
    /// </summary>
    private bool _isKleinunternehmer;
    public bool IsKleinunternehmer
    {
        get => _isKleinunternehmer;
        private set => SetProperty(ref _isKleinunternehmer, value);
    }
    /// <summary>
    /// Holds the current query (page, size, search, sort) and the loaded items; LoadAsync reads
    /// from it and writes to it.
    /// </summary>
    [ObservableProperty] private Pager<Artikel> artikelPager;
    [ObservableProperty] private PagerViewModel artikelPagerViewModel;

    /// <summary>Eine ausstehende Suche. Bei jeder neuen Eingabe wird sie abgebrochen.</summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Debounce für die Textsuche: erst wenn der Nutzer ~300 ms nichts mehr tippt, wird geladen.
    /// </summary>
    private async Task ReloadNachSucheAsync(string text, CancellationToken ct)
    {
        try
        {
            // A cancelled token makes the delay throw, so a keystroke within 300 ms stops this
            // search before it loads.
            await Task.Delay(300, ct);
            ArtikelPager.SearchText = text.Trim();
            // A new filter changes the result count, so paging starts over at the first page.
            ArtikelPager.PageNumber = 1;
            ArtikelPagerViewModel.PageNumber = 1;
            // The token is passed on, so a newer search can also cancel a load that is still
            // running.
            await LoadAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Weiter getippt – die neuere Suche übernimmt.
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteArtikelCommand))]
    [NotifyCanExecuteChangedFor(nameof(EditArtikelCommand))]
    private Artikel? selectedArtikel;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string searchText = string.Empty;

    partial void OnSearchTextChanged(string value)
    {
        // Whitespace-only edits leave the trimmed text equal to the active search, e.g. "abc "
        // versus "abc", so nothing reloads.
        if (ArtikelPager != null && string.Equals(value.Trim(), ArtikelPager.SearchText, StringComparison.Ordinal))
        {
            return;
        }

        // The earlier search is cancelled before its source is replaced, so only the newest input
        // can reach LoadAsync.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        // Not awaited: the property setter must return at once while the delay runs in the
        // background.
        ReloadNachSucheAsync(value, cts.Token).FireAndForget();
    }

    public ArtikelViewModel(IArtikelService artikelService, SettingsViewModel settings, EigeneDatenStorageService eigeneDatenStorageService)
    {
        _artikelService = artikelService;
        _settings = settings;
        _eigeneDatenStorageService = eigeneDatenStorageService;

        ArtikelPager = new Pager<Artikel>
        {
            UsePagination = true,
            PageNumber = 1,
            PageSize = 20,
            SearchText = string.Empty,
            SortBy = string.Empty,
            SortDesc = false
        };

        // Restores the page number and size remembered in the settings; search and sort always
        // start empty.
        if (_settings.ArtikelPagerState != null)
        {
            ArtikelPager.PageNumber = _settings.ArtikelPagerState.PageNumber;
            ArtikelPager.PageSize = _settings.ArtikelPagerState.PageSize;
        }

        ArtikelPagerViewModel = new PagerViewModel
        {
            PageNumber = ArtikelPager.PageNumber,
            PageSize = ArtikelPager.PageSize,
            TotalCount = ArtikelPager.TotalCount
        };

        // Both values are empty here, so the search handler sees no change and starts no extra
        // load.
        SearchText = ArtikelPager.SearchText;

        // User paging in the control is copied into the Pager and the list reloads with the new
        // page or size.
        ArtikelPagerViewModel.PropertyChanged += async (s, e) =>
        {
            if (e.PropertyName == nameof(PagerViewModel.PageNumber) || e.PropertyName == nameof(PagerViewModel.PageSize))
            {
                ArtikelPager.PageNumber = ArtikelPagerViewModel.PageNumber;
                ArtikelPager.PageSize = ArtikelPagerViewModel.PageSize;
                await LoadAsync();
            }
        };

        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SelectedArtikel))
            {
                EditArtikelCommand.NotifyCanExecuteChanged();
                DeleteArtikelCommand.NotifyCanExecuteChanged();
            }
        };

        // A constructor cannot await, so loading runs in the background; failures end up in
        // ErrorMessage through LoadAsync.
        InitializeAsync().FireAndForget();
    }

    private async Task InitializeAsync()
    {
        var eigenDaten = await _eigeneDatenStorageService.LoadAsync();
        IsKleinunternehmer = eigenDaten.IstKleinunternehmer;

        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        IsBusy = true;
        ErrorMessage = null;
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // With paging, only one page is fetched and the total comes from the service.
            // Otherwise all articles are fetched and the total is the list length.
            if (ArtikelPager.UsePagination)
            {
                var options = new QueryOptions
                {
                    PageNumber = ArtikelPager.PageNumber,
                    PageSize = ArtikelPager.PageSize,
                    SearchText = ArtikelPager.SearchText,
                    SortBy = ArtikelPager.SortBy,
                    SortDesc = ArtikelPager.SortDesc
                };

                var seite = await _artikelService.GetPagedAsync(options, ct);
                // The Items collection is cleared and refilled in place instead of being replaced.
                ArtikelPager.Items.Clear();
                foreach (var artikel in seite.Items)
                {
                    ArtikelPager.Items.Add(artikel);
                }

                ArtikelPager.TotalCount = seite.TotalCount;
            }
            else
            {
                var alleArtikel = await _artikelService.GetAllAsync(ct);
                ArtikelPager.Items.Clear();
                foreach (var artikel in alleArtikel)
                {
                    ArtikelPager.Items.Add(artikel);
                }

                ArtikelPager.TotalCount = alleArtikel.Count;
            }

            // Copies the Pager values back so the paging control shows the current page, size and
            // total.
            ArtikelPagerViewModel.PageNumber = ArtikelPager.PageNumber;
            ArtikelPagerViewModel.PageSize = ArtikelPager.PageSize;
            ArtikelPagerViewModel.TotalCount = ArtikelPager.TotalCount;
        }
        catch (Exception ex)
        {
            // Errors are only stored in ErrorMessage here, because no dialog is shown at this
            // point.
            ErrorMessage = ex.Message;
            // kein ZeigeFehler wegen noch ungeöffneter View
        }
        finally
        {
            IsBusy = false;
            // Logs the elapsed time together with "shown of total", e.g. "20 von 135".
            LadezeitProtokoll.Melde("ArtikelViewModel", "Laden", uhr.ElapsedMilliseconds,
                $"{ArtikelPager.Items.Count} von {ArtikelPager.TotalCount}");
        }
    }
    /// <summary>Löschen ist nur mit markiertem Artikel möglich.</summary>
    public bool CanDeleteArtikel() => SelectedArtikel != null;

    /// <summary>Löscht den markierten Artikel nach Rückfrage aus der Stammdatenliste.</summary>
    [RelayCommand(CanExecute = nameof(CanDeleteArtikel))]
        private async Task DeleteArtikelAsync()
            => await DeleteAsync();
        /// <summary>
        /// Steps run in this order: usage check, confirmation, delete, reload, clear the selection,
        /// success message. A return before the delete leaves the data unchanged.
        /// </summary>
        private async Task DeleteAsync()
        {
        var artikel = SelectedArtikel;
        if (artikel == null)
        {
            await MeldungDialog.ZeigeAsync(
                AppText.Get("Artikel_Loeschen_Titel"),
                AppText.Get("Artikel_Loeschen_KeineAuswahl"));
            return;
        }

        // Articles without a description are named by their number in the messages, e.g.
        // Bezeichnung "" gives Nummer.
        var anzeige = string.IsNullOrWhiteSpace(artikel.Bezeichnung) ? artikel.Nummer : artikel.Bezeichnung;

        try
        {
            // Eine Position verweist per Fremdschlüssel auf den Artikel. Ohne diese Prüfung würde der
            // Vorgang erst von der Datenbank mit einer kryptischen Meldung abgelehnt.
            var verwendet = await _artikelService.AnzahlPositionenAsync(artikel.Id);
            // The message includes the count of positions that still refer to the article, and the
            // delete stops.
            if (verwendet > 0)
            {
                await MeldungDialog.ZeigeAsync(
                    AppText.Get("Artikel_Loeschen_Titel"),
                    AppText.Format("Artikel_Loeschen_Verwendet", verwendet));
                return;
            }

            if (!await MeldungDialog.BestaetigenAsync(
                    AppText.Get("Artikel_Loeschen_Titel"),
                    AppText.Format("Artikel_Loeschen_Frage", anzeige)))
            {
                return;
            }

            IsBusy = true;
            await _artikelService.DeleteAsync(artikel.Id);
            await LoadAsync();
            ErrorMessage = null;
            // Clearing the selection after the reload disables Edit and Delete until a new article
            // is picked.
            SelectedArtikel = null;

            // Kein stiller Erfolg: ohne Rückmeldung wirkt die Löschung wie ein Fehlgriff.
            await MeldungDialog.ZeigeAsync(
                AppText.Get("Artikel_Loeschen_Titel"),
                AppText.Format("Artikel_Loeschen_Erfolg", anzeige));
        }
        catch (Exception ex)
        {
            // Errors from the usage check, the delete or the reload are shown to the user and
            // reported, not only stored in ErrorMessage.
            ErrorMessage = AppText.Format("Artikel_Loeschen_Fehler", ex.Message);
            // Sichtbar melden – gerade ein gesperrter Artikel darf den Nutzer nicht im Regen stehen lassen.
            Absturzbericht.Melden(ex, AppText.Get("Artikel_Loeschen_Titel"), ErrorMessage);
        }
        finally
        {
            // Resets the busy flag on every path, including early returns and errors.
            IsBusy = false;
        }
        }

    [RelayCommand]
    private async Task NeuArtikelAsync()
    {
        // Übergib null --> Add-Modus
        MainViewModel.ShowArtikelEditorRequest?.Invoke(null);
        // Only there to satisfy the async Task signature that the command expects.
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanEditArtikel))]
    private async Task EditArtikelAsync()
    {
        // A second guard besides CanExecute, in case the command runs without a selection.
        if (SelectedArtikel == null) return;
        MainViewModel.ShowArtikelEditorRequest?.Invoke(SelectedArtikel);
        await Task.CompletedTask;
    }
    private bool CanEditArtikel() => SelectedArtikel != null;
}
