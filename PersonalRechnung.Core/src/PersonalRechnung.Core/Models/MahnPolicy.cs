/*
 * Defines a named dunning policy with its escalation steps, an interest figure and timestamps,
 * plus an empty internal settings class that has only a constructor.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

internal class MahnEinstellungen
{
    public MahnEinstellungen()
    {
    }
}

public sealed partial class MahnPolicy : ObservableObject
{
    [ObservableProperty]
    public partial Guid Id { get; set; } = Guid.CreateVersion7();

    [ObservableProperty]
    public partial string Name { get; set; } = "Standard";

    [ObservableProperty]
    public partial bool IsAktiv { get; set; } = true;

    /// <summary>Basiszins-Abweichung in Prozent</summary>
    [ObservableProperty]
    public partial decimal BasiszinsProzent { get; set; }

    /// <summary>
    /// Stufen is a plain List, so adding or removing steps raises no notification; only assigning a
    /// new list does.
    /// </summary>
    [ObservableProperty]
    public partial List<MahnPolicyStufe> Stufen { get; set; } = new();

    /// <summary>
    /// CreatedAt is taken in UTC when the object is constructed, and UpdatedAt stays null until it
    /// is set.
    /// </summary>
    [ObservableProperty]
    public partial DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [ObservableProperty]
    public partial DateTime? UpdatedAt { get; set; }
}
