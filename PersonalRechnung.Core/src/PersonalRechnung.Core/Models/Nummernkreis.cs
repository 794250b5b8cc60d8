using System;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Nummernkreis für Rechnungsnummern: Präfix-Jahr-laufende-Nummer (z. B. „R-2026-0007".)
/// 
/// Konfigurierbar:
/// - Name: Anzeigename (z. B. "R" für Ausgangsrechnungen)
/// - Präfix: Der Präfix-Teil (z. B. "R")
/// - Startwert: Der Zählerstand nach einer Jahresrücksetzung
/// - RuecksetzungJaehrlich: Ob der Zähler zu Anfang des Jahres auf Startwert zurückgesetzt wird
/// </summary>
public class Nummerkreis
{
    /// <summary>Eindeutiger Name des Nummernkreises (z. B. „R", „EG", „AG")</summary>
    public string Name { get; set; } = null!;

    /// <summary>Präfix für Rechnungsnummern (z. B. „R", „ER", „AR")</summary>
    public string Praefix { get; set; } = null!;

    /// <summary>Zählerstand nach einer Jahresrücksetzung</summary>
    public int Startwert { get; set; }

    /// <summary>Aktueller Nummernzählerstand</summary>
    public int AktuellerWert { get; set; }

    /// <summary>Format der generierten Nummer (z. B. „{Präfix}-{Jahr}-{Nummer:0000}")</summary>
    public string Format { get; set; } = "{Praefix}-{Jahr}-{Nummer:0000}";

    /// <summary>Nummer am Anfang des Jahres zurücksetzen?</summary>
    public bool RuecksetzungJaehrlich { get; set; }

    /// <summary>Aktuelles Jahr (für Jahresrücksetzung)</summary>
    public int Jahr { get; set; }

    /// <summary>Datum der letzten Nummernvergabe</summary>
    public DateTime LetzteVergabe { get; set; }

    /// <summary>Beschreibung/Bereich des Nummernkreises</summary>
    public string? Bereich { get; set; }

    /// <summary>Mandanten-Name</summary>
    public string? Mandant { get; set; }

    /// <summary>
    /// Vergibt die nächste Nummer.
    /// Gibt z. B. „R-2026-0007" zurück.
    /// </summary>
    public string VergibNummer()
    {
        // Jahresrücksetzung prüfen
        if (RuecksetzungJaehrlich && Jahr != DateTime.Now.Year)
        {
            // The counter is set to Startwert and then incremented, so the first number of a year
            // is Startwert + 1 (Startwert 0 gives "…-0001").
            AktuellerWert = Startwert;
            // Without yearly reset, Jahr keeps its stored value and goes into the number
            // unchanged.
            Jahr = DateTime.Now.Year;
        }

        // Every call changes the state, so calling it just to preview a number uses that number
        // up.
        AktuellerWert++;
        LetzteVergabe = DateTime.Now;

        // Only the exact tokens "{Praefix}", "{Jahr}" and "{Nummer:0000}" are replaced, and any
        // other token stays literal. "D4" pads to at least four digits: R, 2026, 7 gives
        // "R-2026-0007", and 12345 stays five digits.
        var nummer = Format
            .Replace("{Praefix}", Praefix)
            .Replace("{Jahr}", Jahr.ToString())
            .Replace("{Nummer:0000}", AktuellerWert.ToString("D4"));

        return nummer;
    }
}
