/*
 * Immutable records describe a database upgrade: a schema comparison, the plan built from it, and
 * the outcome of running it. The plan embeds the comparison and the result embeds the plan, so a
 * caller reads the success state together with what was planned.
 */
using System.Collections.Generic;

namespace PersonalRechnung.Services;

/// <summary>Erkannte Abweichungen zwischen realem Datenbankschema und EF-Modell.</summary>
public sealed record SchemaDelta(
    IReadOnlyList<string> FehlendeTabellen,
    IReadOnlyList<string> FehlendeSpalten,
    IReadOnlyList<string> FehlendeIndizes,
    IReadOnlyList<string> GeaenderteSpalten,
    IReadOnlyList<string> DoppelteNummern)
{
    /// <summary>
    /// True only when all five lists are empty, so a single duplicate number is enough to make the
    /// delta non-empty.
    /// </summary>
    public bool IstLeer => FehlendeTabellen.Count == 0
        && FehlendeSpalten.Count == 0
        && FehlendeIndizes.Count == 0
        && GeaenderteSpalten.Count == 0
        && DoppelteNummern.Count == 0;
}

/// <summary>Was das Upgrade tun würde – ohne etwas zu verändern.</summary>
public sealed record DatabaseUpgradePlan(
    DatabaseUpgradeKind Art,
    string DatenbankPfad,
    IReadOnlyList<string> MigrationenFuerHistorie,
    IReadOnlyList<string> MigrationenAnzuwenden,
    IReadOnlyList<string> VeralteteHistorieEintraege,
    SchemaDelta Delta,
    string Hinweis,
    IReadOnlyList<string> Protokoll);

/// <summary>Ergebnis eines (versuchten) Upgrades.</summary>
public sealed record DatabaseUpgradeResult(
    DatabaseUpgradePlan Plan,
    string? Sicherung,
    string? Fehler)
{
    /// <summary>
    /// Both conditions must hold: a plan of kind NichtMoeglich counts as failed even when Fehler is
    /// null.
    /// </summary>
    public bool Erfolgreich => Fehler is null && Plan.Art != DatabaseUpgradeKind.NichtMoeglich;
}
