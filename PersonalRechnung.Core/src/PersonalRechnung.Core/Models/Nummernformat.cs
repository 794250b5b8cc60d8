using System;
using System.Collections.Generic;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Nummern-Schema „{Präfix}-{Jahr}-{NNNN}":
/// Kunden <c>K-YYYY-NNNN</c>, Artikelnummern <c>A-YYYY-NNNN</c>.
/// Jahresgesteuert mit je eigener laufender Nummer pro Präfix und Jahr.
/// </summary>
public static class Nummernformat
{
    public const string Kunde = "K";
    public const string Artikel = "A";

    /// <summary>Baut „{Präfix}-{Jahr}-{NNNN}".</summary>
    public static string Baue(string praefix, int jahr, int nummer)
        => $"{praefix}-{jahr:D4}-{nummer:D4}";

    /// <summary>
    /// Nächste freie laufende Nummer für Präfix + Jahr aus bestehenden
    /// Werten (z. B. vorhandene Artikelnummern) — 1, wenn keiner passt.
    /// </summary>
    public static int NaechsteNummer(IEnumerable<string> vorhandene, string praefix, int jahr)
    {
        var hoechste = 0;
        foreach (var wert in vorhandene)
            if (TryParse(wert, praefix, jahr, out var n) && n > hoechste)
                hoechste = n;
        // Highest match plus one, so gaps are never refilled: "A-2026-0003" and "A-2026-0010" for
        // A/2026 give 11.
        return hoechste + 1;
    }

    /// <summary>
    /// Zerlegt „{Präfix}-{Jahr}-{NNNN}" — false bei anderem Präfix, anderem Jahr
    /// oder fremdem Format.
    /// </summary>
    public static bool TryParse(string? wert, string praefix, int jahr, out int nummer)
    {
        nummer = 0;
        if (string.IsNullOrWhiteSpace(wert)) return false;
        // A prefix that contains '-' never matches, because the split then yields more than three
        // parts.
        var teile = wert.Trim().Split('-');
        if (teile.Length != 3) return false;
        // Case-insensitive, so "k-2026-0001" counts for prefix "K".
        if (!string.Equals(teile[0], praefix, StringComparison.OrdinalIgnoreCase)) return false;
        if (!int.TryParse(teile[1], out var j) || j != jahr) return false;
        // Zero and negative numbers are rejected, while more than four digits are accepted
        // ("A-2026-12345" gives 12345).
        return int.TryParse(teile[2], out nummer) && nummer > 0;
    }
}
