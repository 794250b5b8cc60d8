namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Only Valid and Invalid are verdicts on the file. NotConfigured and ToolError mean no external
/// result exists.
/// </summary>
public enum XRechnungValidationStatus
{
    /// <summary>Kein Validator konfiguriert — externe Validierung wird übersprungen (optional).</summary>
    NotConfigured,

    /// <summary>Externer Validator hat die Datei als gueltig bestaetigt.</summary>
    Valid,

    /// <summary>Externer Validator meldet Schema-/Regelfehler.</summary>
    Invalid,

    /// <summary>Externer Validator konnte nicht ausgefuehrt werden.</summary>
    ToolError
}
