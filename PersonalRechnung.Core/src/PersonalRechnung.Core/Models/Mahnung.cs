/*
 * Holds one dunning step for an invoice with its stage, date, fee, interest rate, accrued
 * interest, text, delivery mode and note, and raises change notifications through
 * ObservableObject. OffenePosten.Berechne sorts reminders by stage and turns Gebuehr and
 * VerzugszinsBetrag into open items only when they exceed zero cents.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Rechnungsgebundene Mahnung: Stufe + Datum + Gebühr + Verzugszins + Text.
/// </summary>
public sealed partial class Mahnung : ObservableObject
{
    /// <summary>
    /// Each new instance gets a version-7 Guid, which OffenePosten uses as the id of this
    /// reminder's fee and interest items.
    /// </summary>
    [ObservableProperty] public partial Guid Id { get; set; } = Guid.CreateVersion7();
    [ObservableProperty] public partial Guid RechnungId { get; set; }
    [ObservableProperty] public partial Rechnung Rechnung { get; set; } = null!;

    [ObservableProperty] public partial Mahnstufe Stufe { get; set; }
    [ObservableProperty] public partial DateOnly Datum { get; set; }

    /// <summary>Mahngebühr dieser Stufe.</summary>
    [ObservableProperty] public partial Money? Gebuehr { get; set; }

    /// <summary>Verzugszins in Prozent.</summary>
    [ObservableProperty] public partial decimal? Verzugszins { get; set; }

    /// <summary>Zu dieser Stufe aufgelaufener Verzugszins.</summary>
    [ObservableProperty] public partial Money? VerzugszinsBetrag { get; set; }

    [ObservableProperty] public partial string? Text { get; set; }
    [ObservableProperty] public partial MahnVersandart Versandart { get; set; }
    [ObservableProperty] public partial string? Notiz { get; set; }
}
