/*
 * Contract for reading, importing and removing the current license, each returning the resulting
 * status.
 */
namespace PersonalRechnung.Core.Licensing;

public interface ILicenseService
{
    LicenseStatus CurrentStatus { get; }
    Task<LicenseStatus> GetStatusAsync(CancellationToken ct = default);
    Task<LicenseStatus> ImportAsync(string rawLicense, CancellationToken ct = default);
    Task<LicenseStatus> RemoveAsync(CancellationToken ct = default);
}
