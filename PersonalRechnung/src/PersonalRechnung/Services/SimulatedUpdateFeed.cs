using System.Text.Json;

namespace PersonalRechnung.Services;

/// <summary>
/// Interpretiert den simulierten Update-Kanal: liest den JSON-Eintrag und entscheidet,
/// ob die hinterlegte Version neuer ist als die laufende.
/// </summary>
public static class SimulatedUpdateFeed
{
    /// <summary>
    /// Case-insensitive, so a "version" key fills Version.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Liest einen Update-Eintrag aus JSON. Leeres oder nicht lesbares JSON → null.
    /// </summary>
    public static SimulatedFeedEntry? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // A JSON literal null also yields null here, same as unreadable input.
            return JsonSerializer.Deserialize<SimulatedFeedEntry>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True, wenn die Feed-Version größer ist als die laufende Version. Nicht parsbare
    /// Versionen → false (Schutz vor falschem "Update verfügbar"-Hinweis).
    /// </summary>
    public static bool IsNewerVersion(string? feedVersion, string? currentVersion)
    {
        if (!TryParseVersion(feedVersion, out var feed) || !TryParseVersion(currentVersion, out var current))
        {
            return false;
        }

        // Unset parts count lower, so "1.2.0" is newer than "1.2".
        return feed > current;
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Führendes "v"/"V" toleriert: "v0.9.3" → 0.9.3.
        var trimmed = value.Trim();
        if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
        {
            trimmed = trimmed[1..];
        }

        // The out value is replaced only on success; on failure it stays 0.0.
        return Version.TryParse(trimmed, out var parsed) && parsed is not null
            && (version = parsed) is not null;
    }
}
