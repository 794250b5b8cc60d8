/*
 * Pairs a license payload with its signature and models the outcome of checking a license.
 */
namespace PersonalRechnung.Core.Licensing;

public sealed record SignedLicenseEnvelope(string Payload, string Signature);

public sealed record LicenseStatus(bool IsValid, LicenseDocument? Document, string? Message)
{
    /// <summary>
    /// An invalid status never carries a document, while a valid one always does and has no
    /// message.
    /// </summary>
    public static LicenseStatus Invalid(string? message = null)
        => new(false, null, message);
    public static LicenseStatus Valid(LicenseDocument document)
        => new(true, document, null);
}
