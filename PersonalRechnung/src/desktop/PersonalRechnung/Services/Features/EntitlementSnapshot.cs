using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PersonalRechnung.Services.Features;

/// <summary>
/// Unveraenderlicher Read-only-Schnappschuss der Entitlement-Dateien fuer
/// <see cref="EntitlementUpgradeRegel"/>.
/// </summary>
/// <remarks>
/// Der Schnappschuss liest den Zustand ausschliesslich lesend, ohne die Dateien anzulegen oder abzuaendern.
/// </remarks>
public sealed record EntitlementSnapshot(
    bool FeaturesDateiVorhanden,
    AppEdition? Edition,
    bool TrialDateiVorhanden,
    DateTimeOffset? TrialStartUtc,
    DateTimeOffset? LastSeenUtc,
    bool LizenzDateiVorhanden,
    string? LizenzKennung,
    DateTimeOffset ErfasstUtc)
{
    /// <summary>Name der Editionsdatei.</summary>
    public const string FeaturesDateiName = "features.json";

    /// <summary>Name der Trial-Datei.</summary>
    public const string TrialDateiName = "trial.json";

    /// <summary>Name der Lizenzdatei.</summary>
    public const string LizenzDateiName = "license.json";

    /// <summary>
    /// Liest den Zustand im Datenordner. Fehlen Dateien oder sind sie unlesbar, ist ihre Feldgruppe leer.
    /// </summary>
    public static EntitlementSnapshot Lesen(string datenOrdner)
    {
        // The folder is only read, never created.
        var featuresPfad = Path.Combine(datenOrdner, FeaturesDateiName);
        var trialPfad = Path.Combine(datenOrdner, TrialDateiName);
        var lizenzPfad = Path.Combine(datenOrdner, LizenzDateiName);

        AppEdition? edition = null;
        if (File.Exists(featuresPfad))
        {
            try
            {
                // Only JsonException is caught here. I/O errors while reading reach the caller.
                using var doc = JsonDocument.Parse(File.ReadAllText(featuresPfad));
                // Edition stays null when the property is missing, is not a string or is blank, so
                // Parse never receives a blank value.
                if (doc.RootElement.TryGetProperty("Edition", out var eigenschaft)
                    && eigenschaft.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(eigenschaft.GetString()))
                {
                    edition = AppEditionParser.Parse(eigenschaft.GetString());
                }
            }
            catch (JsonException)
            {
                // Eine unlesbare Datei liefert keine Edition.
            }
        }

        DateTimeOffset? trialStart = null, lastSeen = null;
        if (File.Exists(trialPfad))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(trialPfad));
                // Property names come from nameof on TrialState, so they follow the record that
                // FileTrialStore serializes under its default names.
                trialStart = LeseZeit(doc.RootElement, nameof(Features.TrialState.TrialStartUtc));
                // Each timestamp is read on its own. A bad value leaves only that field null.
                lastSeen = LeseZeit(doc.RootElement, nameof(Features.TrialState.LastSeenUtc));
            }
            catch (JsonException)
            {
            }
        }

        string? lizenzKennung = null;
        if (File.Exists(lizenzPfad))
        {
            // Only a hash prefix of the license content is stored, never the content itself.
            lizenzKennung = Kennung(File.ReadAllText(lizenzPfad));
        }

        // Presence and content are separate fields. A file that exists but cannot be parsed gives
        // true with null data.
        return new EntitlementSnapshot(
            File.Exists(featuresPfad),
            edition,
            File.Exists(trialPfad),
            trialStart,
            lastSeen,
            File.Exists(lizenzPfad),
            lizenzKennung,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A missing, non-string or unparseable value yields null.
    /// </summary>
    private static DateTimeOffset? LeseZeit(JsonElement element, string name)
        => element.TryGetProperty(name, out var eigenschaft)
           && eigenschaft.ValueKind == JsonValueKind.String
           && DateTimeOffset.TryParse(eigenschaft.GetString(), out var wert)
            ? wert
            : null;

    /// <summary>
    /// Kurze, stabile Kennung fuer einen Dateiinhalt (SHA-256, erste 16 Hex-Zeichen) - damit ein
    /// Bericht niemals den Lizenz-Token selbst wiedergibt.
    /// </summary>
    private static string Kennung(string inhalt)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inhalt)))[..16].ToLowerInvariant();
}
