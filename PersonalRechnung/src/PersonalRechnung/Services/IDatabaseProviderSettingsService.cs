/*
 * Loads database provider settings and derives the SQLite file path from a given settings object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

public interface IDatabaseProviderSettingsService
{
    Task<DatabaseProviderSettings> LoadAsync(CancellationToken ct = default);

    string GetSqliteDbPath(DatabaseProviderSettings settings);
}
