namespace PersonalRechnung.Services;

/// <summary>
/// Datenbankanbieter-Einstellungen. Standard: SQLite im Datenordner.
/// </summary>
public sealed class DatabaseProviderSettings
{
    /// <summary>
    /// Properties absent from database.json keep these initial values.
    /// </summary>
    public DatabaseProviderType Provider { get; set; } = DatabaseProviderType.Sqlite;

    /// <summary>Nur für <see cref="DatabaseProviderType.SqlServer"/>.</summary>
    public string SqlServerConnectionString { get; set; } = string.Empty;

    /// <summary>Datenbank beim Start vorwärmen.</summary>
    public bool WarmUpEnabled { get; set; } = true;
}
