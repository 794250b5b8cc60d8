/*
 * Drives the editor for creating or editing one invoice (Rechnung). The constructor builds a
 * working copy in EntwurfRechnung, wires change events, and starts two background loads: one reads
 * the discount limit and tax mode from the own business data, the other reads the customer and
 * article lookup lists. Edits to positions flow from PositionenEdit back into
 * EntwurfRechnung.Positionen and re-raise the totals and required-field hints. Choosing a customer
 * copies name, tax id, contact and addresses into the invoice. Commands enable themselves from
 * IsEditableEntwurf, IsBusy and the required inputs, so RefreshCommandStates has to run whenever
 * one of those changes. Saving goes through SaveInternalAsync, which validates, freezes the tax
 * snapshot, sets the status, hands the invoice to the service and then calls the close callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.ViewModels.Editoren;

public partial class RechnungCreateViewModel : ViewModelBase
{
    private readonly IRechnungService _rechnungService;
    private readonly IRechnungValidator _validator;
    private readonly IKundenService _kundenService;
    private readonly IArtikelService _artikelService;
    private readonly EigeneDatenStorageService _eigeneDatenStorageService;
    /// <summary>
    /// May be null; IstFreiModus is then false, so the editor shows master-data customer and
    /// article selection.
    /// </summary>
    private readonly IAppFeatureStateService? _features;
    /// <summary>
    /// Receives true and the saved invoice after a successful save, or false and null on Abbrechen.
    /// </summary>
    private readonly Action<bool, Rechnung?>? _closeAction;

    /// <summary>
    /// Working copy bound by the view; every edit lands here, and this object is what
    /// SaveInternalAsync passes to the service.
    /// </summary>
    [ObservableProperty] private Rechnung entwurfRechnung;
    [ObservableProperty] private Position? selectedPosition;
    [ObservableProperty] private ObservableCollection<Kunde> kunden = new();
    [ObservableProperty] private string kundenSuchtext = string.Empty;
    [ObservableProperty] private Kunde? selectedKunde;
    [ObservableProperty] private ObservableCollection<Artikel> artikel = new();
    [ObservableProperty] private string artikelSuchtext = string.Empty;
    [ObservableProperty] private Artikel? selectedArtikel;
    /// <summary>
    /// Collection bound by the position grid; SyncPositionenToRechnung copies it into
    /// EntwurfRechnung.Positionen so the invoice totals see the same items.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Position> positionenEdit = new();
    /// <summary>
    /// Non-null only while an inline quick-create dialog is open; the close callbacks in KundeNeu
    /// and ArtikelNeu set it back to null.
    /// </summary>
    [ObservableProperty] private KundeEditViewModel? kundeQuickCreateViewModel;
    [ObservableProperty] private ArtikelEditViewModel? artikelQuickCreateViewModel;
    [ObservableProperty] private ObservableCollection<string> validationErrors = new();
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private string? successMessage;
    [ObservableProperty] private string? artikelHinweis;

    public IReadOnlyList<string> EinheitenVorschlaege { get; } =
    [
        "Stk.",
        "Std.",
        "lfd. m",
        "m",
        "m²",
        "m³",
        "kg",
        "g",
        "l",
        "Pauschal",
        "Tag",
        "Monat",
        "Set",
        "Paar"
    ];

    /// <summary>
    /// Tax categories offered per position; in Kleinunternehmer mode PositionHinzufuegen and
    /// ApplySteuerSnapshotAndPositionRulesAsync override the choice with Steuerfrei.
    /// </summary>
    public IReadOnlyList<SteuerKategorie> SteuerSaetze { get; } = new[]
    {
        SteuerKategorie.Steuerfrei,
        SteuerKategorie.Ermaessigt7,
        SteuerKategorie.Regulaer19
    };

    /// <summary>
    /// Unfiltered lookup results; the bound Kunden and Artikel collections are filtered views
    /// rebuilt from these by ApplyKundenFilter and ApplyArtikelFilter.
    /// </summary>
    private List<Kunde> _allKunden = new();
    private List<Artikel> _allArtikel = new();
    /// <summary>
    /// Serializes LoadLookupsAsync, which runs from the constructor and again from each
    /// quick-create close callback, so two loads never interleave their list swaps.
    /// </summary>
    private readonly SemaphoreSlim _lookupLoadGate = new(1, 1);
    /// <summary>
    /// Allows one SaveInternalAsync at a time; it is taken with a zero timeout, so a second save
    /// attempt returns at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// 10 percent is the limit until InitializeSteuerModusAsync has loaded the own data, and also
    /// when that load returns null or throws.
    /// </summary>
    private decimal _maxRabattProzent = 10m;
    /// <summary>
    /// The address object that currently carries OnAdressePropertyChanged, kept so the handler can
    /// be detached once the invoice gets a different address object.
    /// </summary>
    private Adresse? _subscribedAdresse;
    /// <summary>
    /// True only while LoadLookupsAsync restores the stored customer. OnSelectedKundeChanged and
    /// UebernehmeKundeInBelegAsync then leave the invoice's customer data untouched.
    /// </summary>
    private bool _suppressKundeSelectionSnapshot;

    /// <summary>
    /// Fixed in the constructor: true exactly when no invoice was passed in.
    /// </summary>
    public bool IsNew { get; }

    /// <summary>
    /// With no feature service the comparison is null == Frei, which gives false, so the editor
    /// runs in master-data mode.
    /// </summary>
    public bool IstFreiModus
        => _features?.Edition == AppEdition.Frei;

    /// <summary>
    /// A new invoice is editable whatever its status; an existing one only while it is still
    /// Entwurf.
    /// </summary>
    public bool IsEditableEntwurf => IsNew || EntwurfRechnung.Status == RechnungsStatus.Entwurf;
    /// <summary>
    /// Free mode only checks that a customer name has been typed; master-data mode needs a selected
    /// customer object.
    /// </summary>
    public bool IsKundeMissing => IstFreiModus
        ? string.IsNullOrWhiteSpace(EntwurfRechnung.Kundenname)
        : SelectedKunde is null;
    /// <summary>
    /// Example: SofortOhneAbzug false with Zahlungsziel null, 0 or -3 is invalid, while 14 is
    /// valid; once SofortOhneAbzug is true the value is never checked.
    /// </summary>
    public bool IsZahlungszielInvalid => !EntwurfRechnung.SofortOhneAbzug && (!EntwurfRechnung.Zahlungsziel.HasValue || EntwurfRechnung.Zahlungsziel.Value <= 0);
    public bool IsAdresseUnvollstaendig => EntwurfRechnung.Rechnungsadresse == null || !EntwurfRechnung.Rechnungsadresse.IsComplete;
    public bool HatKeinePosition => PositionenEdit.Count == 0;

    public bool IsKleinunternehmerModus => EntwurfRechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer;
    public string SteuerModusText => IsKleinunternehmerModus
        ? AppText.Get("Rechnung_Steuermodus_Kleinunternehmer")
        : AppText.Get("Rechnung_Steuermodus_Regelbesteuerung");

    /// <summary>
    /// Any status other than Entwurf counts as final, including Storniert.
    /// </summary>
    public bool IsFinal => EntwurfRechnung.Status != RechnungsStatus.Entwurf;
    /// <summary>
    /// Every status other than Storniert and Entwurf, for example Offen or Bezahlt, shows FINAL.
    /// </summary>
    public string StatusBadgeText => EntwurfRechnung.Status switch
    {
        RechnungsStatus.Storniert => "STORNIERT",
        RechnungsStatus.Entwurf => "ENTWURF",
        _ => "FINAL"
    };

    /// <summary>
    /// These flags only mirror IstFreiModus: free mode types the customer inline and hides the
    /// master-data customer and article pickers.
    /// </summary>
    public bool ZeigtStammdatenKunde => !IstFreiModus;
    public bool ZeigtInlineKunde => IstFreiModus;
    public bool ZeigtStammdatenArtikel => !IstFreiModus;

    /// <summary>
    /// Obergrenze für den Positionsrabatt in Prozent — wird beim Öffnen des
    /// Editors aus den eigenen Daten geladen.
    /// </summary>
    public decimal MaxRabattProzent
    {
        get => _maxRabattProzent;
        // Raises the change notification only when the value actually differs, so reloading the
        // same limit does not refresh bindings.
        private set
        {
            if (_maxRabattProzent == value)
            {
                return;
            }

            _maxRabattProzent = value;
            OnPropertyChanged(nameof(MaxRabattProzent));
        }
    }

    /// <summary>
    /// These combine the mode flag with IsKundeMissing, so exactly one of the two hints can be
    /// visible at a time.
    /// </summary>
    public bool ZeigeKundePflichtStamm => ZeigtStammdatenKunde && IsKundeMissing;
    public bool ZeigeKundePflichtInline => ZeigtInlineKunde && IsKundeMissing;

    /// <summary>
    /// Totals come from the invoice model itself; bindings only re-read them because
    /// NotifyTotalsChanged raises these names.
    /// </summary>
    public Money NettoGesamt => EntwurfRechnung.Netto;
    public Money SteuerGesamt => EntwurfRechnung.Steuer;
    public Money BruttoGesamt => EntwurfRechnung.Brutto;
    /// <summary>
    /// Per-rate tax amounts are summed over PositionenEdit rather than taken from the invoice.
    /// </summary>
    public Money Steuer0 => SumSteuerBySteuersatz(SteuerKategorie.Steuerfrei);
    public Money Steuer7 => SumSteuerBySteuersatz(SteuerKategorie.Ermaessigt7);
    public Money Steuer19 => SumSteuerBySteuersatz(SteuerKategorie.Regulaer19);

    public RechnungCreateViewModel(
        IRechnungService rechnungService,
        IRechnungValidator validator,
        IKundenService kundenService,
        IArtikelService artikelService,
        EigeneDatenStorageService eigeneDatenStorageService,
        Rechnung? rechnung = null,
        Action<bool, Rechnung?>? closeAction = null,
        IAppFeatureStateService? features = null)
    {
        _rechnungService = rechnungService;
        _validator = validator;
        _kundenService = kundenService;
        _artikelService = artikelService;
        _eigeneDatenStorageService = eigeneDatenStorageService;
        _features = features;
        _closeAction = closeAction;

        // Editing an existing invoice works on a separate Rechnung object, so field changes are
        // not made on the caller's instance.
        if (rechnung != null)
        {
            // Top-level values are copied into a fresh Rechnung. Kunde is left null and is
            // resolved again later through KundeId. Positionen becomes a new collection built from
            // the same Position objects, RowVersion gets its own array, and Bankverbindung is
            // rebuilt field by field.
            EntwurfRechnung = new Rechnung
            {
                Id = rechnung.Id,
                Rechnungsnummer = rechnung.Rechnungsnummer,
                LfdNummer = rechnung.LfdNummer,
                Datum = rechnung.Datum,
                Faelligkeitsdatum = rechnung.Faelligkeitsdatum,
                Zahlungsziel = rechnung.Zahlungsziel,
                SofortOhneAbzug = rechnung.SofortOhneAbzug,
                KundeId = rechnung.KundeId,
                Kunde = null,
                Kundenname = rechnung.Kundenname,
                Rechnungsadresse = rechnung.Rechnungsadresse,
                Lieferadresse = rechnung.Lieferadresse,
                Positionen = new(rechnung.Positionen),
                RabattGesamt = rechnung.RabattGesamt,
                Status = rechnung.Status,
                RowVersion = rechnung.RowVersion == null ? null : (byte[])rechnung.RowVersion.Clone(),
                CreatedAt = rechnung.CreatedAt,
                UpdatedAt = rechnung.UpdatedAt,
                SteuerModusZumZeitpunkt = rechnung.SteuerModusZumZeitpunkt,
                Rechnungstyp = rechnung.Rechnungstyp,
                SteuerhinweisSnapshot = rechnung.SteuerhinweisSnapshot,
                SteuernummerSnapshot = rechnung.SteuernummerSnapshot,
                UstIdSnapshot = rechnung.UstIdSnapshot,
                Bankverbindung = rechnung.Bankverbindung == null ? null : new Bankverbindung
                {
                    Iban = rechnung.Bankverbindung.Iban,
                    Bic = rechnung.Bankverbindung.Bic,
                    Kontoinhaber = rechnung.Bankverbindung.Kontoinhaber,
                    Bank = rechnung.Bankverbindung.Bank
                },
                Notiz = rechnung.Notiz,
                Referenz = rechnung.Referenz
            };
            IsNew = false;
        }
        else
        {
            // New invoices start as Entwurf dated today with a 14-day payment term; the tax mode
            // and bank details are filled in later by InitializeSteuerModusAsync.
            EntwurfRechnung = new Rechnung
            {
                Datum = DateOnly.FromDateTime(DateTime.Today),
                Zahlungsziel = 14,
                Status = RechnungsStatus.Entwurf
            };
            IsNew = true;
        }

        // Guarantees an address object so address-bound fields have a target and
        // AttachAddressSubscription has something to listen to.
        if (EntwurfRechnung.Rechnungsadresse == null)
        {
            EntwurfRechnung.Rechnungsadresse = new Adresse();
        }

        // Must run after EntwurfRechnung and its address are final, because the handlers attach to
        // exactly these instances.
        WireRechnungSubscriptions();
        InitializePositionenEdit();

        // Neither task is awaited; the editor is shown at once, and the mode, limit and lookup
        // lists arrive later through property notifications.
        InitializeSteuerModusAsync().FireAndForget();
        LoadLookupsAsync().FireAndForget();
    }

    private async Task InitializeSteuerModusAsync()
    {
        try
        {
            var daten = await _eigeneDatenStorageService.LoadAsync();
            // A null result from the storage service falls back to the same 10 percent default.
            MaxRabattProzent = daten?.MaxRabattProzent ?? 10m;
        }
        catch
        {
            MaxRabattProzent = 10m;
        }

        // Existing invoices keep their frozen tax mode; they never read the current app setting
        // here.
        if (!IsNew)
        {
            // A stored Regelbesteuerung is replaced by the invoice's Rechnungstyp. Example: mode
            // Regelbesteuerung with Rechnungstyp Kleinunternehmer becomes Kleinunternehmer, while
            // a stored Kleinunternehmer mode stays as it is.
            if (EntwurfRechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Regelbesteuerung)
            {
                EntwurfRechnung.SteuerModusZumZeitpunkt = EntwurfRechnung.Rechnungstyp;
            }

            OnPropertyChanged(nameof(IsKleinunternehmerModus));
            OnPropertyChanged(nameof(SteuerModusText));
            return;
        }

        // For a new invoice the own data is read again to derive the tax mode and default bank
        // details.
        var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
        var isKleinunternehmer = eigeneDaten.IstKleinunternehmer;

        EntwurfRechnung.SteuerModusZumZeitpunkt = isKleinunternehmer ? Rechnungstyp.Kleinunternehmer : Rechnungstyp.Regelbesteuerung;

        // Bank details are taken from the own data only when the invoice has none yet; each
        // missing value becomes an empty string rather than null.
        if (EntwurfRechnung.Bankverbindung == null)
        {
            var bank = eigeneDaten.Bankverbindung;
            EntwurfRechnung.Bankverbindung = new Bankverbindung
            {
                Iban = bank?.Iban ?? string.Empty,
                Bic = bank?.Bic ?? string.Empty,
                Kontoinhaber = bank?.Kontoinhaber ?? string.Empty,
                Bank = bank?.Bank ?? string.Empty
            };
        }

        // Rechnungstyp mirrors the chosen mode, so both fields agree for a new invoice.
        EntwurfRechnung.Rechnungstyp = EntwurfRechnung.SteuerModusZumZeitpunkt;
        OnPropertyChanged(nameof(IsKleinunternehmerModus));
        OnPropertyChanged(nameof(SteuerModusText));
    }

    private async Task LoadLookupsAsync(CancellationToken ct = default)
    {
        // Waits for any running load to finish; the gate is released in the finally block even if
        // a service call throws.
        await _lookupLoadGate.WaitAsync(ct);
        try
        {
            var kundenListe = await _kundenService.GetAllAsync(new QueryOptions(), ct);
            _allKunden = kundenListe.ToList();
            // The filter is applied right after each list arrives, so customers can appear before
            // the articles finish loading.
            ApplyKundenFilter();

            var artikelListe = await _artikelService.GetAllAsync(ct);
            _allArtikel = artikelListe.ToList();
            ApplyArtikelFilter();

            // Erst nach dem Befüllen der Liste (SyncCollection) wählen: das Leeren
            // der Liste setzt die Auswahl der ComboBox sonst zurück.
            Dispatcher.UIThread.Post(() =>
            {
                // Guid.Empty means no customer is linked, so nothing is restored.
                if (EntwurfRechnung.KundeId != Guid.Empty)
                {
                    var selectedKunde = FindKundeById(EntwurfRechnung.KundeId);
                    if (selectedKunde != null)
                    {
                        // Selecting the stored customer must not copy customer data again, because
                        // that would overwrite addresses already edited on this invoice.
                        _suppressKundeSelectionSnapshot = true;
                        try
                        {
                            SelectedKunde = selectedKunde;
                        }
                        finally
                        {
                            _suppressKundeSelectionSnapshot = false;
                        }
                    }
                }
            }, DispatcherPriority.Background);
        }
        finally
        {
            _lookupLoadGate.Release();
        }
    }

    /// <summary>
    /// Matches the trimmed search text case-insensitively against name or customer number. Example:
    /// "mül" finds a customer named "Müller", and an empty or blank term keeps the whole list.
    /// </summary>
    private void ApplyKundenFilter()
    {
        var term = KundenSuchtext?.Trim();
        IEnumerable<Kunde> q = _allKunden;
        if (!string.IsNullOrWhiteSpace(term))
        {
            q = q.Where(k => (!string.IsNullOrWhiteSpace(k.Name) && k.Name.Contains(term, StringComparison.OrdinalIgnoreCase))
                             || (!string.IsNullOrWhiteSpace(k.Kundennummer) && k.Kundennummer.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        var f = q.ToList();
        // The current selection is put at the top when the filter would hide it, so the ComboBox
        // does not lose its selected item.
        if (SelectedKunde != null && f.All(k => k.Id != SelectedKunde.Id))
        {
            f.Insert(0, SelectedKunde);
        }

        SyncCollection(Kunden, f);
    }

    private void ApplyArtikelFilter()
    {
        var term = ArtikelSuchtext?.Trim();
        // Only articles that ArtikelAuswahl.IstWaehlbar accepts are listed, although a selected
        // article is still added back below even if it would be excluded.
        IEnumerable<Artikel> q = _allArtikel.Where(ArtikelAuswahl.IstWaehlbar);
        if (!string.IsNullOrWhiteSpace(term))
        {
            q = q.Where(a => (!string.IsNullOrWhiteSpace(a.Bezeichnung) && a.Bezeichnung.Contains(term, StringComparison.OrdinalIgnoreCase))
                             || (!string.IsNullOrWhiteSpace(a.Nummer) && a.Nummer.Contains(term, StringComparison.OrdinalIgnoreCase)));
        }

        var f = q.ToList();
        if (SelectedArtikel != null && f.All(a => a.Id != SelectedArtikel.Id))
        {
            f.Insert(0, SelectedArtikel);
        }

        SyncCollection(Artikel, f);
    }

    /// <summary>
    /// Replaces the target's content on the UI thread at Background priority; callers return before
    /// the collection has actually changed.
    /// </summary>
    private static void SyncCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        // The source is materialized before posting, so later changes to the source list do not
        // affect what is added.
        var snapshot = source.ToList();
        Dispatcher.UIThread.Post(() =>
        {
            target.Clear();
            foreach (var item in snapshot)
            {
                target.Add(item);
            }
        }, DispatcherPriority.Background);
    }

    private void InitializePositionenEdit()
    {
        PositionenEdit = new ObservableCollection<Position>(EntwurfRechnung.Positionen ?? new List<Position>());
        // The collection handler is attached before the loop subscribes to existing items, and it
        // then keeps subscriptions in step for items added or removed later.
        PositionenEdit.CollectionChanged += OnPositionenCollectionChanged;

        foreach (var p in PositionenEdit)
        {
            p.PropertyChanged += OnPositionPropertyChanged;
        }
    }

    private void WireRechnungSubscriptions()
    {
        EntwurfRechnung.PropertyChanged += OnRechnungPropertyChanged;
        AttachAddressSubscription(EntwurfRechnung.Rechnungsadresse);
    }

    /// <summary>
    /// Detaches from the previous address before attaching to the new one, so a replaced address no
    /// longer triggers hint updates.
    /// </summary>
    private void AttachAddressSubscription(Adresse? adresse)
    {
        if (_subscribedAdresse != null)
        {
            _subscribedAdresse.PropertyChanged -= OnAdressePropertyChanged;
        }

        _subscribedAdresse = adresse;

        if (_subscribedAdresse != null)
        {
            _subscribedAdresse.PropertyChanged += OnAdressePropertyChanged;
        }
    }

    /// <summary>
    /// Maps invoice property changes onto the derived properties and command states that depend on
    /// them.
    /// </summary>
    private void OnRechnungPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Rechnung.Zahlungsziel) || e.PropertyName == nameof(Rechnung.SofortOhneAbzug))
        {
            UpdateRequiredHints();
        }

        if (e.PropertyName == nameof(Rechnung.Status))
        {
            OnPropertyChanged(nameof(IsEditableEntwurf));
            OnPropertyChanged(nameof(StatusBadgeText));
            RefreshCommandStates();
        }

        if (e.PropertyName is nameof(Rechnung.SteuerModusZumZeitpunkt) or nameof(Rechnung.Rechnungstyp))
        {
            OnPropertyChanged(nameof(IsKleinunternehmerModus));
            OnPropertyChanged(nameof(SteuerModusText));
        }

        // A new address object replaces the old one, so the subscription is moved to it before the
        // hints are recalculated.
        if (e.PropertyName == nameof(Rechnung.Rechnungsadresse))
        {
            AttachAddressSubscription(EntwurfRechnung.Rechnungsadresse);
            UpdateRequiredHints();
        }

        if (e.PropertyName == nameof(EntwurfRechnung.Kundenname))
        {
            UpdateRequiredHints();
            RefreshCommandStates();
        }
    }

    private void OnAdressePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateRequiredHints();
    }

    /// <summary>
    /// Keeps per-item PropertyChanged subscriptions matched to the collection content, so total
    /// updates follow edits inside each position.
    /// </summary>
    private void OnPositionenCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (Position oldItem in e.OldItems)
            {
                oldItem.PropertyChanged -= OnPositionPropertyChanged;
            }
        }

        if (e.NewItems != null)
        {
            foreach (Position newItem in e.NewItems)
            {
                newItem.PropertyChanged += OnPositionPropertyChanged;
            }
        }

        SyncPositionenToRechnung();
        UpdateRequiredHints();
        RefreshCommandStates();
    }

    private void OnPositionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        NotifyTotalsChanged();
    }

    /// <summary>
    /// Assigns a new list snapshot of PositionenEdit, so the invoice computes its totals from the
    /// current items in the current order.
    /// </summary>
    private void SyncPositionenToRechnung()
    {
        EntwurfRechnung.Positionen = PositionenEdit.ToList();
        NotifyTotalsChanged();
    }

    private void UpdateRequiredHints()
    {
        OnPropertyChanged(nameof(IsKundeMissing));
        OnPropertyChanged(nameof(ZeigeKundePflichtStamm));
        OnPropertyChanged(nameof(ZeigeKundePflichtInline));
        OnPropertyChanged(nameof(IsZahlungszielInvalid));
        OnPropertyChanged(nameof(IsAdresseUnvollstaendig));
        OnPropertyChanged(nameof(HatKeinePosition));
    }

    /// <summary>
    /// Raising EntwurfRechnung as well makes bindings that go through the invoice object re-read
    /// their values.
    /// </summary>
    private void NotifyTotalsChanged()
    {
        OnPropertyChanged(nameof(EntwurfRechnung));
        OnPropertyChanged(nameof(NettoGesamt));
        OnPropertyChanged(nameof(SteuerGesamt));
        OnPropertyChanged(nameof(BruttoGesamt));
        OnPropertyChanged(nameof(Steuer0));
        OnPropertyChanged(nameof(Steuer7));
        OnPropertyChanged(nameof(Steuer19));
        OnPropertyChanged(nameof(StatusBadgeText));
    }

    /// <summary>
    /// Example: two Regulaer19 positions with tax amounts 1.90 and 3.80 give Steuer19 = 5.70;
    /// positions with another rate do not count, and an empty list gives zero.
    /// </summary>
    private Money SumSteuerBySteuersatz(SteuerKategorie steuersatz)
    {
        var summe = new Money(0);

        foreach (var position in PositionenEdit)
        {
            if (position.Steuersatz == steuersatz)
            {
                summe += position.Steuerbetrag;
            }
        }

        return summe;
    }

    /// <summary>
    /// Copies customer data into the invoice after reloading the full record. This runs after
    /// OnSelectedKundeChanged has already set the id and name.
    /// </summary>
    private async Task UebernehmeKundeInBelegAsync(Kunde auswahl)
    {
        // Die Auswahlliste enthält nicht zwingend den vollständigen Datensatz,
        // daher wird der Kunde vor dem Kopieren nachgeladen.
        var vollstaendig = auswahl;
        try
        {
            var detailliert = await _kundenService
                .GetForEditAsync(auswahl.Id, CancellationToken.None);
            if (detailliert != null)
            {
                vollstaendig = detailliert;
            }
        }
        catch
        {
            // Schlägt die Nachladung fehl, bleiben die bisher kopierten Daten verwendbar.
        }

        // After the await the user may have picked someone else, or a restore may be running; the
        // stale result is then discarded.
        if (!ReferenceEquals(SelectedKunde, auswahl) || _suppressKundeSelectionSnapshot)
        {
            return;
        }

        EntwurfRechnung.KundeId = vollstaendig.Id;
        EntwurfRechnung.Kundenname = vollstaendig.Name;
        EntwurfRechnung.KundenUstId = vollstaendig.Steuerangaben?.UstId;
        EntwurfRechnung.AnsprechpartnerVorname = vollstaendig.Ansprechpartner?.Vorname;
        EntwurfRechnung.AnsprechpartnerNachname = vollstaendig.Ansprechpartner?.Nachname;

        // Without a postal address the existing Rechnungsadresse is kept; otherwise a new Adresse
        // is built from the customer's fields.
        if (vollstaendig.Postadresse != null)
        {
            EntwurfRechnung.Rechnungsadresse = new Adresse
            {
                Strasse = vollstaendig.Postadresse.Strasse,
                Hausnummer = vollstaendig.Postadresse.Hausnummer,
                Plz = vollstaendig.Postadresse.Plz,
                Ort = vollstaendig.Postadresse.Ort,
                Land = vollstaendig.Postadresse.Land
            };
        }

        // The delivery address follows the customer exactly: a customer without one clears it on
        // the invoice.
        EntwurfRechnung.Lieferadresse = vollstaendig.Lieferadresse == null
            ? null
            : new Adresse
            {
                Strasse = vollstaendig.Lieferadresse.Strasse,
                Hausnummer = vollstaendig.Lieferadresse.Hausnummer,
                Plz = vollstaendig.Lieferadresse.Plz,
                Ort = vollstaendig.Lieferadresse.Ort,
                Land = vollstaendig.Lieferadresse.Land
            };

        // Refreshes bindings on the invoice and re-evaluates hints and commands after the bulk
        // copy.
        OnPropertyChanged(nameof(EntwurfRechnung));
        UpdateRequiredHints();
        RefreshCommandStates();
    }

    [RelayCommand(CanExecute = nameof(CanPositionHinzufuegen))]
    private void PositionHinzufuegen()
    {
        // Positions start with quantity 1; with no article selected, the other fields stay at
        // their defaults for manual entry.
        var position = new Position
        {
            Menge = 1
        };

        if (SelectedArtikel != null)
        {
            position.ArtikelId = SelectedArtikel.Id;
            position.Artikel = SelectedArtikel;
            position.Bezeichnung = SelectedArtikel.Bezeichnung;
            position.Einheit = SelectedArtikel.Einheit;
            position.EinzelNetto = SelectedArtikel.Standardpreis;
            position.Steuersatz = SelectedArtikel.Kategorie;
        }

        // Kleinunternehmer invoices carry no VAT, so the article's tax category is overridden with
        // Steuerfrei.
        if (EntwurfRechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer)
        {
            position.Steuersatz = SteuerKategorie.Steuerfrei;
        }

        PositionenEdit.Add(position);
        SyncPositionenToRechnung();
    }

    private bool CanPositionHinzufuegen() => IsEditableEntwurf && !IsBusy;

    private bool CanPositionEntfernen() => SelectedPosition != null && IsEditableEntwurf && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanPositionEntfernen))]
    private void PositionEntfernen()
    {
        // Guards against a direct call while no position is selected, even though CanExecute
        // already requires one.
        if (SelectedPosition == null)
        {
            return;
        }

        PositionenEdit.Remove(SelectedPosition);
        SelectedPosition = null;
        SyncPositionenToRechnung();
    }

    [RelayCommand(CanExecute = nameof(CanAlsEntwurfSpeichern))]
    private async Task AlsEntwurfSpeichernAsync(CancellationToken ct = default)
    {
        // Draft validation is less strict; the discount check in SaveInternalAsync still applies.
        await SaveInternalAsync(_validator.ValidateForDraft(EntwurfRechnung), false, ct);
    }

    private bool CanAlsEntwurfSpeichern() => IsEditableEntwurf && !IsBusy && HasRequiredInputsForSave();

    [RelayCommand(CanExecute = nameof(CanFinalSpeichern))]
    private async Task FinalSpeichernAsync(CancellationToken ct = default)
    {
        // Tax mode and position rules are applied before the final validator runs, so it sees the
        // frozen mode and the forced Steuerfrei rates.
        await ApplySteuerSnapshotAndPositionRulesAsync();
        await SaveInternalAsync(_validator.ValidateForFinal(EntwurfRechnung), true, ct);
    }

    private bool CanFinalSpeichern() => IsEditableEntwurf && !IsBusy && HasRequiredInputsForSave();

    /// <summary>
    /// In master-data mode a stored KundeId is enough, which allows saving before LoadLookupsAsync
    /// has restored SelectedKunde.
    /// </summary>
    private bool HasRequiredInputsForSave()
    {
        var kundeOk = IstFreiModus
            ? !string.IsNullOrWhiteSpace(EntwurfRechnung.Kundenname)
            : (SelectedKunde != null || EntwurfRechnung.KundeId != Guid.Empty);

        var hatPositionen = PositionenEdit.Count > 0;
        return kundeOk && hatPositionen;
    }

    [RelayCommand(CanExecute = nameof(CanKundeNeu))]
    private void KundeNeu()
    {
        // The quick-create editor starts empty; on a successful save the lookups are reloaded and
        // the new customer is selected by id.
        KundeQuickCreateViewModel = new KundeEditViewModel(
            _kundenService,
            null,
            closeAction: async (saved, kunde) =>
            {
                KundeQuickCreateViewModel = null;
                if (!saved || kunde == null)
                {
                    return;
                }

                await LoadLookupsAsync();
                // Setting SelectedKunde runs OnSelectedKundeChanged, which copies the new
                // customer's data into the invoice; if the id is not found the selection becomes
                // null.
                SelectedKunde = FindKundeById(kunde.Id);
            });
    }

    private bool CanKundeNeu() => IsEditableEntwurf && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanArtikelNeu))]
    private void ArtikelNeu()
    {
        ArtikelQuickCreateViewModel = new ArtikelEditViewModel(
            _artikelService,
            _eigeneDatenStorageService,
            null,
            onClose: async (saved, artikel) =>
            {
                ArtikelQuickCreateViewModel = null;
                if (!saved || artikel == null)
                {
                    return;
                }

                await LoadLookupsAsync();
                // The new article is only selected here; a position is created from it later
                // through PositionHinzufuegen.
                SelectedArtikel = FindArtikelById(artikel.Id);
            });
    }

    private bool CanArtikelNeu() => IsEditableEntwurf && !IsBusy;

    [RelayCommand]
    private void Abbrechen()
    {
        // Closes without saving; changes in the working copy are simply dropped.
        _closeAction?.Invoke(false, null);
    }

    partial void OnSelectedPositionChanged(Position? value)
    {
        PositionEntfernenCommand.NotifyCanExecuteChanged();
    }

    partial void OnKundenSuchtextChanged(string? value)
    {
        ApplyKundenFilter();
    }

    /// <summary>
    /// Clearing the selection does not reset KundeId or the name on the invoice; only hints and
    /// commands are refreshed.
    /// </summary>
    partial void OnSelectedKundeChanged(Kunde? value)
    {
        if (value == null)
        {
            UpdateRequiredHints();
            RefreshCommandStates();
            return;
        }

        // Bei programmatischer Wiederherstellung beim Laden darf der bereits
        // vorhandene Schnappschuss nicht neu gezogen werden, sonst
        // überschreibt dieser die bearbeiteten Rechnungsadressen.
        if (_suppressKundeSelectionSnapshot)
        {
            UpdateRequiredHints();
            RefreshCommandStates();
            return;
        }

        // Id and name are set synchronously, so required-input checks pass at once while the full
        // record loads in the background.
        EntwurfRechnung.KundeId = value.Id;
        EntwurfRechnung.Kundenname = value.Name;
        // The task is not awaited; UebernehmeKundeInBelegAsync checks itself whether this
        // selection is still current when it finishes.
        _ = UebernehmeKundeInBelegAsync(value);
        UpdateRequiredHints();
        RefreshCommandStates();
    }

    partial void OnArtikelSuchtextChanged(string? value)
    {
        ApplyArtikelFilter();
    }

    partial void OnSelectedArtikelChanged(Artikel? value)
    {
        ArtikelHinweis = ArtikelAuswahl.Hinweis(value);
    }

    /// <summary>
    /// Searches the full list first, then the displayed collection, and returns null when neither
    /// contains the id.
    /// </summary>
    private Kunde? FindKundeById(Guid id)
    {
        foreach (var kunde in _allKunden)
        {
            if (kunde.Id == id)
            {
                return kunde;
            }
        }

        foreach (var kunde in Kunden)
        {
            if (kunde.Id == id)
            {
                return kunde;
            }
        }

        return null;
    }

    private Artikel? FindArtikelById(Guid id)
    {
        foreach (var artikel in _allArtikel)
        {
            if (artikel.Id == id)
            {
                return artikel;
            }
        }

        foreach (var artikel in Artikel)
        {
            if (artikel.Id == id)
            {
                return artikel;
            }
        }

        return null;
    }

    /// <summary>
    /// Numbers positions from 1 for the messages. Example: with limit 10, a position at 12 percent
    /// reports "too high" and one at -1 reports "negative", while exactly 10 passes.
    /// </summary>
    private IEnumerable<string> SammleRabattFehler()
    {
        for (var i = 0; i < PositionenEdit.Count; i++)
        {
            var position = PositionenEdit[i];
            if (position.RabattProzent < 0)
            {
                yield return AppText.Format("Rechnung_Error_RabattNegativ", i + 1);
            }
            else if (position.RabattProzent > MaxRabattProzent)
            {
                yield return AppText.Format("Rechnung_Error_RabattZuHoch", i + 1, MaxRabattProzent);
            }
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        RefreshCommandStates();
    }

    /// <summary>
    /// The errors passed in come from the validator; discount errors are added here. Every early
    /// return below releases the gate it took.
    /// </summary>
    private async Task SaveInternalAsync(IReadOnlyList<string> errors, bool final, CancellationToken ct)
    {
        // Verhindert überlappende Speichervorgänge; das bloße !IsBusy-Prüfen
        // reicht zwischen den Continuations nicht.
        if (!await _saveGate.WaitAsync(0, ct))
        {
            return;
        }
        // Rejects saving once the invoice is no longer a draft, even if the commands were still
        // enabled.
        if (!IsEditableEntwurf)
        {
            _saveGate.Release();
            ErrorMessage = AppText.Get("Rechnung_Error_NurEntwurfAendern");
            return;
        }

        // Makes sure the invoice holds the current positions before it is checked and saved.
        SyncPositionenToRechnung();
        ValidationErrors.Clear();
        ErrorMessage = null;
        SuccessMessage = null;

        foreach (var error in errors)
        {
            ValidationErrors.Add(error);
        }

        foreach (var error in SammleRabattFehler())
        {
            ValidationErrors.Add(error);
        }
        // Any validation error stops the save and leaves the messages in ValidationErrors for the
        // view.
        if (ValidationErrors.Count > 0)
        {
            _saveGate.Release();
            return;
        }

        // The status is remembered so a failed save can restore it after the changes below.
        var vorherigerStatus = EntwurfRechnung.Status;
        IsBusy = true;

        try
        {
            await ApplySteuerSnapshotAndPositionRulesAsync();

            if (!final)
            {
                // A draft must not have payments; this throws inside the try, so the message
                // appears as ErrorMessage and the status is restored.
                if (EntwurfRechnung.BezahlterBetrag.Cents > 0)
                {
                    throw new InvalidOperationException(AppText.Get("Rechnung_Error_EntwurfMitZahlungen"));
                }

                EntwurfRechnung.Status = RechnungsStatus.Entwurf;
            }
            else
            {
                // A cancelled invoice keeps its status; otherwise an open amount above zero gives
                // Offen, and zero gives Bezahlt. Example: 0 cents outstanding yields Bezahlt.
                if (EntwurfRechnung.Status != RechnungsStatus.Storniert)
                {
                    EntwurfRechnung.Status = EntwurfRechnung.OffenerBetrag.Cents > 0 ? RechnungsStatus.Offen : RechnungsStatus.Bezahlt;
                }
            }

            // Navigation objects are cleared before handing the invoice to the service, so only
            // the ids (KundeId, ArtikelId) remain as links.
            EntwurfRechnung.Kunde = null;
            foreach (var position in EntwurfRechnung.Positionen)
            {
                position.Artikel = null;
                position.Rechnung = null;
            }

            if (IsNew)
            {
                await _rechnungService.CreateAsync(EntwurfRechnung, ct);
            }
            else
            {
                await _rechnungService.UpdateAsync(EntwurfRechnung, ct);
            }

            // The callback fires only after the create or update call has completed without an
            // exception.
            _closeAction?.Invoke(true, EntwurfRechnung);
        }
        catch (Exception ex)
        {
            // On any failure the status goes back to its previous value and the exception text is
            // shown.
            EntwurfRechnung.Status = vorherigerStatus;
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, on failure and after the close callback, so commands become usable
            // again and the gate is freed.
            IsBusy = false;
            RefreshCommandStates();
            _saveGate.Release();
        }
    }

    private async Task ApplySteuerSnapshotAndPositionRulesAsync()
    {
        // Snapshot wird nur für einen neuen Beleg anhand der *aktuellen*
        // App-Einstellung gesetzt. Beim Öffnen eines bestehenden Entwurfs
        // (IsNew=false) bleibt der einmal eingefrorene Wert erhalten.
        if (IsNew)
        {
            var eigeneDaten = await _eigeneDatenStorageService.LoadAsync();
            var istKleinunternehmer = eigeneDaten.IstKleinunternehmer;

            var neuerTyp = istKleinunternehmer
                ? Rechnungstyp.Kleinunternehmer
                : Rechnungstyp.Regelbesteuerung;

            EntwurfRechnung.SteuerModusZumZeitpunkt = neuerTyp;
            EntwurfRechnung.Rechnungstyp = neuerTyp;
            EntwurfRechnung.SteuerhinweisSnapshot = eigeneDaten.Steuerhinweis;
            EntwurfRechnung.SteuernummerSnapshot = eigeneDaten.Steuerangaben?.Steuernummer;
            EntwurfRechnung.UstIdSnapshot = eigeneDaten.Steuerangaben?.UstId;
        }

        // The flag always follows the frozen mode, for new and existing invoices alike.
        EntwurfRechnung.IsKleinunternehmer = EntwurfRechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer;

        // In Kleinunternehmer mode every position is forced to Steuerfrei, which also covers rates
        // chosen by hand.
        if (EntwurfRechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer)
        {
            foreach (var position in PositionenEdit)
            {
                position.Steuersatz = SteuerKategorie.Steuerfrei;
            }

            SyncPositionenToRechnung();
        }

        OnPropertyChanged(nameof(IsKleinunternehmerModus));
        OnPropertyChanged(nameof(SteuerModusText));
    }

    /// <summary>
    /// Re-queries all six command guards; call this after any change to status, busy state,
    /// selection, customer or position count.
    /// </summary>
    private void RefreshCommandStates()
    {
        PositionHinzufuegenCommand.NotifyCanExecuteChanged();
        PositionEntfernenCommand.NotifyCanExecuteChanged();
        AlsEntwurfSpeichernCommand.NotifyCanExecuteChanged();
        FinalSpeichernCommand.NotifyCanExecuteChanged();
        KundeNeuCommand.NotifyCanExecuteChanged();
        ArtikelNeuCommand.NotifyCanExecuteChanged();
    }
}
