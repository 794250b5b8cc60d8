/*
 * Holds dunning policy settings: a base interest rate, optional overrides for default interest,
 * and a list of dunning stages with their days after due date and fees. The effective
 * default-interest rate is the matching override if set, otherwise the base rate plus a fixed
 * markup. The class listens to the stage collection and to each stage's PropertyChanged, so
 * adding, removing or editing a stage is reported as a change of Stufen. EnsureDefaults adds any
 * missing stages from a fixed table, and GetStufe runs it before every lookup.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class MahnPolicyEinstellungen : ObservableObject
{
    private ObservableCollection<MahnPolicyStufeEinstellung> _stufen = new();
    private decimal _basiszinsProzent;
    private decimal? _verzugszinsVerbraucherProzent;
    private decimal? _verzugszinsHandelProzent;

    public decimal BasiszinsProzent
    {
        get => _basiszinsProzent;
        set
        {
            // SetProperty returns true only when the value actually changed, so HatBasiszins is
            // announced only then.
            if (SetProperty(ref _basiszinsProzent, value))
            {
                OnPropertyChanged(nameof(HatBasiszins));
            }
        }
    }

    /// <summary>
    /// A zero or negative rate counts as no base rate.
    /// </summary>
    public bool HatBasiszins => BasiszinsProzent > 0m;

    [ObservableProperty]
    private DateOnly? basiszinsGueltigAb;

    [ObservableProperty]
    private string? basiszinsQuelle;

    public decimal? VerzugszinsVerbraucherProzent
    {
        get => _verzugszinsVerbraucherProzent;
        set => SetProperty(ref _verzugszinsVerbraucherProzent, value);
    }

    public decimal? VerzugszinsHandelProzent
    {
        get => _verzugszinsHandelProzent;
        set => SetProperty(ref _verzugszinsHandelProzent, value);
    }

    public decimal GesetzlicherVerzugszinsProzent(bool istHandelsgeschaeft)
    {
        // E.g. a base rate of 3.37 gives 12.37 for trade and 8.37 for consumers.
        return BasiszinsProzent + (istHandelsgeschaeft ? HandelMarkupProzent : VerbraucherMarkupProzent);
    }

    public decimal BerechneVerzugszinsProzent(bool istHandelsgeschaeft)
    {
        decimal? nominalZins = istHandelsgeschaeft
            ? VerzugszinsHandelProzent
            : VerzugszinsVerbraucherProzent;

        // Only a null override falls back to the statutory rate; an override of 0 is used as it
        // stands.
        return nominalZins ?? GesetzlicherVerzugszinsProzent(istHandelsgeschaeft);
    }

    public ObservableCollection<MahnPolicyStufeEinstellung> Stufen
    {
        get => _stufen;
        set
        {
            // Reassigning the same collection is a no-op, so the handlers are not detached and
            // reattached.
            if (ReferenceEquals(_stufen, value))
            {
                return;
            }

            // Detaching from the old collection and its stages stops them from raising Stufen
            // changes after replacement.
            _stufen.CollectionChanged -= Stufen_CollectionChanged;
            foreach (var stufe in _stufen)
            {
                stufe.PropertyChanged -= Stufe_PropertyChanged;
            }

            // Null is replaced by an empty collection, so Stufen is never null.
            _stufen = value ?? new ObservableCollection<MahnPolicyStufeEinstellung>();
            _stufen.CollectionChanged += Stufen_CollectionChanged;
            foreach (var stufe in _stufen)
            {
                stufe.PropertyChanged += Stufe_PropertyChanged;
            }

            OnPropertyChanged();
        }
    }

    public MahnPolicyEinstellungen()
    {
        // Stages added later are hooked through Stufen_CollectionChanged.
        _stufen.CollectionChanged += Stufen_CollectionChanged;
    }

    public static MahnPolicyEinstellungen CreateDefault()
    {
        var result = new MahnPolicyEinstellungen();
        result.EnsureDefaults();
        return result;
    }

    public void EnsureDefaults()
    {
        // Stages already present keep their values; only missing stages are added with default
        // values.
        foreach (var (stufe, tage, gebuehr) in DefaultStufen)
        {
            if (_stufen.Any(x => x.Stufe == stufe))
            {
                continue;
            }

            var eintrag = new MahnPolicyStufeEinstellung
            {
                Stufe = stufe,
                TageNachFaelligkeit = tage,
                Gebuehr = gebuehr
            };
            eintrag.PropertyChanged += Stufe_PropertyChanged;
            _stufen.Add(eintrag);
        }
    }

    public MahnPolicyStufeEinstellung GetStufe(Mahnstufe stufe)
    {
        EnsureDefaults();
        // After EnsureDefaults the four default stages exist; for any stage not in DefaultStufen,
        // First throws InvalidOperationException.
        return _stufen.First(x => x.Stufe == stufe);
    }

    /// <summary>
    /// E.g. Mahnung1 is due 10 days after the due date with a fee of 5.
    /// </summary>
    private static readonly (Mahnstufe Stufe, int TageNachFaelligkeit, decimal Gebuehr)[] DefaultStufen =
    {
        (Mahnstufe.Zahlungserinnerung, 3, 0m),
        (Mahnstufe.Mahnung1, 10, 5m),
        (Mahnstufe.Mahnung2, 17, 10m),
        (Mahnstufe.Mahnung3, 27, 10m)
    };

    /// <summary>
    /// Percentage points added to BasiszinsProzent by GesetzlicherVerzugszinsProzent.
    /// </summary>
    public const decimal VerbraucherMarkupProzent = 5m;
    public const decimal HandelMarkupProzent = 9m;

    private void Stufen_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var stufe in e.OldItems.OfType<MahnPolicyStufeEinstellung>())
            {
                stufe.PropertyChanged -= Stufe_PropertyChanged;
            }
        }

        if (e.NewItems is not null)
        {
            foreach (var stufe in e.NewItems.OfType<MahnPolicyStufeEinstellung>())
            {
                stufe.PropertyChanged += Stufe_PropertyChanged;
            }
        }

        // Raising Stufen lets listeners react to membership changes even though the collection
        // instance is unchanged.
        OnPropertyChanged(nameof(Stufen));
    }

    private void Stufe_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any edit to a single stage is reported as a change of the whole Stufen property.
        OnPropertyChanged(nameof(Stufen));
    }
}
