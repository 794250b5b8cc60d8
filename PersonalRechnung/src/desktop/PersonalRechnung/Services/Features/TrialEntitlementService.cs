using System;
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Features;

/// <summary>
/// Loest die wirksame <see cref="AppEdition"/> fuer eine Anwendungsinstanz auf.
/// </summary>
/// <remarks>
/// Aufloesung <see cref="Resolve(LicenseStatus)"/>: gueltige Lizenz -> <see cref="AppEditionParser.Parse"/>(license.Edition);
/// sonst <see cref="ResolveTrial"/>.
///
/// Trial: Beim ersten Aufruf ohne Trial-Zustand wird die Testphase gestartet (<see cref="AppEdition.Pro"/>),
/// solange sie laeuft; danach <see cref="AppEdition.Frei"/>. Der Trial-Start wird nie zurueckgesetzt.
///
/// Zeit: alle Zeitzugriffe ueber <see cref="TimeProvider"/>. LastSeen waechst monoton (neuestes bekanntes
/// Datum); eine zurueckgestellte Uhr verlaengert die Testphase nicht.
/// </remarks>
public sealed class TrialEntitlementService
{
    /// <summary>
    /// Standarddauer der Testphase (30 Tage).
    /// </summary>
    public static readonly TimeSpan DefaultTrialDuration = TimeSpan.FromDays(30);

    private readonly ITrialStore _store;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _trialDuration;

    /// <summary>Cache des Trial-Zustands; beim ersten Zugriff aus dem Store geladen.</summary>
    private TrialState? _cache;

    /// <summary>
    /// Initialisiert den Dienst.
    /// </summary>
    /// <param name="store">Persistenz des Trial-Zustands.</param>
    /// <param name="clock">Zeitquelle (Tests); null = <see cref="TimeProvider.System"/>.</param>
    /// <param name="trialDuration">Trial-Laufzeit; null = <see cref="DefaultTrialDuration"/>.</param>
    public TrialEntitlementService(ITrialStore store, TimeProvider? clock = null, TimeSpan? trialDuration = null)
    {
        _store = store;
        _clock = clock ?? TimeProvider.System;
        _trialDuration = trialDuration ?? DefaultTrialDuration;
    }

    /// <summary>
    /// Loest die Edition auf: gueltige Lizenz mit Dokument gewinnt, sonst Trial-Logik.
    /// </summary>
    public AppEdition Resolve(LicenseStatus license)
    {
        // A valid status without a document falls through to the trial logic.
        if (license.IsValid && license.Document is { } document)
        {
            return AppEditionParser.Parse(document.Edition);
        }

        return ResolveTrial();
    }

    /// <summary>
    /// Trial-Aufloesung ohne Lizenz: <see cref="AppEdition.Pro"/> waehrend der Testphase, sonst <see cref="AppEdition.Frei"/>.
    /// </summary>
    public AppEdition ResolveTrial()
    {
        var now = _clock.GetUtcNow();
        // The store is read at most once after a state is cached. Later changes to the file are
        // not seen by this instance.
        var state = _cache ??= _store.Load();

        if (state is null)
        {
            // Erster Aufruf ohne Trial-Zustand: Testphase ab 'jetzt' starten.
            var started = new TrialState(TrialStartUtc: now, LastSeenUtc: now);
            // The cache is set before saving, so if the save fails the trial still holds for this
            // instance. The next process would start a new one.
            _cache = started;
            _store.Save(started);
            return AppEdition.Pro;
        }

        // LastSeen waechst monoton; 'jetzt' zurueckgedreht => LastSeen gewinnt.
        var effectiveNow = now > state.LastSeenUtc ? now : state.LastSeenUtc;
        // The state is written only when time has moved forward, not on every call.
        if (effectiveNow != state.LastSeenUtc)
        {
            var advanced = state with { LastSeenUtc = effectiveNow };
            _cache = advanced;
            _store.Save(advanced);
        }

        // The end is always counted from the unchanged start. With 30 days, the edition is Pro
        // until day 30 and Frei at exactly day 30.
        var trialEnd = state.TrialStartUtc + _trialDuration;
        // effectiveNow never falls below LastSeen, so turning the clock back after expiry still
        // yields Frei.
        return effectiveNow < trialEnd ? AppEdition.Pro : AppEdition.Frei;
    }
}
