using System;
using System.Text;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Deterministische Absicherung fuer den E-Rechnungs-Export:
/// Dateinamen-Bausatz und XML-1.0-Zeichenpruefung.
/// </summary>
/// <remarks>
/// <para>
/// Die Rechnungsnummer fliesst in den Dateinamen ein; ungueltige Dateinamenzeichen und Kontrollzeichen
/// werden durch '_' ersetzt (<see cref="DateiNameBasis"/>).
/// </para>
/// <para>
/// XML 1.0 verbietet die meisten Steuerzeichen (z. B. U+0007); <see cref="IstXml10Sicher"/> erkennt sie
/// vor dem Schreiben.
/// </para>
/// </remarks>
public static class En16931ExportSanitizer
{
    /// <summary>Max. Laenge der Dateinamen-Basis (ohne Endung).</summary>
    public const int MaxDateiNameLaenge = 80;

    /// <summary>
    /// These are the characters Windows rejects in file names. Control characters are handled
    /// separately by char.IsControl.
    /// </summary>
    private static readonly char[] UngueltigeDateiZeichen = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

    /// <summary>
    /// Erzeugt aus einer freien Dokumentennummer eine sichere Dateinamen-Basis.
    /// </summary>
    /// <param name="rechnungsnummer">Rechnungsnummer.</param>
    /// <returns><c>null</c>, wenn nach dem Bereinigen kein Dateiname uebrig bleibt.</returns>
    public static string? DateiNameBasis(string? rechnungsnummer)
    {
        // Null and whitespace-only numbers return null rather than an empty file name.
        var roh = rechnungsnummer?.Trim() ?? string.Empty;
        if (roh.Length == 0)
        {
            return null;
        }

        var sb = new StringBuilder(roh.Length);
        foreach (var zeichen in roh)
        {
            // Each forbidden or control character becomes exactly one '_', so the length is
            // unchanged. For example, "RE/17:3" becomes "RE_17_3".
            sb.Append(char.IsControl(zeichen) || Array.IndexOf(UngueltigeDateiZeichen, zeichen) >= 0
                ? '_'
                : zeichen);
        }

        // Windows entfernt Endpunkt/Endleerzeichen; dann entstuende ein anderer Name als geprueft.
        var basis = sb.ToString().Trim().TrimEnd('.', ' ');
        if (basis.Length == 0)
        {
            return null;
        }

        // The base is cut to 80 characters and trimmed again, because the cut can end on a dot or
        // a space.
        if (basis.Length > MaxDateiNameLaenge)
        {
            basis = basis[..MaxDateiNameLaenge].TrimEnd('.', ' ');
        }

        // The cut can still leave nothing, for example when the first 80 characters are all dots.
        return basis.Length == 0 ? null : basis;
    }

    /// <summary>
    /// Prueft, ob ein Text in XML 1.0 schreibbar ist. Tab/LF/CR sind erlaubt, sonstige Steuerzeichen nicht.
    /// </summary>
    public static bool IstXml10Sicher(string? wert)
    {
        // A null value writes nothing, so it counts as writable.
        if (wert is null)
        {
            return true;
        }

        foreach (var zeichen in wert)
        {
            // char.IsControl also counts U+007F to U+009F, so those characters are rejected as
            // well.
            if (char.IsControl(zeichen) && zeichen != '\t' && zeichen != '\n' && zeichen != '\r')
            {
                return false;
            }
        }

        return true;
    }
}
