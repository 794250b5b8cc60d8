/*
 * Builds the dashboard's figures from invoices, own business data, account movements and
 * unassigned payments, and exposes them as LiveCharts series, axes, counters and texts for
 * binding. The constructor sets up payments-module visibility and gives every cartesian chart
 * default axes. It then starts LoadAsync through FireAndForget without awaiting it. LoadAsync runs
 * the six builders in a fixed sequence, and each builder replaces its arrays and raises
 * PropertyChanged itself, because those are plain properties. The unassigned-payment count is the
 * shared state that drives HasNichtZugeordneteZahlungen, ShowUnassignedPaymentsCard and whether
 * OpenPaymentAssignmentCommand can execute.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Localization;
using PersonalRechnung.Services.Features;
using SkiaSharp;

namespace PersonalRechnung.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    private readonly IRechnungService _rechnungService;
    private readonly IKontoService _kontoService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;

    /// <summary>
    /// Assigned in InitFeatureVisibility and may stay null when AppFeatureStateService.Current is
    /// null; UpdateFeatureVisibility then treats payments as visible.
    /// </summary>
    private AppFeatureStateService _featureState;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private int _nichtZugeordneteZahlungenCount;

    [ObservableProperty]
    private int _offeneRechnungenCount;

    [ObservableProperty]
    private int _bezahlteRechnungenCount;

    /// <summary>
    /// This is derived rather than observable, so its change is announced from
    /// OnNichtZugeordneteZahlungenCountChanged.
    /// </summary>
    public bool HasNichtZugeordneteZahlungen => NichtZugeordneteZahlungenCount > 0;

    [ObservableProperty]
    private string _nichtZugeordneteZahlungenSummeText = "0,00 €";

    [ObservableProperty]
    private string _nichtZugeordneteAeltesteOffenText = "-";

    [ObservableProperty]
    private ObservableCollection<UnassignedPaymentDashboardItemViewModel> _topNichtZugeordneteZahlungen = new();

    /// <summary>
    /// These have plain getters and private setters, so each builder must call OnPropertyChanged
    /// after assigning or bound charts keep the old arrays.
    /// </summary>
    public IEnumerable<ISeries> UmsatzProMonatSeries { get; private set; } = Array.Empty<ISeries>();
    public IEnumerable<ISeries> OffenVsBezahltSeries { get; private set; } = Array.Empty<ISeries>();
    public IEnumerable<ISeries> ZahlungseingaengeProMonatSeries { get; private set; } = Array.Empty<ISeries>();
    public IEnumerable<ISeries> TopKundenSeries { get; private set; } = Array.Empty<ISeries>();
    public IEnumerable<ISeries> RechnungsstatusSeries { get; private set; } = Array.Empty<ISeries>();

    public IEnumerable<Axis> UmsatzMonatXAxes { get; private set; } = Array.Empty<Axis>();
    public IEnumerable<Axis> UmsatzMonatYAxes { get; private set; } = Array.Empty<Axis>();

    public IEnumerable<Axis> ZahlungMonatXAxes { get; private set; } = Array.Empty<Axis>();
    public IEnumerable<Axis> ZahlungMonatYAxes { get; private set; } = Array.Empty<Axis>();

    public IEnumerable<Axis> TopKundenXAxes { get; private set; } = Array.Empty<Axis>();
    public IEnumerable<Axis> TopKundenYAxes { get; private set; } = Array.Empty<Axis>();

    public IEnumerable<Axis> StatusXAxes { get; private set; } = Array.Empty<Axis>();
    public IEnumerable<Axis> StatusYAxes { get; private set; } = Array.Empty<Axis>();

    /// <summary>
    /// True when the payments module is visible.
    /// </summary>
    public bool IsPaymentsVisible { get; private set; }

    /// <summary>
    /// Depends on two inputs, so it is re-announced both from UpdateFeatureVisibility and from the
    /// count change hook.
    /// </summary>
    public bool ShowUnassignedPaymentsCard => IsPaymentsVisible && HasNichtZugeordneteZahlungen;

    private void InitFeatureVisibility()
    {
        _featureState = AppFeatureStateService.Current;

        if (_featureState != null)
        {
            // Re-evaluates visibility whenever the feature state reports a change.
            _featureState.Changed += (_, _) => UpdateFeatureVisibility();
        }

        // Called directly once so the initial value is set even when no Changed event ever fires
        // or the state is null.
        UpdateFeatureVisibility();
    }

    private void UpdateFeatureVisibility()
    {
        // A missing feature state yields true, so payments are shown by default.
        IsPaymentsVisible = _featureState?.IsModuleVisible(AppModule.Payments) ?? true;

        // IsPaymentsVisible is not an observable property, so both it and the card flag that
        // depends on it are announced by hand.
        OnPropertyChanged(nameof(IsPaymentsVisible));
        OnPropertyChanged(nameof(ShowUnassignedPaymentsCard));
    }

    public DashboardViewModel(
        IRechnungService rechnungService,
        IKontoService kontoService,
        EigeneDatenStorageService eigeneDatenStorageService)
    {
        _rechnungService = rechnungService;
        _kontoService = kontoService;
        _eigeneDatenStorageService = eigeneDatenStorageService;

        InitFeatureVisibility();
        // Until the first load finishes, each cartesian chart gets one default X and Y axis. The
        // pie chart needs none.
        InitializeEmptyCharts();
        // The constructor returns before any data exists. Failures inside LoadAsync end up in
        // ErrorMessage through its catch block.
        LoadAsync().FireAndForget(".ctor");
    }

    /// <summary>
    /// Has a single slot. LoadAsync holds it for the whole run so that two loads never rebuild the
    /// charts at the same time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// CommunityToolkit generates LoadCommand from this method, and the CancellationToken parameter
    /// is passed through from the command.
    /// </summary>
    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct = default)
    {
        // A zero timeout only tries to take the slot. If another load holds it, this call returns
        // at once instead of queueing, and it skips the finally block, so it never releases a slot
        // it did not take.
        if (!await _loadGate.WaitAsync(0, ct))
            return;

        IsBusy = true;
        // Clears the message from an earlier failed load before the new attempt.
        ErrorMessage = null;

        try
        {
            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
            var rechnungen = await _rechnungService.GetAlleFuerKennzahlenAsync(ct);

            // The builders run one after another. If one throws, the later ones are skipped and
            // keep their previous series and values.
            await BuildUmsatzProMonatChartAsync(rechnungen, eigeneDaten.IstKleinunternehmer, ct);
            await BuildOffenVsBezahltChartAsync(rechnungen, ct);
            await BuildZahlungseingaengeProMonatChartAsync(ct);
            await BuildTopKundenChartAsync(rechnungen, eigeneDaten.IstKleinunternehmer, ct);
            await BuildRechnungsstatusChartAsync(rechnungen, ct);
            await BuildNichtZugeordneteZahlungenAsync(ct);
        }
        catch (Exception ex)
        {
            // Only the message is kept. Charts built before the failure stay as they are.
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            // Released in finally so a later refresh can still run after an exception.
            _loadGate.Release();
        }
    }

    private void InitializeEmptyCharts()
    {
        UmsatzMonatXAxes = new[] { new Axis() };
        UmsatzMonatYAxes = new[] { new Axis() };

        ZahlungMonatXAxes = new[] { new Axis() };
        ZahlungMonatYAxes = new[] { new Axis() };

        TopKundenXAxes = new[] { new Axis() };
        TopKundenYAxes = new[] { new Axis() };

        StatusXAxes = new[] { new Axis() };
        StatusYAxes = new[] { new Axis() };
    }

    private Task BuildUmsatzProMonatChartAsync(
        IReadOnlyList<Rechnung> rechnungen,
        bool istKleinunternehmerModus,
        CancellationToken ct)
    {
        // Cancelled and in-progress invoices are left out. The rest are grouped by calendar month
        // and ordered chronologically. A month with no invoices gets no column; for example,
        // invoices only in January and March give two labels, 01/2024 and 03/2024.
        var gruppen = rechnungen
            .Where(r => r.Status != RechnungsStatus.Storniert && r.Status != RechnungsStatus.InBearbeitung)
            .GroupBy(r => new { r.Datum.Year, r.Datum.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .ToList();

        // Labels and values come from the same ordered list, so index i of each refers to the same
        // month.
        var labels = gruppen
            .Select(g => $"{g.Key.Month:00}/{g.Key.Year}")
            .ToArray();

        // In Kleinunternehmer mode the net amount is summed, otherwise the gross amount. The
        // decimal sum is cast to double for the chart.
        var werte = gruppen
            .Select(g => (double)g.Sum(r => (istKleinunternehmerModus ? r.Netto : r.Brutto).ToDecimal()))
            .ToArray();

        UmsatzProMonatSeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                // The series name follows the same mode, so the legend matches the summed amount.
                Name = istKleinunternehmerModus
                    ? AppText.Get("Dashboard_Chart_RevenuePrice")
                    : AppText.Get("Dashboard_Chart_RevenueGross"),
                Values = werte,
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(46, 125, 50))
            }
        };

        UmsatzMonatXAxes = new[]
        {
            new Axis
            {
                Labels = labels,
                LabelsRotation = 15,
                Name = AppText.Get("Dashboard_Axis_Month")
            }
        };

        UmsatzMonatYAxes = new[]
        {
            new Axis
            {
                Name = AppText.Get("Dashboard_Axis_Eur"),
                Labeler = value => value.ToString("N0")
            }
        };

        OnPropertyChanged(nameof(UmsatzProMonatSeries));
        OnPropertyChanged(nameof(UmsatzMonatXAxes));
        OnPropertyChanged(nameof(UmsatzMonatYAxes));

        return Task.CompletedTask;
    }

    private Task BuildOffenVsBezahltChartAsync(IReadOnlyList<Rechnung> rechnungen, CancellationToken ct)
    {
        // Only Gesendet counts as open and only Bezahlt as paid. All other statuses appear in
        // neither slice.
        var offen = rechnungen.Count(r => r.Status == RechnungsStatus.Gesendet);
        var bezahlt = rechnungen.Count(r => r.Status == RechnungsStatus.Bezahlt);

        // The observable counters are updated here as well, from the same two counts.
        OffeneRechnungenCount = offen;
        BezahlteRechnungenCount = bezahlt;

        OffenVsBezahltSeries = new ISeries[]
        {
            new PieSeries<int>
            {
                Name = AppText.Get("Dashboard_Chart_Open"),
                Values = [offen],
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(244, 180, 0))
            },
            new PieSeries<int>
            {
                Name = AppText.Get("Dashboard_Chart_Paid"),
                Values = [bezahlt],
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(15, 157, 88))
            }
        };

        OnPropertyChanged(nameof(OffenVsBezahltSeries));
        return Task.CompletedTask;
    }

    private async Task BuildZahlungseingaengeProMonatChartAsync(CancellationToken ct)
    {
        // Movements are loaded account by account, one awaited call per active account.
        var konten = await _kontoService.GetAllActiveAsync(ct);
        var alleZahlungen = new List<Zahlung>();

        foreach (var konto in konten)
        {
            var bewegungen = await _kontoService.GetBewegungenAsync(konto.Id, ct);

            // Only strictly positive amounts count as incoming. Zero amounts and outgoing
            // movements are dropped.
            alleZahlungen.AddRange(
                bewegungen.Where(z => z.Betrag.Cents > 0));
        }

        // Grouping and ordering match the revenue chart, so both use the same month label format.
        var gruppen = alleZahlungen
            .GroupBy(z => new { z.Datum.Year, z.Datum.Month })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .ToList();

        var labels = gruppen
            .Select(g => $"{g.Key.Month:00}/{g.Key.Year}")
            .ToArray();

        var summen = gruppen
            .Select(g => (double)g.Sum(z => z.Betrag.ToDecimal()))
            .ToArray();

        ZahlungseingaengeProMonatSeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = AppText.Get("Dashboard_Chart_PaymentIncoming"),
                Values = summen,
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(30, 136, 229))
            }
        };

        ZahlungMonatXAxes = new[]
        {
            new Axis
            {
                Labels = labels,
                LabelsRotation = 15,
                Name = AppText.Get("Dashboard_Axis_Month")
            }
        };

        ZahlungMonatYAxes = new[]
        {
            new Axis
            {
                Name = AppText.Get("Dashboard_Axis_Eur"),
                Labeler = value => value.ToString("N0")
            }
        };

        OnPropertyChanged(nameof(ZahlungseingaengeProMonatSeries));
        OnPropertyChanged(nameof(ZahlungMonatXAxes));
        OnPropertyChanged(nameof(ZahlungMonatYAxes));
    }

    private Task BuildTopKundenChartAsync(
        IReadOnlyList<Rechnung> rechnungen,
        bool istKleinunternehmerModus,
        CancellationToken ct)
    {
        // Customers with a blank or whitespace name are merged under one localized label. Because
        // OrderByDescending is stable, revenue ties keep the order in which the groups first
        // appeared. Take(8) keeps at most eight customers, or fewer when there are fewer.
        var top = rechnungen
            .Where(r => r.Status != RechnungsStatus.Storniert && r.Status != RechnungsStatus.InBearbeitung)
            .GroupBy(r => string.IsNullOrWhiteSpace(r.Kundenname)
                ? AppText.Get("Dashboard_Label_WithoutCustomer")
                : r.Kundenname)
            .Select(g => new
            {
                Kunde = g.Key,
                Umsatz = g.Sum(r => (istKleinunternehmerModus ? r.Netto : r.Brutto).ToDecimal())
            })
            .OrderByDescending(x => x.Umsatz)
            .Take(8)
            .ToList();

        TopKundenSeries = new ISeries[]
        {
            new ColumnSeries<double>
            {
                Name = istKleinunternehmerModus
                    ? AppText.Get("Dashboard_Chart_RevenuePrice")
                    : AppText.Get("Dashboard_Chart_RevenueGross"),
                Values = top.Select(t => (double)t.Umsatz).ToArray(),
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(251, 140, 0))
            }
        };

        TopKundenXAxes = new[]
        {
            new Axis
            {
                // Built from the same list as the values, so each name sits under its own column.
                Labels = top.Select(t => t.Kunde).ToArray(),
                LabelsRotation = 35,
                Name = AppText.Get("Dashboard_Axis_Customer")
            }
        };

        TopKundenYAxes = new[]
        {
            new Axis
            {
                Name = AppText.Get("Dashboard_Axis_Eur"),
                Labeler = value => value.ToString("N0")
            }
        };

        OnPropertyChanged(nameof(TopKundenSeries));
        OnPropertyChanged(nameof(TopKundenXAxes));
        OnPropertyChanged(nameof(TopKundenYAxes));

        return Task.CompletedTask;
    }

    private Task BuildRechnungsstatusChartAsync(IReadOnlyList<Rechnung> rechnungen, CancellationToken ct)
    {
        // These counts include the statuses the revenue charts exclude. Any status outside these
        // four is not shown.
        var offen = rechnungen.Count(r => r.Status == RechnungsStatus.Gesendet);
        var bezahlt = rechnungen.Count(r => r.Status == RechnungsStatus.Bezahlt);
        var inBearbeitung = rechnungen.Count(r => r.Status == RechnungsStatus.InBearbeitung);
        var storniert = rechnungen.Count(r => r.Status == RechnungsStatus.Storniert);

        RechnungsstatusSeries = new ISeries[]
        {
            new ColumnSeries<int>
            {
                Name = AppText.Get("Dashboard_Chart_Count"),
                Values = [offen, bezahlt, inBearbeitung, storniert],
                Fill = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SKColor(66, 133, 244))
            }
        };

        StatusXAxes = new[]
        {
            new Axis
            {
                Labels =
                [
                    AppText.Get("Dashboard_Chart_Open"),
                    AppText.Get("Dashboard_Chart_Paid"),
                    AppText.Get("Dashboard_Status_InProgress"),
                    AppText.Get("Dashboard_Status_Cancelled")
                ],
                LabelsRotation = 10,
                Name = AppText.Get("Dashboard_Axis_Status")
            }
        };

        StatusYAxes = new[]
        {
            new Axis
            {
                Name = AppText.Get("Dashboard_Chart_Count"),
                MinStep = 1
            }
        };

        OnPropertyChanged(nameof(RechnungsstatusSeries));
        OnPropertyChanged(nameof(StatusXAxes));
        OnPropertyChanged(nameof(StatusYAxes));

        return Task.CompletedTask;
    }

    private async Task BuildNichtZugeordneteZahlungenAsync(CancellationToken ct)
    {
        var zahlungen = await _rechnungService.GetNichtZugeordneteZahlungenAsync(ct);

        // The generated setter only raises change notifications when the value actually differs,
        // and it then runs OnNichtZugeordneteZahlungenCountChanged.
        NichtZugeordneteZahlungenCount = zahlungen.Count;

        // Sums all unassigned payments, not only the five listed below.
        var summe = zahlungen.Sum(x => x.Betrag.ToDecimal());
        NichtZugeordneteZahlungenSummeText = AppText.Format("Dashboard_Unassigned_AmountText", summe);

        // With no payments the method returns early. This also avoids calling Min on an empty
        // sequence, which would throw.
        if (zahlungen.Count == 0)
        {
            NichtZugeordneteAeltesteOffenText = AppText.Get("Dashboard_Unassigned_None");
            TopNichtZugeordneteZahlungen = new ObservableCollection<UnassignedPaymentDashboardItemViewModel>();
            return;
        }

        var heute = DateOnly.FromDateTime(DateTime.Today);
        var aeltestesDatum = zahlungen.Min(z => z.Datum);
        // Counts the days since the oldest unassigned payment. For example, a payment seven days
        // before today gives 7, and a payment dated tomorrow gives -1, which Max clamps to 0.
        var tageOffen = Math.Max(0, heute.DayNumber - aeltestesDatum.DayNumber);

        NichtZugeordneteAeltesteOffenText = AppText.Format("Dashboard_Unassigned_Days", tageOffen);

        // Lists the five largest payments, with equal amounts sorted oldest first. A new
        // collection is assigned rather than the old one being changed in place.
        TopNichtZugeordneteZahlungen = new ObservableCollection<UnassignedPaymentDashboardItemViewModel>(
            zahlungen
                .OrderByDescending(z => z.Betrag.ToDecimal())
                .ThenBy(z => z.Datum)
                .Take(5)
                .Select(z => new UnassignedPaymentDashboardItemViewModel(
                    z.Datum,
                    z.Betrag.ToDecimal(),
                    z.Absender,
                    z.Referenz)));
    }

    /// <summary>
    /// Whether the command can run is re-evaluated from the count change hook, so the command only
    /// becomes enabled once unassigned payments exist.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpenPaymentAssignment))]
    private void OpenPaymentAssignment()
    {
        // Does nothing if no handler is attached to the static request.
        MainViewModel.ShowPaymentAssignmentRequest?.Invoke();
    }

    private bool CanOpenPaymentAssignment()
    {
        return HasNichtZugeordneteZahlungen;
    }

    /// <summary>
    /// Generated partial hook that runs after the count has changed. It re-announces both dependent
    /// flags and refreshes the command's CanExecute state.
    /// </summary>
    partial void OnNichtZugeordneteZahlungenCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasNichtZugeordneteZahlungen));
        OnPropertyChanged(nameof(ShowUnassignedPaymentsCard));
        OpenPaymentAssignmentCommand.NotifyCanExecuteChanged();
    }
}
