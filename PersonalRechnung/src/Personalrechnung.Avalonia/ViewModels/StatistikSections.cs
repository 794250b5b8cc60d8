using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core;
using System;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Basisklasse für die Statistik-Abschnitt-VMs.
/// </summary>
public abstract class SectionViewModelBase : ViewModelBase {
}

/// <summary>
/// Eine Zeile der Umsatz-Pro-Monat-Tabelle.
/// </summary>
public sealed class UmsatzMonatRow {
    public int Jahr { get; init; }
    public int Monat { get; init; }
    /// <summary>
    /// Defaults to zero money, so a row built without this value shows a zero amount instead of
    /// null.
    /// </summary>
    public Money Umsatz { get; init; } = new Money(0L);
}

/// <summary>
/// Eine Zeile der Zahlungseingänge-Tabelle.
/// </summary>
public sealed class ZahlungseingangKontoRow {
    public Guid KontoId { get; init; }
    public string Konto { get; init; } = string.Empty;
    public string KontoTyp { get; init; } = string.Empty;
    public Money Zahlungseingaenge { get; init; } = new Money(0L);
    public Money Kontostand { get; init; } = new Money(0L);
}

/// <summary>
/// Eine Zeile der überfälligen Rechnungen.
/// </summary>
public sealed class UeberfaelligeRechnungRow {
    public Guid RechnungId { get; init; }
    public string Rechnungsnummer { get; init; } = string.Empty;
    public string Kunde { get; init; } = string.Empty;
    public DateOnly Faelligkeit { get; init; }
    /// <summary>
    /// Set by whoever builds the row and not derived from Faelligkeit here, so both must be filled
    /// consistently.
    /// </summary>
    public int TageUeberfaellig { get; init; }
    public Money Offen { get; init; } = new Money(0L);
}
