/*
 * Holds the company's own master data and default settings: contact details, bank data, tax rules,
 * payment terms, standard phrases, dunning policy and template choices. Most values are
 * toolkit-generated observable properties that raise PropertyChanged when they are reassigned.
 * Edits made inside nested objects (address, bank details, tax details, contact, dunning policy)
 * are forwarded as the separate SubPropertyChanged event. The partial OnXChanged hooks and the
 * MahnPolicy setter move the forwarding handler from the old instance to the new one whenever one
 * of these objects is replaced.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;

namespace PersonalRechnung.Core.Models;

public sealed partial class EigeneDaten : ObservableObject {
    public const string DefaultUiSprache = "de";
    /// <summary>
    /// Carries EventArgs.Empty, so a listener learns that some nested value or the dunning policy
    /// changed, but not which one.
    /// </summary>
    public event EventHandler? SubPropertyChanged;

    [ObservableProperty] private Kontakt? kontakt;
    [ObservableProperty] private string name = "Musterfirma GmbH";

    [ObservableProperty]
    private string? slogen;

    [ObservableProperty]
    private string uiSprache = DefaultUiSprache;
    [ObservableProperty] private string? logoPfad;
    [ObservableProperty] private string telefon = "089 1234567";
    [ObservableProperty] private string? handy;
    [ObservableProperty] private string? fax;
    [ObservableProperty] private string email = "info@musterfirma.de";
    [ObservableProperty] private string? webseite = "www.musterfirma.de";
    [ObservableProperty] private Adresse adresse = new();
    [ObservableProperty] private Guid? kontaktId;
    
    [ObservableProperty] private Bankverbindung bankverbindung = new();
    /// <summary>
    /// Evaluated once per instance from the local clock, so it holds the year in which the object
    /// was created.
    /// </summary>
    [ObservableProperty] private int? rechnungsJahr = DateTime.Now.Year;
    [ObservableProperty] private string? steuerhinweis = "Gemäß §19 UStG wird keine Umsatzsteuer ausgewiesen (Kleinunternehmerregelung).";
    
    [ObservableProperty] private Steuerangaben steuerangaben = new();
    [ObservableProperty] private bool istKleinunternehmer = true;
    [ObservableProperty] private decimal maxRabattProzent = 10m;
    [ObservableProperty] private ObservableCollection<SteuersatzEintrag> steuersatzEintraege = new();
    /// <summary>
    /// Plain public fields rather than observable properties, so assigning them raises no change
    /// notification.
    /// </summary>
    public SteuersatzEintrag? StandardSteuersatz;
    public SteuersatzEintrag? ErmaessigtSteuersatz;
    
    [ObservableProperty] private decimal standardSkontoProzent = 2.0m;
    [ObservableProperty] private int? standardSkontoTage = 14;
    [ObservableProperty] private int? standardZahlungsziel = 30;
    
    [ObservableProperty] private string floskelDanke = "Vielen Dank für Ihren Auftrag.";
    [ObservableProperty] private string floskelAngebot = "Wir freuen uns auf Ihre Anfrage.";
    [ObservableProperty] private string floskelAuftrag = "Wir bestätigen Ihren Auftrag.";
    [ObservableProperty] private string floskelRechnung = "Bitte überweisen Sie den Rechnungsbetrag innerhalb von 14 Tagen.";
    
    /// <summary>
    /// Kept as a hand-written backing field so the MahnPolicy setter can turn null into a default
    /// policy and rewire the forwarding handler itself.
    /// </summary>
    private MahnPolicyEinstellungen _mahnPolicy = MahnPolicyEinstellungen.CreateDefault();
    [ObservableProperty] private string? vorlagenOrdner;
    [ObservableProperty] private string? ausgabeOrdner;
    /// <summary>
    /// Only reassigning the whole dictionary raises a notification; adding or removing entries in
    /// place does not.
    /// </summary>
    [ObservableProperty] private Dictionary<string, string> vorlagenStandard = new();
    [ObservableProperty] private Dictionary<string, string> vorlagenAuswahl = new();

    public EigeneDaten() {
        // Abonniere Änderungen innerhalb der eingebetteten Objekte, um den Speicher-Trigger zu feuern
        adresse.PropertyChanged += (s, e) => this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
        bankverbindung.PropertyChanged += (s, e) => this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
        steuerangaben.PropertyChanged += (s, e) => this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
        _mahnPolicy.PropertyChanged += MahnPolicy_PropertyChanged;
        
        if (kontakt != null) kontakt.PropertyChanged += (s, e) => this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
        
        // The collection is created empty by its initializer, so a new instance is seeded with a
        // 19 percent normal rate and a 7 percent reduced rate.
        if (steuersatzEintraege.Count == 0) {
            steuersatzEintraege.Add(new SteuersatzEintrag {
                Kategorie = SteuerKategorie.Normal,
                Prozentsatz = 19m,
                GueltigAb = DateOnly.FromDateTime(DateTime.Parse("1.1.2010", new System.Globalization.CultureInfo("de-DE")))
            });
            steuersatzEintraege.Add(new SteuersatzEintrag {
                Kategorie = SteuerKategorie.Ermaessigt,
                Prozentsatz = 7m,
                GueltigAb = DateOnly.FromDateTime(DateTime.Parse("1.1.2010", new System.Globalization.CultureInfo("de-DE")))
            });
        }
        
        // Runs after the forwarding handler is attached in the constructor, so any change
        // EnsureDefaults makes to the policy is already forwarded.
        EnsureMahnwesenDefaults();
    }

    private void Adresse_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
    }
    private void Bankverbindung_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
    }
    private void Steuerangaben_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
    }
    private void Kontakt_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
    }


    /// <summary>
    /// Assigning the same instance again does nothing. Assigning null stores a fresh default
    /// policy, so the getter never returns null after a set.
    /// </summary>
    public MahnPolicyEinstellungen MahnPolicy {
        get => _mahnPolicy;
        set {
            if (ReferenceEquals(_mahnPolicy, value)) {
                return;
            }

            if (_mahnPolicy is not null) {
                _mahnPolicy.PropertyChanged -= MahnPolicy_PropertyChanged;
            }

            _mahnPolicy = value ?? MahnPolicyEinstellungen.CreateDefault();
            _mahnPolicy.PropertyChanged += MahnPolicy_PropertyChanged;
            EnsureMahnwesenDefaults();
            // The nested-change event is raised before PropertyChanged, so listeners on
            // SubPropertyChanged also see a replaced policy.
            this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(MahnPolicy));
        }
    }

    /// <summary>
    /// Builds a new array of every Rechnungstyp value on each get.
    /// </summary>
    public Array EnumValues => Enum.GetValues(typeof(Rechnungstyp));

    private void MahnPolicy_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
        this.SubPropertyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called by the constructor and the MahnPolicy setter; it can also be called from outside to
    /// fill in defaults, for example after the policy's settings were replaced.
    /// </summary>
    public void EnsureMahnwesenDefaults() {
        if (_mahnPolicy is null) {
            _mahnPolicy = MahnPolicyEinstellungen.CreateDefault();
            _mahnPolicy.PropertyChanged += MahnPolicy_PropertyChanged;
        }

        _mahnPolicy.EnsureDefaults();
    }

    /// <summary>
    /// Called by the generated setter after the field changes. The forwarding handler moves to the
    /// new address, so edits to the replaced address no longer raise SubPropertyChanged through
    /// this handler.
    /// </summary>
    partial void OnAdresseChanged(Adresse? oldValue, Adresse newValue) {
        if (oldValue is not null) {
            oldValue.PropertyChanged -= Adresse_PropertyChanged;
        }
        newValue.PropertyChanged += Adresse_PropertyChanged;
    }

    /// <summary>
    /// The contact property is nullable, so both the old and the new value are checked before the
    /// handler is moved.
    /// </summary>
    partial void OnKontaktChanged(Kontakt? oldValue, Kontakt? newValue) {
        if (oldValue is not null) {
            oldValue.PropertyChanged -= Kontakt_PropertyChanged;
        }
        if (newValue is not null) {
            newValue.PropertyChanged += Kontakt_PropertyChanged;
        }
    }

    partial void OnBankverbindungChanged(Bankverbindung? oldValue, Bankverbindung newValue) {
        if (oldValue is not null) {
            oldValue.PropertyChanged -= Bankverbindung_PropertyChanged;
        }
        newValue.PropertyChanged += Bankverbindung_PropertyChanged;
    }

    partial void OnSteuerangabenChanged(Steuerangaben? oldValue, Steuerangaben newValue) {
        if (oldValue is not null) {
            oldValue.PropertyChanged -= Steuerangaben_PropertyChanged;
        }
        newValue.PropertyChanged += Steuerangaben_PropertyChanged;
    }
}
