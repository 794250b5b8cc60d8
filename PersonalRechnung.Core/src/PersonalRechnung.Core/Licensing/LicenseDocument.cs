/*
 * Data carried inside a license: holder, validity window, edition, feature keys, issuer and an
 * optional app version range.
 */
namespace PersonalRechnung.Core.Licensing;

public sealed record LicensedUser(
    string DisplayName,
    string UserId,
    string? EmailEncrypted = null,
    string? EmailHash = null);

/// <summary>
/// Either bound may be null, and both default to null.
/// </summary>
public sealed record LicenseAppVersionRange(
    string? MinAppVersion = null,
    string? MaxAppVersion = null);

public sealed record LicenseDocument(
    string LicenseId,
    LicensedUser LicensedUser,
    DateTimeOffset PurchaseDateUtc,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset ValidToUtc,
    string Edition,
    IReadOnlyCollection<string> Features,
    DateTimeOffset IssuedAtUtc,
    string Issuer,
    LicenseAppVersionRange? AppVersionRange = null);
