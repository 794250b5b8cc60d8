namespace PersonalRechnung.Services;

/// <summary>
/// Aktuell is zero, so an uninitialized value reads as up to date, not as NichtMoeglich.
/// </summary>
public enum DatabaseUpgradeKind
{
    /// <summary>Keine ausstehenden Schema-Änderungen.</summary>
    Aktuell = 0,

    /// <summary>Datenbank existierte noch nicht und wurde neu angelegt.</summary>
    NeuAngelegt = 1,

    /// <summary>Ausstehende Migrations wurden angewendet.</summary>
    Aktualisiert = 2,

    /// <summary>Schema wurde ausgerichtet und als baselined markiert.</summary>
    AusgerichtetUndBaseline = 3,

    /// <summary>Aktualisierung nicht möglich.</summary>
    NichtMoeglich = 4
}
