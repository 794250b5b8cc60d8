/*
 * Turns raw license text into a status, checked against a given time.
 */
namespace PersonalRechnung.Core.Licensing;

public interface ILicenseValidator
{
    LicenseStatus Validate(string rawLicense, DateTimeOffset nowUtc);
}
