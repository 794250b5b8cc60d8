/*
 * Holds one customer record as an observable object. Each [ObservableProperty] partial property
 * gets change notification generated by the MVVM toolkit when set, while the two collections
 * notify on add and remove instead.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models.ValueObjects;

namespace PersonalRechnung.Core.Models;

public sealed partial class Kunde : ObservableObject
{
    [ObservableProperty]
    public partial Guid Id { get; set; } = Guid.CreateVersion7();

    [ObservableProperty]
    public partial string Kundennummer { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Name { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IstAnker { get; set; }

    [ObservableProperty]
    public partial Adresse Postadresse { get; set; } = new Adresse();

    [ObservableProperty]
    public partial Adresse? Lieferadresse { get; set; }

    [ObservableProperty]
    public partial Bankverbindung? Bankverbindung { get; set; }

    [ObservableProperty]
    public partial Steuerangaben? Steuerangaben { get; set; }

    /// <summary>
    /// The id and the Ansprechpartner reference are separate properties, and this class does not
    /// keep them in step.
    /// </summary>
    [ObservableProperty]
    public partial Guid? AnsprechpartnerId { get; set; }

    [ObservableProperty]
    public partial Kontakt? Ansprechpartner { get; set; }

    [ObservableProperty]
    public partial Kontaktangaben? Kontaktangaben { get; set; }

    /// <summary>
    /// Assigning a whole new collection through these setters raises no property change
    /// notification, unlike the generated properties.
    /// </summary>
    public ObservableCollection<Kontakt> Kontakte { get; set; } = new();
    public ObservableCollection<Rechnung> Rechnungen { get; set; } = new();
}
