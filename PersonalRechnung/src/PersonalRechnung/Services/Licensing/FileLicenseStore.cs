/*
 * Keeps the raw license text in license.json in the app data folder. Saving overwrites the file,
 * loading returns null when it is absent, and removal renames it instead of deleting it.
 */
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Licensing;

public sealed class FileLicenseStore : ILicenseStore
{
    private readonly string _licensePath;

    public FileLicenseStore()
    {
        var dataFolder = AppStoragePaths.GetDataFolder();
        _licensePath = Path.Combine(dataFolder, "license.json");
    }

    public async Task SaveAsync(string rawLicense, CancellationToken ct = default)
    {
        await File.WriteAllTextAsync(_licensePath, rawLicense, ct).ConfigureAwait(false);
    }

    public async Task<string?> LoadRawAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_licensePath))
            return null;

        return await File.ReadAllTextAsync(_licensePath, ct).ConfigureAwait(false);
    }

    public Task RemoveAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_licensePath))
            return Task.CompletedTask;

        // The suffix is .entfernt- plus the UTC time to the millisecond, so repeated removals
        // leave separate archived copies.
        var archived = $"{_licensePath}.entfernt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
        File.Move(_licensePath, archived);
        return Task.CompletedTask;
    }
}
