using System;
using System.Collections.Generic;

namespace PersonalRechnung.Services.Features;

/// <summary>
/// Nachweisbare Regel: Ein Paket-Upgrade darf den Entitlement-Zustand im Datenordner weder senken
/// noch Entitlement-Dateien verlieren.
/// </summary>
/// <remarks>
/// Die Regel prueft: keine Datei verschwindet, die Edition sinkt nicht, der Trial-Start wird nicht
/// verschoben, die Restlaufzeit wird nicht verkuerzt und der Lizenz-Token bleibt unveraendert.
/// </remarks>
public static class EntitlementUpgradeRegel
{
    /// <summary>Toleranz, um die die Trial-Restlaufzeit ein Upgrade ueberleben darf, ohne verkuerzt zu gelten.</summary>
    public const int StandardToleranzSekunden = 300;

    /// <summary>Dauer der Testphase - Vertrag von <see cref="TrialEntitlementService.DefaultTrialDuration"/>.</summary>
    public static TimeSpan TrialDauer => TrialEntitlementService.DefaultTrialDuration;

    /// <summary>
    /// Prueft einen Zustand vor einem Upgrade gegen den Zustand danach.
    /// </summary>
    /// <returns>Leere Liste = die Regel ist eingehalten; sonst je Verstoss eine verstaendliche Beschreibung.</returns>
    /// <remarks>
    /// Reiner Vergleich (Edition-Rang, Trial-Start, Restlaufzeit, Datei-Vorhandensein,
    /// Lizenz-Kennung-Gleichheit) - kein Seiteneffekt, keine Datei-Aenderung.
    /// </remarks>
    public static IReadOnlyList<string> Pruefe(
        EntitlementSnapshot vorher, EntitlementSnapshot nachher,
        int toleranzSekunden = StandardToleranzSekunden)
    {
        // Every check runs, so one call reports all violations rather than the first.
        var verstoesse = new List<string>();

        if (vorher.FeaturesDateiVorhanden && !nachher.FeaturesDateiVorhanden)
        {
            verstoesse.Add("Editionsdatei features.json fehlt nach dem Upgrade (Edition faellt auf die Vorgabe zurueck).");
        }

        // Null or unknown editions rank -1. Pro (2) to unreadable (-1) therefore counts as a drop,
        // while unknown to Frei does not.
        if (Rang(nachher.Edition) < Rang(vorher.Edition))
        {
            verstoesse.Add($"Edition sinkt durch das Upgrade: {Bezeichnung(vorher.Edition)} -> {Bezeichnung(nachher.Edition)}.");
        }

        if (vorher.TrialDateiVorhanden && !nachher.TrialDateiVorhanden)
        {
            verstoesse.Add("Trial-Zustand trial.json fehlt nach dem Upgrade (Trial waere erneut startbar).");
        }

        // The start is compared only when both snapshots have one. A lost start counts only
        // through the missing-file check.
        if (vorher.TrialStartUtc is { } startVorher && nachher.TrialStartUtc is { } startNachher
            && startVorher != startNachher)
        {
            verstoesse.Add($"Trial-Start verschoben: {startVorher:O} -> {startNachher:O}.");
        }

        // The tolerance absorbs the time between the two snapshots. With 300 s, 10 days before and
        // 10 days minus 4 minutes after passes, while minus 6 minutes is reported. A negative
        // tolerance is clamped to zero.
        if (Restlaufzeit(vorher) is { } restVorher && Restlaufzeit(nachher) is { } restNachher)
        {
            var toleranz = TimeSpan.FromSeconds(Math.Max(0, toleranzSekunden));
            if (restNachher + toleranz < restVorher)
            {
                verstoesse.Add(
                    $"Trial-Restlaufzeit verkuerzt: {restVorher.TotalDays:F1} Tage -> {restNachher.TotalDays:F1} Tage " +
                    $"(mehr als die Toleranz von {toleranz.TotalMinutes:F0} Minuten).");
            }
        }

        if (vorher.LizenzDateiVorhanden && !nachher.LizenzDateiVorhanden)
        {
            verstoesse.Add("Lizenzdatei license.json fehlt nach dem Upgrade (Kunde muesste neu freischalten).");
        }

        // The identifiers are compared only when both are present. A deleted file is reported by
        // the check above.
        if (vorher.LizenzKennung is { Length: > 0 } kennungVorher
            && nachher.LizenzKennung is { Length: > 0 } kennungNachher
            && !string.Equals(kennungVorher, kennungNachher, StringComparison.Ordinal))
        {
            verstoesse.Add("Lizenz-Token wurde durch das Upgrade veraendert.");
        }

        return verstoesse;
    }

    /// <summary>
    /// Verbleibende Testphase: null ohne Trial-Start, null Tage nach Ablauf zum Erfassungszeitpunkt,
    /// sonst Ende der Testphase minus neuestem bekanntem Zeitpunkt.
    /// </summary>
    private static TimeSpan? Restlaufzeit(EntitlementSnapshot zustand)
    {
        // Without a start there is nothing to compare, so the rest check is skipped.
        if (zustand.TrialStartUtc is not { } start)
        {
            return null;
        }

        var ende = start + TrialDauer;
        // Once the trial has ended at capture time, the remaining time is zero regardless of
        // LastSeen.
        if (zustand.ErfasstUtc > ende)
        {
            return TimeSpan.Zero;
        }

        // Wie TrialEntitlementService.ResolveTrial: Das jeweils neueste bekannte Datum zaehlt.
        var bekannteZeit = start;
        if (zustand.LastSeenUtc is { } lastSeen && lastSeen > bekannteZeit)
        {
            bekannteZeit = lastSeen;
        }

        // Example: start on day 0, 30 days duration and LastSeen on day 12 gives 18 days. The
        // result is clamped to zero if LastSeen lies past the end.
        var rest = ende - bekannteZeit;
        return rest > TimeSpan.Zero ? rest : TimeSpan.Zero;
    }

    /// <summary>
    /// This order defines what counts as sinking. An edition not listed here ranks -1.
    /// </summary>
    private static int Rang(AppEdition? edition) => edition switch
    {
        AppEdition.Frei => 0,
        AppEdition.Basis => 1,
        AppEdition.Pro => 2,
        _ => -1,
    };

    private static string Bezeichnung(AppEdition? edition)
        => edition is { } wert ? AppEditionInfo.DisplayName(wert) : "(unbekannt)";
}
