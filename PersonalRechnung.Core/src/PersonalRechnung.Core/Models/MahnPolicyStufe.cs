/*
 * Describes one step of a dunning policy, with the days after the due date and a fee. It links to
 * its policy both by id and by an optional reference.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models;

public sealed partial class MahnPolicyStufe : ObservableObject
{
    [ObservableProperty]
    public partial Guid Id { get; set; } = Guid.CreateVersion7();

    [ObservableProperty]
    public partial Guid MahnPolicyId { get; set; }

    [ObservableProperty]
    public partial MahnPolicy? MahnPolicy { get; set; }

    [ObservableProperty]
    public partial Mahnstufe Stufe { get; set; }

    /// <summary>Tage ab Fälligkeit, ab denen diese Stufe freigegeben ist</summary>
    [ObservableProperty]
    public partial int TageNachFaelligkeit { get; set; }

    /// <summary>
    /// The fee defaults to a Money constructed from 0.
    /// </summary>
    [ObservableProperty]
    public partial Money Gebuehr { get; set; } = new Money(0);
}
