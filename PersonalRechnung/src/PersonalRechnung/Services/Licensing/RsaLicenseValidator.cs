/*
 * Checks a license given as JSON that holds a base64 payload and a base64 signature. The signature
 * is verified with RSA, SHA-256 and PKCS#1 v1.5 padding over the decoded payload bytes. Only then
 * is the payload read as a LicenseDocument, followed by the structure, app version range and
 * validity window checks in that order. The first failing step returns an invalid status with a
 * German message, and only a license that passes every step is valid. Environment variables can
 * replace the public key and the current app version.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Licensing;

/// <summary>
/// Public key is embedded for secure distribution.
/// Keep private signing key only on the vendor/licensing system.
/// </summary>
public sealed class RsaLicenseValidator : ILicenseValidator
{
    private const string PublicKeyPemLiteral = """
-----BEGIN RSA PUBLIC KEY-----
MIIBCgKCAQEAz+v1jEE3ampqkhWiNNJGTGtYzX4K3z1/OC0wLqQErpU4x7vhRaRY
3ztDmvWPV0EBoGUQyYdNPUui1bYm0B5UhG0Ok5Z3KToyr3gtXWMHCDqiMFAvgstE
ONt8OQmNXtr4yU5z6bNKQODF+qeACeg1VzrgUg4eW3LfpGGPRm95pl6dx5k/ddAA
OU+nJ9/Jz4dHg7miFbpXSzeDD2BMmcRv6i8H0dMf38RJoUnEIJX8D4XIzENQU3si
W91gJaemNq793dqvV+ybLHTkKKBW/Bq4TPubqng9KPOMGmt1/WEY0adsqOKilTmW
sOgfAoAo6LNH2aPVyOlzjcWCNslyfEPkWQIDAQAB
-----END RSA PUBLIC KEY-----
""";

    /// <summary>
    /// Property names match case-insensitively, both for the envelope and for the payload document.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public LicenseStatus Validate(string rawLicense, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(rawLicense))
            return LicenseStatus.Invalid("Lizenzinhalt ist leer.");

        SignedLicenseEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedLicenseEnvelope>(rawLicense, JsonOptions);
        }
        catch (Exception ex)
        {
            return LicenseStatus.Invalid("Lizenzformat ungültig: " + ex.Message);
        }

        // Deserializing the JSON literal null gives a null envelope, which is rejected here along
        // with blank payload or signature fields.
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature))
            return LicenseStatus.Invalid("Lizenz-Payload oder Signatur fehlt.");

        // The payload is parsed only after the signature over its bytes checks out, so unsigned
        // content never reaches the document checks.
        if (!TryVerifySignature(envelope.Payload, envelope.Signature, out var verificationError))
            return LicenseStatus.Invalid(verificationError ?? "Lizenzsignatur ungültig.");

        LicenseDocument? document;
        try
        {
            var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload));
            document = JsonSerializer.Deserialize<LicenseDocument>(payloadJson, JsonOptions);
        }
        catch (Exception ex)
        {
            return LicenseStatus.Invalid("Lizenz-Payload ungültig: " + ex.Message);
        }

        if (document is null)
            return LicenseStatus.Invalid("Lizenzdaten konnten nicht gelesen werden.");

        var structuralError = ValidateStructure(document);
        if (structuralError is not null)
            return LicenseStatus.Invalid(structuralError);

        var versionError = ValidateAppVersion(document);
        if (versionError is not null)
            return LicenseStatus.Invalid(versionError);

        // Both ends of the window count as valid. With ValidToUtc equal to nowUtc, neither
        // comparison fails.
        if (nowUtc < document.ValidFromUtc)
            return LicenseStatus.Invalid("Lizenz ist noch nicht gültig.");

        if (nowUtc > document.ValidToUtc)
            return LicenseStatus.Invalid("Lizenz ist abgelaufen.");

        return LicenseStatus.Valid(document);
    }

    /// <summary>
    /// Returns the first structural problem as a message, or null when the document passes. An
    /// empty feature list is allowed, but a null list or blank entries are not.
    /// </summary>
    private static string? ValidateStructure(LicenseDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.LicenseId))
            return "LicenseId fehlt.";

        if (document.LicensedUser is null
            || string.IsNullOrWhiteSpace(document.LicensedUser.DisplayName)
            || string.IsNullOrWhiteSpace(document.LicensedUser.UserId))
            return "Lizenznutzer ist unvollständig.";

        if (string.IsNullOrWhiteSpace(document.LicensedUser.EmailEncrypted)
            && string.IsNullOrWhiteSpace(document.LicensedUser.EmailHash))
            return "Geschützte Kunden-E-Mail fehlt (EmailEncrypted oder EmailHash).";

        // A purchase date left at default, which is what a missing JSON property yields, counts as
        // absent. The purchase date must also not lie after ValidFromUtc.
        if (document.PurchaseDateUtc == default)
            return "Kaufdatum fehlt.";

        if (document.PurchaseDateUtc > document.ValidFromUtc)
            return "Kaufdatum liegt nach dem Lizenzbeginn.";

        // The period must have a positive length, so a ValidToUtc equal to ValidFromUtc is
        // rejected.
        if (document.ValidToUtc <= document.ValidFromUtc)
            return "Lizenzzeitraum ist ungültig.";

        if (document.Features is null)
            return "Featureliste fehlt.";

        if (document.Features.Any(string.IsNullOrWhiteSpace))
            return "Featureliste enthält leere Einträge.";

        return null;
    }

    /// <summary>
    /// A missing range, or a blank bound, means no limit on that side. The whole check is skipped
    /// when no current version can be found.
    /// </summary>
    private static string? ValidateAppVersion(LicenseDocument document)
    {
        var versionRange = document.AppVersionRange;
        if (versionRange is null)
            return null;

        if (!TryParseVersion(versionRange.MinAppVersion, out var minVersion, out var minError))
            return minError;

        if (!TryParseVersion(versionRange.MaxAppVersion, out var maxVersion, out var maxError))
            return maxError;

        if (minVersion is not null && maxVersion is not null && minVersion > maxVersion)
            return "App-Version-Bereich ist ungültig (min > max).";

        var currentVersion = ResolveCurrentAppVersion();
        if (currentVersion is null)
            return null;

        if (minVersion is not null && currentVersion < minVersion)
            return $"Lizenz gilt erst ab App-Version {minVersion}.";

        if (maxVersion is not null && currentVersion > maxVersion)
            return $"Lizenz gilt nur bis App-Version {maxVersion}.";

        return null;
    }

    /// <summary>
    /// Returns true with a null version for blank input. Returns false with a message for text that
    /// Version.TryParse rejects, such as a single number like 1.
    /// </summary>
    private static bool TryParseVersion(string? raw, out Version? version, out string? error)
    {
        version = null;
        error = null;

        if (string.IsNullOrWhiteSpace(raw))
            return true;

        if (Version.TryParse(raw, out var parsed))
        {
            version = parsed;
            return true;
        }

        error = $"Ungültiges Versionsformat '{raw}' in der Lizenz.";
        return false;
    }

    private static Version? ResolveCurrentAppVersion()
    {
        // An override that is blank or does not parse is ignored, and the entry assembly version
        // is used instead. Without an entry assembly the result is null.
        var overrideVersion = Environment.GetEnvironmentVariable("PERSONALRECHNUNG_LICENSE_APP_VERSION");
        if (!string.IsNullOrWhiteSpace(overrideVersion) && Version.TryParse(overrideVersion, out var parsed))
            return parsed;

        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
    }

    /// <summary>
    /// Any exception, including bad base64 or an unreadable PEM, becomes a false result with the
    /// exception text in the error.
    /// </summary>
    private static bool TryVerifySignature(string payloadBase64, string signatureBase64, out string? error)
    {
        error = null;
        try
        {
            var pem = ResolvePublicKeyPem();
            if (string.IsNullOrWhiteSpace(pem))
            {
                error = "Kein öffentlicher Lizenzschlüssel konfiguriert.";
                return false;
            }

            var payloadBytes = Convert.FromBase64String(payloadBase64);
            var signatureBytes = Convert.FromBase64String(signatureBase64);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(pem.AsSpan());
            var verified = rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!verified)
                error = "Signaturprüfung fehlgeschlagen.";
            return verified;
        }
        catch (Exception ex)
        {
            error = "Signaturprüfung fehlgeschlagen: " + ex.Message;
            return false;
        }
    }

    private static string ResolvePublicKeyPem()
    {
        // A non-blank value of this variable replaces the embedded key entirely.
        var fromEnv = Environment.GetEnvironmentVariable("PERSONALRECHNUNG_LICENSE_PUBLIC_KEY_PEM");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            return fromEnv;

        return PublicKeyPemLiteral;
    }
}
