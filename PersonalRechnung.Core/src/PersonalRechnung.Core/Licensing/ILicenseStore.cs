/*
 * Persists the raw license text; LoadRawAsync returns null when none is stored.
 */
namespace PersonalRechnung.Core.Licensing;

public interface ILicenseStore
{
    Task SaveAsync(string rawLicense, CancellationToken ct = default);
    Task<string?> LoadRawAsync(CancellationToken ct = default);
    Task RemoveAsync(CancellationToken ct = default);
}
