/*
 * Backs a customer list view whose paging, sorting and search state comes from saved settings and
 * lives in a Pager, mirrored into a PagerViewModel. Page or page-size changes in the
 * PagerViewModel are copied back into the Pager and reload the list. Search edits are debounced by
 * 300 ms through a shared CancellationTokenSource before the list reloads on page 1. LoadAsync
 * lets only one load run at a time and drops calls that overlap it. Adding and editing go through
 * a static editor delegate, and deleting first checks the customer's invoice count and asks for
 * confirmation.
 */
using System;
using System.Diagnostics;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.ViewModels.Controls;

namespace PersonalRechnung.ViewModels
{
    public partial class CustomersViewModel : ViewModelBase
    {
        private readonly IKundenService _kundenService;
        private readonly SettingsViewModel _settings;

        /// <summary>
        /// Holds the query state (search, sort, page) and the loaded items, and is what LoadAsync
        /// reads and fills.
        /// </summary>
        [ObservableProperty]
        private Pager<Kunde> _kundenPager;

        /// <summary>
        /// Shows page number, size and total to the view, and its page changes are fed back into
        /// KundenPager by the handler set up in the constructor.
        /// </summary>
        [ObservableProperty]
        private PagerViewModel _kundenPagerViewModel;

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(RemoveKundeAsyncCommand))]
        private Kunde? _selectedKunde;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string? _errorMessage;

        /// <summary>
        /// Token source of the pending debounced search. Each new search text cancels and replaces
        /// it.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        public IAsyncRelayCommand AddKundeAsyncCommand { get; }

        public IAsyncRelayCommand RemoveKundeAsyncCommand { get; }

        public IAsyncRelayCommand OpenKundeEditCommand { get; }

		/// <summary>
		/// Waits 300 ms before reloading. If the user types "Mü" and then "Mül" within that time,
		/// the first delay is cancelled and only "Mül" is loaded. Cancellations thrown inside
		/// LoadAsync are caught there as ordinary errors, so this catch mainly sees a cancelled
		/// delay.
		/// </summary>
		private async Task ReloadNachSucheAsync(string text, CancellationToken ct)
		{
			try
			{
				await Task.Delay(300, ct);
				// The search text is set before the page number. If the page change below raises
				// PropertyChanged, the load that the handler starts already uses the new text.
				KundenPager.SearchText = text.Trim();
				KundenPager.PageNumber = 1;
				KundenPagerViewModel.PageNumber = 1;

				await LoadAsync(ct);
			}
			catch (OperationCanceledException)
			{
				// Neue Eingabe kam zuvor, nichts tun
			}
		}

		/// <summary>
		/// Count of one. LoadAsync waits zero time on it, so a call made while a load is running
		/// returns without loading.
		/// </summary>
		private readonly SemaphoreSlim _loadGate = new SemaphoreSlim(1, 1);

        public CustomersViewModel(IKundenService kundenService, SettingsViewModel settings)
        {
            _kundenService = kundenService;
            _settings = settings;

            // Null search or sort values from settings become empty strings, so the Pager always
            // holds non-null text.
            KundenPager = new Pager<Kunde>
            {
                UsePagination = _settings.CustomerPagerState.UsePagination,
                PageNumber = _settings.CustomerPagerState.PageNumber,
                PageSize = _settings.CustomerPagerState.PageSize,
                SearchText = _settings.CustomerPagerState.SearchText ?? string.Empty,
                SortBy = _settings.CustomerPagerState.SortBy ?? string.Empty,
                SortDesc = _settings.CustomerPagerState.SortDesc
            };

            KundenPagerViewModel = new PagerViewModel
            {
                PageNumber = KundenPager.PageNumber,
                PageSize = KundenPager.PageSize,
                TotalCount = KundenPager.TotalCount
            };

            // Set before the PropertyChanged subscription and the first load. OnSearchTextChanged
            // returns early when the trimmed text equals the Pager's, so a saved search without
            // surrounding spaces starts no extra debounced load.
            SearchText = KundenPager.SearchText;

            // Subscribed after the initial values are set, so building the view models does not
            // trigger loads. Both number and size are copied whichever one changed.
            KundenPagerViewModel.PropertyChanged += async (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(PagerViewModel.PageNumber):
                    case nameof(PagerViewModel.PageSize):
                        KundenPager.PageNumber = KundenPagerViewModel.PageNumber;
                        KundenPager.PageSize = KundenPagerViewModel.PageSize;
                        await LoadAsync();
                        break;
                }
            };


            AddKundeAsyncCommand = new AsyncRelayCommand(AddKundeAsync);
            RemoveKundeAsyncCommand = new AsyncRelayCommand(RemoveKundeAsync, CanRemoveKunde);
            OpenKundeEditCommand = new AsyncRelayCommand(OpenKundeEditAsync);

            // First load at construction, not awaited.
            LoadAsync().FireAndForget();

        }

        /// <summary>
        /// Passes the current selection, which may be null. Without a registered delegate nothing
        /// happens.
        /// </summary>
        private Task OpenKundeEditAsync()
        {
            // Ueber den statischen Delegaten schlaegt die Ansicht den
            // Bearbeitungsdialog auf, ohne dass die Ansicht die
            // ViewModel-Schicht kennen muss.
            return MainViewModel.ShowKundeEditorRequest?.Invoke(SelectedKunde)
                   ?? Task.CompletedTask;
        }

        private bool CanRemoveKunde() => SelectedKunde is not null;

        /// <summary>
        /// Loescht den ausgewaehlten Kunden. Ein Kunde mit zugeordneten
        /// Rechnungen wird nicht geloescht, da sonst die Rechnungen ohne
        /// Kunden verwaist bleiben.
        /// Bestaetigung erfolgt ueber den Dialog, da ViewModels nicht
        /// direkt auf Controls zugreifen duerfen.
        /// </summary>
        private async Task RemoveKundeAsync()
        {
            // Captured once so that changes to the selection during the awaits below do not change
            // which customer is checked and deleted.
            var selected = SelectedKunde;
            if (selected is null)
            {
                await MeldungDialog.ZeigeAsync(
                    AppText.Get("Kunde_Loeschen_Titel"),
                    AppText.Get("Kunde_Loeschen_KeineAuswahl"));
                return;
            }

            // Falls back to the customer number when the name is empty or whitespace.
            var anzeige = string.IsNullOrWhiteSpace(selected.Name)
                ? selected.Kundennummer
                : selected.Name;

            try
            {
                // Kunden mit Rechnungen nicht loeschen.
                int anzahlRechnungen = await _kundenService.AnzahlRechnungenAsync(selected.Id);
                // Any invoice count above zero blocks the deletion, and the user only sees the
                // count.
                if (anzahlRechnungen > 0)
                {
                    await MeldungDialog.ZeigeAsync(
                        AppText.Get("Kunde_Loeschen_Titel"),
                        AppText.Format("Kunde_Loeschen_Rechnungen", anzahlRechnungen));
                    return;
                }

                var bestaetigt = await MeldungDialog.BestaetigenAsync(
                    AppText.Get("Kunde_Loeschen_Titel"),
                    AppText.Format("Kunde_Loeschen_Frage", anzeige));

                if (!bestaetigt)
                {
                    return;
                }

                // Busy is set only after confirmation, so the dialogs above do not mark the view
                // busy.
                IsBusy = true;

                await _kundenService.DeleteAsync(selected.Id);
                // Runs before the selection is cleared. If another load already holds the gate,
                // this reload is skipped.
                await LoadAsync();
                ErrorMessage = null;

                SelectedKunde = null;

                await MeldungDialog.ZeigeAsync(
                    AppText.Get("Kunde_Loeschen_Titel"),
                    AppText.Format("Kunde_Loeschen_Erfolg", anzeige));
            }
            catch (Exception ex)
            {
                // Failures from the count, the delete or the reload are both shown and reported.
                // IsBusy is reset in finally.
                ErrorMessage = AppText.Format("Kunde_Loeschen_Fehler", ex.Message);
                Absturzbericht.Melden(ex, AppText.Get("Kunde_Loeschen_Titel"), ErrorMessage);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Legt einen neuen Kunden an. Die Eingabe erfolgt
        /// im Bearbeitungsdialog.
        /// </summary>
        private Task AddKundeAsync()
        {
            return MainViewModel.ShowKundeEditorRequest?.Invoke(null)
                   ?? Task.CompletedTask;
        }

        /// <summary>
        /// Reloads KundenPager.Items from the service, either one page or the full filtered list
        /// depending on UsePagination.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct = default)
        {
            // Schutz gegen gleichzeitige Aufrufe (Suche, Sortierung, Wechsel).
            if (!await _loadGate.WaitAsync(0, ct))
            {
                return;
            }

            IsBusy = true;

            var ladeUhr = Stopwatch.StartNew();
            try
            {
                if (KundenPager.UsePagination)
                {
                    var paged = await _kundenService.GetPagedAsync(
                        new QueryOptions
                        {
                            SearchText = KundenPager.SearchText,
                            SortBy = KundenPager.SortBy,
                            SortDesc = KundenPager.SortDesc,
                            PageNumber = KundenPager.PageNumber,
                            PageSize = KundenPager.PageSize
                        },
                        ct);

                    // Items are cleared and refilled in place rather than replaced.
                    KundenPager.Items.Clear();
                    foreach (var k in paged.Items)
                        KundenPager.Items.Add(k);

                    KundenPager.TotalCount = paged.TotalCount;
                }
                else
                {
                    var all = await _kundenService.GetAllAsync(
                        new QueryOptions
                        {
                            SearchText = KundenPager.SearchText,
                            SortBy = KundenPager.SortBy,
                            SortDesc = KundenPager.SortDesc
                        },
                        ct);

                    KundenPager.Items.Clear();
                    foreach (var k in all)
                        KundenPager.Items.Add(k);

                    // Without paging, the total equals the number of items returned.
                    KundenPager.TotalCount = all.Count;
                }

                // Statusleiste informieren.
                KundenPagerViewModel.PageNumber = KundenPager.PageNumber;
                // Writing these may raise the PagerViewModel handler, whose nested LoadAsync finds
                // the gate still held and returns.
                KundenPagerViewModel.PageSize = KundenPager.PageSize;
                KundenPagerViewModel.TotalCount = KundenPager.TotalCount;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, leaves the old items and shows only the
                // message.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
                // Released in finally so that a failed load does not block later loads.
                _loadGate.Release();

                // Logs the elapsed time with "loaded of total", for example "20 von 137".
                LadezeitProtokoll.Melde(
                    nameof(CustomersViewModel),
                    "Laden",
                    ladeUhr.ElapsedMilliseconds,
                    $"{KundenPager.Items.Count} von {KundenPager.TotalCount}");
            }
        }

        /// <summary>
        /// Example: with the Pager holding "Meyer", typing "Meyer " trims to the same text and
        /// starts no reload.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            // Normalisierung in Trim(), damit "Suche" unabhaengig von
            // Leerzeichen im Edit die gleichen Treffer liefert.
            if (KundenPager != null && string.Equals(value.Trim(), KundenPager.SearchText, StringComparison.Ordinal))
            {
                return;
            }

            // Cancels the pending debounce before disposing it, so its delay ends in the swallowed
            // OperationCanceledException.
            _searchCts?.Cancel();
            _searchCts?.Dispose();

            var cts = new CancellationTokenSource();
            _searchCts = cts;
            ReloadNachSucheAsync(value, cts.Token).FireAndForget();
        }
    }
}
