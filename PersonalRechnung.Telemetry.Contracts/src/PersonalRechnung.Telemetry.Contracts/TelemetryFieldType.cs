namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>Vorschrift eines Feldwerts.</summary>
public enum TelemetryFieldType
{
    /// <summary>Kurzer Bezeichner aus [a-z][a-z0-9_.], höchstens 32 Zeichen.</summary>
    Id,

    /// <summary>Genau "true" oder "false".</summary>
    Bool,

    /// <summary>Nicht-negative Anzahl, bis zu 7 Ziffern.</summary>
    Ms,

    /// <summary>Nicht-negative Anzahl, bis zu 7 Ziffern.</summary>
    Count,

    /// <summary>Versionszeichenfolge mit bis zu vier numerischen Gruppen.</summary>
    Version,

    /// <summary>Muss in der erlaubten Liste des Felds enthalten sein.</summary>
    Enum
}
