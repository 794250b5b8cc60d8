using System.Collections.Generic;
using System.Linq;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Deterministische Pruefung vor dem E-Rechnungs-Schreiben.
/// </summary>
/// <remarks>
/// Verhindert Exporte ohne Positionen, mit falschen Steuersaetzen bei Kleinunternehmern, mit Menge
/// kleiner gleich 0 oder negativem Einzelpreis, mit ungueltigen Zeichen in der Rechnungsnummer sowie
/// von bereits (teil-)bezahlten oder stornierten Rechnungen.
/// </remarks>
public static class En16931ExportVorpruefung
{
    /// <summary>
    /// Meldet gesammelt, warum die Rechnung (noch) nicht als E-Rechnung exportierbar ist.
    /// </summary>
    /// <returns>Leere Liste, wenn die Rechnung exportierbar ist.</returns>
    public static IReadOnlyList<string> Pruefe(Rechnung rechnung)
    {
        // Every rule is checked and each failing rule adds one message, so the caller gets all
        // problems at once.
        var fehler = new List<string>();
        if (rechnung is null)
        {
            return fehler;
        }

        var kleinunternehmer = En16931SteuerRegeln.IstKleinunternehmer(rechnung);
        // A missing positions list counts as empty. It gets the no-positions message and passes
        // the per-position rules.
        var positionen = rechnung.Positionen ?? new List<Position>();
        if (positionen.Count == 0)
        {
            fehler.Add(
                "Die Rechnung enthält keine Positionen – bitte mindestens eine Zeile hinzufügen.");
        }

        // Tax rates are only checked in Kleinunternehmer mode.
        if (kleinunternehmer && positionen.Any(p => p.Steuersatz != SteuerKategorie.Null))
        {
            fehler.Add(
                "Kleinunternehmer-Rechnung (§19 UStG): Alle Positionen müssen 0 % (Steuerkategorie „Null“) verwenden – bitte die Steuersätze der Positionen prüfen.");
        }

        // A zero quantity is rejected. A zero unit price is allowed.
        if (positionen.Any(p => p.Menge <= 0))
        {
            fehler.Add(
                "Alle Positionen müssen eine Menge größer 0 haben.");
        }

        if (positionen.Any(p => p.EinzelNetto.IsNegative))
        {
            fehler.Add(
                "Alle Positionen müssen einen nicht-negativen Einzelpreis haben.");
        }

        if (!En16931ExportSanitizer.IstXml10Sicher(rechnung.Rechnungsnummer))
        {
            fehler.Add(
                "Die Rechnungsnummer enthält ungültige (Steuer-)Zeichen – bitte bereinigen.");
        }

        // Even one paid cent blocks the export.
        if (rechnung.BezahlterBetrag.Cents > 0)
        {
            fehler.Add(
                "Diese Rechnung ist bereits (teil-)bezahlt und wird deshalb nicht als E-Rechnung exportiert – bitte für nachträgliche Änderungen eine Gutschrift/Storno verwenden.");
        }

        if (rechnung.Status == RechnungsStatus.Storniert)
        {
            fehler.Add(
                "Stornierte Rechnungen werden nicht als E-Rechnung exportiert.");
        }

        return fehler;
    }
}
