using System;

namespace PersonalRechnung.Services.Features;

/// <summary>
/// Persistierter Zustand der Testphase.
/// </summary>
/// <param name="TrialStartUtc">Beginn der Testphase.</param>
/// <param name="LastSeenUtc">Monoton wachsender, zuletzt gesehener Zeitpunkt.</param>
public sealed record TrialState(DateTimeOffset TrialStartUtc, DateTimeOffset LastSeenUtc);
