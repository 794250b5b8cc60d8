using System;
using System.Collections.Generic;
using PersonalRechnung.Core.Models;
using s2industries.ZUGFeRD;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Ordnet freie Einheiten-Texte UN/ECE-Einheitencodes zu.
/// </summary>
/// <remarks>
/// Die Rechnung speichert die Einheit als freien Text (<see cref="Position.Einheit"/>); die E-Rechnung
/// verlangt einen UN/ECE-Code. Die Suche ist unabhaengig von Gross-/Kleinschreibung; unbekannte oder
/// leere Einheiten fallen auf <see cref="Einheit.Stueck"/> zurueck.
/// </remarks>
public static class En16931Einheiten
{
    /// <summary>
    /// Code fuer eine freie Einheit: zugeordneter UN/ECE-Code, sonst der Default <see cref="Einheit.Stueck"/>.
    /// </summary>
    public static QuantityCodes CodeFuer(string einheit)
    {
        // Null, empty and whitespace-only input all map to Stueck, so a position without a unit
        // never fails the export.
        if (string.IsNullOrWhiteSpace(einheit))
        {
            return Einheit.Stueck;
        }

        // Trimming lets " Stk " find "stk", and the OrdinalIgnoreCase comparer also matches "STK".
        // Text with no entry falls back to Stueck instead of failing.
        return Mapping.TryGetValue(einheit.Trim(), out var code) ? code : Einheit.Stueck;
    }

    /// <summary>
    /// The initializer uses indexer syntax, so a key that repeats under case-insensitive comparison
    /// silently overwrites the earlier entry instead of throwing. Short keys are taken literally:
    /// "m" is Meter, "t" is Tonne and "min" is Minute.
    /// </summary>
    private static readonly Dictionary<string, QuantityCodes> Mapping
        = new(StringComparer.OrdinalIgnoreCase)
        {
            // Stueckzahl
            ["stück"] = Einheit.Stueck,
            ["stk"] = Einheit.Stueck,
            ["stk."] = Einheit.Stueck,
            ["stueck"] = Einheit.Stueck,
            ["st"] = Einheit.Stueck,
            ["pcs"] = Einheit.Stueck,
            ["piece"] = Einheit.Stueck,

            // Zeit
            ["h"] = Einheit.Stunde,
            ["std"] = Einheit.Stunde,
            ["std."] = Einheit.Stunde,
            ["stunden"] = Einheit.Stunde,
            ["hour"] = Einheit.Stunde,
            ["min"] = Einheit.Minute,
            ["minuten"] = Einheit.Minute,
            ["tag"] = Einheit.Tag,
            ["tage"] = Einheit.Tag,
            ["woche"] = Einheit.Woche,
            ["wochen"] = Einheit.Woche,
            ["monat"] = Einheit.Monat,
            ["monate"] = Einheit.Monat,
            ["jahr"] = Einheit.Jahr,
            ["jahre"] = Einheit.Jahr,

            // Masse
            ["kg"] = Einheit.Kilogramm,
            ["kilogramm"] = Einheit.Kilogramm,
            ["g"] = Einheit.Gramm,
            ["gramm"] = Einheit.Gramm,
            ["t"] = Einheit.Tonne,
            ["tonne"] = Einheit.Tonne,

            // Volumen
            ["l"] = Einheit.Liter,
            ["liter"] = Einheit.Liter,
            ["ml"] = Einheit.Milliliter,

            // Laenge
            ["m"] = Einheit.Meter,
            ["meter"] = Einheit.Meter,
            ["cm"] = Einheit.Zentimeter,
            ["mm"] = Einheit.Millimeter,

            // Flaeche
            ["m2"] = Einheit.QuadratMeter,
            ["m²"] = Einheit.QuadratMeter,
            ["qm"] = Einheit.QuadratMeter,
            ["quadratmeter"] = Einheit.QuadratMeter,

            // Pauschal
            ["set"] = Einheit.Set,
            ["satz"] = Einheit.Set,
            ["pauschal"] = Einheit.Pauschal,
            ["pauschale"] = Einheit.Pauschal,
        };
}
