using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels.Editoren;

public partial class PaymentCaptureViewModel : ViewModelBase
{
    private readonly IRechnungService _rechnungService;
    private readonly IKontoService _kontoService;
    private readonly Action<bool>? _closeAction;
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly Dictionary<Guid, long> _selectionOrder = [];
    private bool _suppressCandidateSelectionSync;
    private long _selectionSequence;
    private List<Rechnung> _allRechnungen = [];

    public bool IsDebugMode
#if DEBUG
        => true;
#else
        => false;
#endif

    /// <summary>Restbetrag ist noch größer 0 (Zahlung ergibt noch keinen Ausgleich).</summary>
    public bool HasKlaerfall => Restbetrag.Cents > 0;

    /// <summary>Bereich „Als Klärfall deklarieren" nur sichtbar bei HasKlaerfall oder im DEBUG-Mode.</summary>
    public bool ShowKlaerfallUi => HasKlaerfall || IsDebugMode;

    public IReadOnlyList<Zahlungsart> Zahlungsarten { get; } = Enum.GetValues<Zahlungsart>();

    [ObservableProperty]
    private Money zahlungsbetrag;

    [ObservableProperty]
    private DateOnly zahlungsdatum = DateOnly.FromDateTime(DateTime.Today);

    [ObservableProperty]
    private Zahlungsart zahlungsart;

    [ObservableProperty]
    private string rechnungsnummerSuchtext = string.Empty;

    [ObservableProperty]
    private string kundenSuchtext = string.Empty;

    [ObservableProperty]
    private string referenzSuchtext = string.Empty;

    [ObservableProperty]
    private bool nurExakteRechnungsnummer;

    [ObservableProperty]
    private bool nurExaktenBetrag;

    [ObservableProperty]
    private bool nachDatumEinschraenken;

    [ObservableProperty]
    private int datumToleranzTage = 14;

    [ObservableProperty]
    private string? referenz;

    [ObservableProperty]
    private string? notiz;

    [ObservableProperty]
    private string? absender;

    [ObservableProperty]
    private Money? gebuehren;

    [ObservableProperty]
    private ObservableCollection<RechnungsKandidatViewModel> kandidatRechnungen = [];

    [ObservableProperty]
    private RechnungsKandidatViewModel? selectedKandidat;

    [ObservableProperty]
    private ObservableCollection<ZahlungsZuordnungViewModel> zugeordneteRechnungen = [];

    [ObservableProperty]
    private ZahlungsZuordnungViewModel? selectedZuordnung;

    [ObservableProperty]
    private ObservableCollection<string> validationErrors = [];

    [ObservableProperty]
    private bool validierungsSichtbar;

    [ObservableProperty]
    private string? errorMessage;

    [ObservableProperty]
    private string? userMessage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool alsKlaerfallSpeichern;

    [ObservableProperty]
    private bool korrekturmodus;

    [ObservableProperty]
    private string korrekturZahlungIdText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<Konto> konten = [];

    [ObservableProperty]
    private Konto? selectedKonto;

    [ObservableProperty]
    private ObservableCollection<Zahlungsart> erlaubteZahlungsarten = [];

    public PaymentCaptureViewModel(
        IRechnungService rechnungService,
        IKontoService kontoService,
        Action<bool>? closeAction = null)
    {
        _rechnungService = rechnungService;
        _kontoService = kontoService;
        _closeAction = closeAction;

        ZugeordneteRechnungen.CollectionChanged += (_, e) =>
        {
            if (e.OldItems is not null)
            {
                foreach (ZahlungsZuordnungViewModel item in e.OldItems)
                {
                    item.PropertyChanged -= OnZuordnungChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (ZahlungsZuordnungViewModel item in e.NewItems)
                {
                    item.PropertyChanged += OnZuordnungChanged;
                }
            }

            UpdateSummariesAndValidation();
            RemoveZuordnungCommand.NotifyCanExecuteChanged();
            SaveCommand.NotifyCanExecuteChanged();
        };

        InitializeAsync().FireAndForget();
    }

    private async Task InitializeAsync()
    {
        await LoadKontenAsync();
        await LoadCandidatesAsync();
    }

    private async Task LoadKontenAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Konto> konten = await _kontoService.GetAllActiveAsync(ct);
        Konten = new ObservableCollection<Konto>(konten);
        Konto? standard = await _kontoService.GetDefaultAsync(ct);
        SelectedKonto = standard
                        ?? Konten.FirstOrDefault(k => k.IstStandardFuerEingang)
                        ?? Konten.FirstOrDefault();
        UpdateSummariesAndValidation();
    }

    [RelayCommand(CanExecute = nameof(CanSearchCandidates))]
    private async Task SearchCandidatesAsync(CancellationToken ct = default)
    {
        if (IsBusy)
        {
            return;
        }

        if (_allRechnungen.Count == 0)
        {
            await LoadCandidatesAsync(ct);
            return;
        }

        RefreshCandidates();
    }

    private void RefreshCandidates()
    {
        HashSet<Guid> previousSelected = new HashSet<Guid>(
            KandidatRechnungen.Where(x => x.IsSelected).Select(x => x.Rechnung.Id)
                .Concat(ZugeordneteRechnungen.Select(x => x.RechnungId))
                .Concat(_selectionOrder.Keys));

        List<RechnungsKandidatViewModel> mapped = _allRechnungen
            .Where(IsPaymentCandidate)
            .Select(r => new RechnungsKandidatViewModel(r, CalculateScore(r)))
            .Where(x => x.MatchScore > 0)
            .OrderByDescending(x => x.MatchScore)
            .ThenBy(x => x.Rechnung.Faelligkeitsdatum ?? x.Rechnung.Datum)
            .ToList();

        Guid? selectedInvoiceId = SelectedKandidat?.Rechnung.Id;
        KandidatRechnungen = new ObservableCollection<RechnungsKandidatViewModel>(mapped);

        _suppressCandidateSelectionSync = true;
        foreach (RechnungsKandidatViewModel item in KandidatRechnungen)
        {
            item.PropertyChanged += OnKandidatChanged;
            item.IsSelected = previousSelected.Contains(item.Rechnung.Id);
            if (item.IsSelected && !_selectionOrder.ContainsKey(item.Rechnung.Id))
            {
                _selectionOrder[item.Rechnung.Id] = ++_selectionSequence;
            }
        }

        _suppressCandidateSelectionSync = false;

        UpdateSummariesAndValidation();
        SelectedKandidat = selectedInvoiceId.HasValue
            ? KandidatRechnungen.FirstOrDefault(x => x.Rechnung.Id == selectedInvoiceId.Value)
            : KandidatRechnungen.FirstOrDefault();

        AddZuordnungCommand.NotifyCanExecuteChanged();
        ApplyRestbetragCommand.NotifyCanExecuteChanged();
        AutoVerteilenCommand.NotifyCanExecuteChanged();
    }

    private void OnKandidatChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RechnungsKandidatViewModel.IsSelected) || _suppressCandidateSelectionSync)
        {
            return;
        }

        if (sender is RechnungsKandidatViewModel candidate)
        {
            if (candidate.IsSelected)
            {
                if (!_selectionOrder.ContainsKey(candidate.Rechnung.Id))
                {
                    _selectionOrder[candidate.Rechnung.Id] = ++_selectionSequence;
                }
            }
            else
            {
                _selectionOrder.Remove(candidate.Rechnung.Id);
            }
        }

        RebuildZuordnungenFromSelection();
    }

    private void RebuildZuordnungenFromSelection()
    {
        List<Rechnung> selected = KandidatRechnungen
            .Where(x => x.IsSelected)
            .Select(x => x.Rechnung)
            .OrderBy(x => _selectionOrder.TryGetValue(x.Id, out long seq) ? seq : long.MaxValue)
            .ThenBy(x => x.Datum)
            .ToList();

        _suppressCandidateSelectionSync = true;
        try
        {
            ZugeordneteRechnungen.Clear();
            Money rest = Zahlungsbetrag;
            foreach (Rechnung rechnung in selected)
            {
                if (rest.Cents <= 0)
                {
                    break;
                }

                long benoetigt = rechnung.OffenerBetrag.Cents;
                long verwendet = Math.Min(rest.Cents, benoetigt);
                Money betrag = new Money(verwendet);
                if (betrag.Cents <= 0)
                {
                    continue;
                }

                ZugeordneteRechnungen.Add(new ZahlungsZuordnungViewModel
                {
                    RechnungId = rechnung.Id,
                    Rechnungsnummer = rechnung.Rechnungsnummer,
                    Kundenname = rechnung.Kundenname,
                    OffenerBetrag = rechnung.OffenerBetrag,
                    Betrag = betrag
                });

                rest -= betrag;
            }

            UserMessage = rest.Cents > 0 && selected.Count > 0
                ? AppText.Format("Zahlung_Info_RestNichtVollstaendig", rest)
                : null;
        }
        finally
        {
            _suppressCandidateSelectionSync = false;
        }

        UpdateSummariesAndValidation();
    }

    private bool CanSearchCandidates() => !IsBusy;

    [RelayCommand]
    private void SuchfilterZuruecksetzen()
    {
        RechnungsnummerSuchtext = string.Empty;
        KundenSuchtext = string.Empty;
        ReferenzSuchtext = string.Empty;
        NurExakteRechnungsnummer = false;
        NurExaktenBetrag = false;
        NachDatumEinschraenken = false;
        DatumToleranzTage = 14;
        SearchCandidatesAsync().FireAndForget();
    }

    [RelayCommand(CanExecute = nameof(CanAddZuordnung))]
    private void AddZuordnung()
    {
        if (SelectedKandidat is null)
        {
            return;
        }

        if (ZugeordneteRechnungen.Any(x => x.RechnungId == SelectedKandidat.Rechnung.Id))
        {
            return;
        }

        Money rest = Restbetrag;
        Money offen = SelectedKandidat.Rechnung.OffenerBetrag;
        long zuweisung = Math.Min(rest.Cents, offen.Cents);
        Money betrag = new Money(Math.Max(0, zuweisung));

        if (betrag.IsZero)
        {
            return;
        }

        ZugeordneteRechnungen.Add(new ZahlungsZuordnungViewModel
        {
            RechnungId = SelectedKandidat.Rechnung.Id,
            Rechnungsnummer = SelectedKandidat.Rechnung.Rechnungsnummer,
            Kundenname = SelectedKandidat.Rechnung.Kundenname,
            OffenerBetrag = offen,
            Betrag = betrag
        });
    }

    private bool CanAddZuordnung()
        => !IsBusy && SelectedKandidat is not null && !Restbetrag.IsNegative && Restbetrag.Cents > 0;

    [RelayCommand(CanExecute = nameof(CanRemoveZuordnung))]
    private void RemoveZuordnung()
    {
        if (SelectedZuordnung is null)
        {
            return;
        }

        ZugeordneteRechnungen.Remove(SelectedZuordnung);
        SelectedZuordnung = null;
    }

    private bool CanRemoveZuordnung() => !IsBusy && SelectedZuordnung is not null;

    [RelayCommand(CanExecute = nameof(CanApplyRestbetrag))]
    private void ApplyRestbetrag()
    {
        if (SelectedKandidat is null)
        {
            return;
        }

        ZahlungsZuordnungViewModel? existing = ZugeordneteRechnungen
            .FirstOrDefault(x => x.RechnungId == SelectedKandidat.Rechnung.Id);

        if (existing is null)
        {
            AddZuordnung();
            return;
        }

        Money restbetrag = Restbetrag;
        if (restbetrag.Cents <= 0)
        {
            return;
        }

        Money freieKapazitaet = existing.OffenerBetrag - existing.Betrag;
        long zusatz = Math.Min(restbetrag.Cents, freieKapazitaet.Cents);
        Money neu = new Money(Math.Max(0, zusatz));
        if (neu.Cents <= 0)
        {
            return;
        }

        existing.Betrag += neu;
    }

    private bool CanApplyRestbetrag()
        => !IsBusy && SelectedKandidat is not null && Restbetrag.Cents > 0;

    [RelayCommand(CanExecute = nameof(CanAutoVerteilen))]
    private async Task AutoVerteilen(CancellationToken ct = default)
    {
        if (KandidatRechnungen.Count == 0 || Zahlungsbetrag.Cents <= 0)
        {
            return;
        }

        ZugeordneteRechnungen.Clear();
        Money rest = Zahlungsbetrag;
        List<Rechnung> kandidaten = KandidatRechnungen
            .Select(x => x.Rechnung)
            .Where(IsPaymentCandidate)
            .OrderBy(x => x.Faelligkeitsdatum ?? x.Datum)
            .ThenBy(x => x.Datum)
            .ToList();

        foreach (Rechnung rechnung in kandidaten)
        {
            if (rest.Cents <= 0)
            {
                break;
            }

            long benoetigt = rechnung.OffenerBetrag.Cents;
            long verwendet = Math.Min(rest.Cents, benoetigt);
            Money betrag = new Money(verwendet);

            if (betrag.Cents <= 0)
            {
                continue;
            }

            ZugeordneteRechnungen.Add(new ZahlungsZuordnungViewModel
            {
                RechnungId = rechnung.Id,
                Rechnungsnummer = rechnung.Rechnungsnummer,
                Kundenname = rechnung.Kundenname,
                OffenerBetrag = rechnung.OffenerBetrag,
                Betrag = betrag
            });

            rest -= betrag;
        }

        if (rest.Cents > 0 && ZugeordneteRechnungen.Count > 0)
        {
            await FuegeRestAufOffeneMahngebuehrenAsync(rest, ct);
        }

        rest = Zahlungsbetrag - ZugeordnetGesamt;
        UserMessage = rest.Cents > 0
            ? AppText.Format("Zahlung_Info_AutoVerteiltRest", rest)
            : null;
    }

    private async Task FuegeRestAufOffeneMahngebuehrenAsync(Money rest, CancellationToken ct = default)
    {
        List<Guid> belegteRechnungen = ZugeordneteRechnungen
            .Where(x => !x.MahnungId.HasValue)
            .Select(x => x.RechnungId)
            .Distinct()
            .ToList();

        if (belegteRechnungen.Count == 0 || rest.Cents <= 0)
        {
            return;
        }

        var offeneNeben = new List<(Guid RechnungId, OffeneMahnforderungInfo Info, string Rechnungsnummer)>();
        foreach (Guid rechnungId in belegteRechnungen)
        {
            IReadOnlyList<OffeneMahnforderungInfo> infos = await _rechnungService.GetOffeneMahnforderungenAsync(rechnungId, ct);
            if (infos.Count == 0)
            {
                continue;
            }

            Rechnung? rechnung = await _rechnungService.GetByIdAsync(rechnungId, ct);
            string rechnungsnummer = rechnung?.Rechnungsnummer ?? string.Empty;
            foreach (OffeneMahnforderungInfo info in infos)
            {
                offeneNeben.Add((rechnungId, info, rechnungsnummer));
            }
        }

        if (offeneNeben.Count == 0)
        {
            return;
        }

        long restCents = rest.Cents;
        foreach ((Guid rechnungId, OffeneMahnforderungInfo info, string rechnungsnummer) in offeneNeben)
        {
            if (restCents <= 0)
            {
                break;
            }

            long verwendet = Math.Min(info.Offen.Cents, restCents);
            if (verwendet <= 0)
            {
                continue;
            }

            ZugeordneteRechnungen.Add(new ZahlungsZuordnungViewModel
            {
                RechnungId = rechnungId,
                MahnungId = info.MahnungId,
                MahnPostenArt = info.Art,
                Rechnungsnummer = rechnungsnummer,
                Kundenname = NebenforderungLabel(info.Art, info.Stufe),
                OffenerBetrag = info.Offen,
                Betrag = new Money(verwendet)
            });

            restCents -= verwendet;
        }
    }

    private static string NebenforderungLabel(MahnNebenforderungArt art, Mahnstufe stufe)
        => MahnstufenNamen.PostenLabel(art, stufe);

    private bool CanAutoVerteilen() => !IsBusy && Zahlungsbetrag.Cents > 0 && KandidatRechnungen.Count > 0;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken ct = default)
    {
        if (!await _saveGate.WaitAsync(0, ct))
        {
            return;
        }

        ValidierungsSichtbar = true;
        UpdateSummariesAndValidation();
        if (ValidationErrors.Count > 0)
        {
            _saveGate.Release();
            return;
        }

        if (!IsSaveEnabled)
        {
            _saveGate.Release();
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            Dictionary<Guid, Money> remainingOpen = new Dictionary<Guid, Money>();
            List<ZahlungsZuordnungsAnfrage> zuordnungen = new List<ZahlungsZuordnungsAnfrage>();
            foreach (ZahlungsZuordnungViewModel zuordnung in ZugeordneteRechnungen)
            {
                if (zuordnung.MahnungId.HasValue)
                {
                    long verwendet = Math.Min(zuordnung.Betrag.Cents, zuordnung.OffenerBetrag.Cents);
                    Money betrag = new Money(verwendet);
                    if (betrag.Cents <= 0)
                    {
                        continue;
                    }

                    zuordnungen.Add(new ZahlungsZuordnungsAnfrage
                    {
                        RechnungId = zuordnung.RechnungId,
                        MahnungId = zuordnung.MahnungId,
                        MahnPostenArt = zuordnung.MahnPostenArt ?? default,
                        Betrag = betrag
                    });
                    continue;
                }

                if (!remainingOpen.TryGetValue(zuordnung.RechnungId, out Money open))
                {
                    Rechnung? rechnung = await _rechnungService.GetByIdAsync(zuordnung.RechnungId, ct);
                    if (rechnung is null)
                    {
                        throw new InvalidOperationException(AppText.Format("Zahlung_Error_ZugeordneteRechnungNichtGefunden", zuordnung.Rechnungsnummer));
                    }

                    open = rechnung.OffenerBetrag;
                    remainingOpen[zuordnung.RechnungId] = open;
                }

                if (open.Cents <= 0)
                {
                    continue;
                }

                long verwenden = Math.Min(zuordnung.Betrag.Cents, open.Cents);
                Money verwendenBetrag = new Money(verwenden);
                if (verwendenBetrag.Cents <= 0)
                {
                    continue;
                }

                zuordnungen.Add(new ZahlungsZuordnungsAnfrage
                {
                    RechnungId = zuordnung.RechnungId,
                    MahnungId = null,
                    Betrag = verwendenBetrag
                });
            }

            if (zuordnungen.Count == 0)
            {
                throw new InvalidOperationException(AppText.Get("Zahlung_Error_KeineGueltigenZuordnungen"));
            }

            ZahlungVerteilenRequest request = new ZahlungVerteilenRequest
            {
                KontoId = SelectedKonto?.Id,
                Betrag = Zahlungsbetrag,
                Datum = Zahlungsdatum,
                Zahlungsart = Zahlungsart,
                Absender = Absender,
                Referenz = Referenz,
                Notiz = HasKlaerfall
                    ? (string.IsNullOrWhiteSpace(Notiz)
                        ? $"Klärfall: Restbetrag {Restbetrag}"
                        : $"{Notiz}\nKlärfall: Restbetrag {Restbetrag}")
                    : Notiz,
                Gebuehren = Gebuehren,
                Zuordnungen = zuordnungen
            };

            if (Korrekturmodus)
            {
                if (!Guid.TryParse(KorrekturZahlungIdText, out Guid zahlungId))
                {
                    throw new InvalidOperationException(AppText.Get("Zahlung_Error_KorrekturIdNoetig"));
                }

                await _rechnungService.ZahlungKorrigierenAsync(new ZahlungKorrekturRequest
                {
                    ZahlungId = zahlungId,
                    Grund = "Manuelle Korrektur",
                    NeueZahlung = request
                }, ct);
            }
            else
            {
                await _rechnungService.CreatePaymentWithAssignmentsAsync(request, ct);
            }

            if (_closeAction is null)
            {
                await ResetFormAfterSaveAsync(ct);
            }

            _closeAction?.Invoke(true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await LoadCandidatesAsync(ct);
        }
        finally
        {
            IsBusy = false;
            _saveGate.Release();
        }
    }

    private async Task ResetFormAfterSaveAsync(CancellationToken ct)
    {
        Zahlungsbetrag = new Money(0);
        Zahlungsdatum = DateOnly.FromDateTime(DateTime.Today);
        Zahlungsart = default;

        RechnungsnummerSuchtext = string.Empty;
        KundenSuchtext = string.Empty;
        ReferenzSuchtext = string.Empty;
        NurExakteRechnungsnummer = false;
        NurExaktenBetrag = false;
        NachDatumEinschraenken = false;
        DatumToleranzTage = 14;
        Referenz = null;
        Notiz = null;
        Absender = null;
        Gebuehren = null;
        AlsKlaerfallSpeichern = false;
        Korrekturmodus = false;
        KorrekturZahlungIdText = string.Empty;
        ZugeordneteRechnungen.Clear();
        SelectedZuordnung = null;
        SelectedKandidat = null;
        _allRechnungen.Clear();
        await LoadCandidatesAsync(ct);
    }

    private bool CanSave() => IsSaveEnabled;

    [RelayCommand]
    private void Cancel() => _closeAction?.Invoke(false);

    private async Task LoadCandidatesAsync(CancellationToken ct = default)
    {
        await _loadGate.WaitAsync(ct);
        try
        {
            IsBusy = true;
            ErrorMessage = null;

            IReadOnlyList<Rechnung> raw = await _rechnungService.GetPassendeRechnungenAsync(
                Zahlungsbetrag.ToDecimal(),
                Zahlungsdatum,
                RechnungsnummerSuchtext,
                ReferenzSuchtext,
                ct);

            _allRechnungen = raw.ToList();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
            _loadGate.Release();
        }

        RefreshCandidates();
    }

    private bool IsPaymentCandidate(Rechnung rechnung)
    {
        return rechnung.OffenerBetrag.Cents > 0;
    }

    private int CalculateScore(Rechnung rechnung)
    {
        int score = 1;

        if (!string.IsNullOrWhiteSpace(RechnungsnummerSuchtext))
        {
            string suche = RechnungsnummerSuchtext.Trim();
            if (string.Equals(rechnung.Rechnungsnummer, suche, StringComparison.OrdinalIgnoreCase))
            {
                score += 1000;
            }
            else if (NurExakteRechnungsnummer)
            {
                return 0;
            }
            else if (rechnung.Rechnungsnummer?.Contains(suche, StringComparison.OrdinalIgnoreCase) == true)
            {
                score += 400;
            }
            else
            {
                return 0;
            }
        }

        if (Zahlungsbetrag.Cents > 0)
        {
            if (rechnung.OffenerBetrag.Cents == Zahlungsbetrag.Cents)
            {
                score += 350;
            }
            else if (NurExaktenBetrag)
            {
                return 0;
            }
            else
            {
                long diff = Math.Abs(rechnung.OffenerBetrag.Cents - Zahlungsbetrag.Cents);
                if (diff <= 100)
                {
                    score += 180;
                }
                else if (diff <= 1000)
                {
                    score += 80;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(KundenSuchtext))
        {
            if (rechnung.Kundenname?.Contains(KundenSuchtext.Trim(), StringComparison.OrdinalIgnoreCase) == true)
            {
                score += 120;
            }
            else
            {
                return 0;
            }
        }

        if (!string.IsNullOrWhiteSpace(ReferenzSuchtext))
        {
            string r = ReferenzSuchtext.Trim();
            if (rechnung.Referenz?.Contains(r, StringComparison.OrdinalIgnoreCase) == true
                || rechnung.Rechnungsnummer?.Contains(r, StringComparison.OrdinalIgnoreCase) == true
                || rechnung.Kundenname?.Contains(r, StringComparison.OrdinalIgnoreCase) == true)
            {
                score += 90;
            }
            else
            {
                return 0;
            }
        }

        DateOnly refDate = Zahlungsdatum == default ? DateOnly.FromDateTime(DateTime.Today) : Zahlungsdatum;
        DateOnly rechnungsdatum = rechnung.Faelligkeitsdatum ?? rechnung.Datum;
        int diffDays = Math.Abs(refDate.DayNumber - rechnungsdatum.DayNumber);

        if (NachDatumEinschraenken && diffDays > DatumToleranzTage)
        {
            return 0;
        }

        if (diffDays <= 3)
        {
            score += 60;
        }
        else if (diffDays <= 14)
        {
            score += 30;
        }

        return score;
    }

    private void OnZuordnungChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ZahlungsZuordnungViewModel.Betrag))
        {
            return;
        }

        UpdateSummariesAndValidation();
    }

    partial void OnZahlungsbetragChanged(Money value)
    {
        RebuildZuordnungenFromSelection();
        SearchCandidatesAsync().FireAndForget();
    }

    partial void OnZahlungsdatumChanged(DateOnly value)
    {
        SearchCandidatesAsync().FireAndForget();
    }

    partial void OnZahlungsartChanged(Zahlungsart value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnRechnungsnummerSuchtextChanged(string value)
        => SearchCandidatesAsync().FireAndForget();
    partial void OnKundenSuchtextChanged(string value)
        => SearchCandidatesAsync().FireAndForget();
    partial void OnReferenzSuchtextChanged(string value)
        => SearchCandidatesAsync().FireAndForget();
    partial void OnNurExakteRechnungsnummerChanged(bool value)
        => SearchCandidatesAsync().FireAndForget();
    partial void OnNurExaktenBetragChanged(bool value)
        => SearchCandidatesAsync().FireAndForget();
    partial void OnNachDatumEinschraenkenChanged(bool value)
        => SearchCandidatesAsync().FireAndForget();

    partial void OnDatumToleranzTageChanged(int value)
    {
        if (value < 0)
        {
            DatumToleranzTage = 0;
            return;
        }

        if (value > 365)
        {
            DatumToleranzTage = 365;
            return;
        }

        SearchCandidatesAsync().FireAndForget();
    }

    partial void OnReferenzChanged(string? value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnAbsenderChanged(string? value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnSelectedKandidatChanged(RechnungsKandidatViewModel? value)
    {
        AddZuordnungCommand.NotifyCanExecuteChanged();
        ApplyRestbetragCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedZuordnungChanged(ZahlungsZuordnungViewModel? value)
    {
        RemoveZuordnungCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsBusyChanged(bool value)
    {
        SearchCandidatesCommand.NotifyCanExecuteChanged();
        AddZuordnungCommand.NotifyCanExecuteChanged();
        RemoveZuordnungCommand.NotifyCanExecuteChanged();
        ApplyRestbetragCommand.NotifyCanExecuteChanged();
        AutoVerteilenCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnAlsKlaerfallSpeichernChanged(bool value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnKorrekturmodusChanged(bool value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnKorrekturZahlungIdTextChanged(string value)
    {
        UpdateSummariesAndValidation();
    }

    partial void OnSelectedKontoChanged(Konto? value)
    {
        if (value is null)
        {
            ErlaubteZahlungsarten = [];
            UpdateSummariesAndValidation();
            return;
        }

        value.EnsureErlaubteZahlungsarten();
        List<Zahlungsart> erlaubt = value.ErlaubteZahlungsarten.OrderBy(x => x).ToList();
        ErlaubteZahlungsarten = new ObservableCollection<Zahlungsart>(erlaubt);

        if (!ErlaubteZahlungsarten.Contains(Zahlungsart))
        {
            Zahlungsart = ErlaubteZahlungsarten.FirstOrDefault();
        }

        UpdateSummariesAndValidation();
    }

    public Money ZugeordnetGesamt
    {
        get
        {
            Money sum = new Money(0);
            foreach (ZahlungsZuordnungViewModel item in ZugeordneteRechnungen)
            {
                sum += item.Betrag;
            }

            return sum;
        }
    }

    public Money Restbetrag => Zahlungsbetrag - ZugeordnetGesamt;
    public Money OffenNachZahlung
    {
        get
        {
            Money offenGesamt = new Money(0);
            foreach (ZahlungsZuordnungViewModel item in ZugeordneteRechnungen)
            {
                offenGesamt += item.OffenerBetrag;
            }

            Money nachher = offenGesamt - ZugeordnetGesamt;
            return nachher.IsNegative ? new Money(0) : nachher;
        }
    }

    public bool ShowValidationErrors => ValidierungsSichtbar && ValidationErrors.Count > 0;
    public bool IsSaveEnabled
    {
        get
        {
            return !IsBusy
                   && !ZugeordnetGesamt.IsZero
                   && !Restbetrag.IsNegative
                   && SelectedKonto is not null;
        }
    }

    private void UpdateSummariesAndValidation()
    {
        ValidationErrors.Clear();

        if (Zahlungsbetrag.Cents <= 0)
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Error_BetragPositiv"));
        }
        if (string.IsNullOrWhiteSpace(Absender))
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_AbsenderPflicht"));
        }

        if (SelectedKonto is null)
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_ZielkontoPflicht"));
        }
        else
        {
            SelectedKonto.EnsureErlaubteZahlungsarten();
            if (!SelectedKonto.ErlaubteZahlungsarten.Contains(Zahlungsart))
            {
                ValidationErrors.Add(AppText.Format("Zahlung_Validation_ZahlungsartNichtErlaubt", Zahlungsart));
            }
        }

        foreach (ZahlungsZuordnungViewModel z in ZugeordneteRechnungen)
        {
            if (z.Betrag.Cents <= 0)
            {
                ValidationErrors.Add(AppText.Format("Zahlung_Validation_ZuordnungBetragPositiv", z.Rechnungsnummer));
            }

            if (z.Betrag.Cents > z.OffenerBetrag.Cents)
            {
                ValidationErrors.Add(AppText.Format("Zahlung_Validation_ZuordnungUebersteigt", z.Rechnungsnummer));
            }
        }

        if (ZugeordnetGesamt.Cents > Zahlungsbetrag.Cents)
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_SummeUeberschreitet"));
        }

        if (ZugeordnetGesamt.IsZero)
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_MindEineRechnung"));
        }

        if (HasKlaerfall && !AlsKlaerfallSpeichern)
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_KlaerfallRest"));
        }

        if (Korrekturmodus && !Guid.TryParse(KorrekturZahlungIdText, out _))
        {
            ValidationErrors.Add(AppText.Get("Zahlung_Validation_KorrekturId"));
        }

        OnPropertyChanged(nameof(ZugeordnetGesamt));
        OnPropertyChanged(nameof(Restbetrag));
        OnPropertyChanged(nameof(OffenNachZahlung));
        OnPropertyChanged(nameof(HasKlaerfall));
        OnPropertyChanged(nameof(ShowKlaerfallUi));
        OnPropertyChanged(nameof(IsSaveEnabled));
        OnPropertyChanged(nameof(ValidationErrors));
        OnPropertyChanged(nameof(ShowValidationErrors));
        SaveCommand.NotifyCanExecuteChanged();
    }
}
