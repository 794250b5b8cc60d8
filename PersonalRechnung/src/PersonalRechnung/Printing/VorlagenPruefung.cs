/*
 * Checks one template file in stages. Its tokens are read through the reader, and a read error or
 * an empty token list becomes a single blocking issue. Without a tax regime, only catalog
 * membership is checked. With a regime, the work is handed to the validator with hasData always
 * true, so template structure is judged but data presence is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PersonalRechnung.Printing;

/// <summary>
/// Ergebnis einer Vorlagenprüfung.
/// </summary>
public sealed record VorlagenPruefung(bool IstGueltig, IReadOnlyList<TemplateIssue> Issues);

/// <summary>Prüft eine Vorlagen-Datei gegen die Platzhalter- und Regime-Regeln.</summary>
public sealed class VorlagenPruefer : IVorlagenPruefer
{
    private readonly IVorlagenTokenLeser _leser;
    private readonly IPlaceholderCatalog _catalog;
    private readonly ITemplateValidator _validator;

    public VorlagenPruefer(IVorlagenTokenLeser leser, IPlaceholderCatalog catalog, ITemplateValidator validator)
    {
        _leser = leser;
        _catalog = catalog;
        _validator = validator;
    }

    public VorlagenPruefung Pruefe(string dateiPfad, DocumentKind typ, TaxRegime? regime)
    {
        IReadOnlyList<string> tokens;
        try
        {
            // LiesTokens kann bei korrupten/unlesbaren Dateien werfen – das soll ein «nicht prüfbar» ergeben, kein Absturz.
            tokens = _leser.LiesTokens(dateiPfad);
        }
        catch (Exception e)
        {
            // The exception message is appended to the user-facing text.
            return new VorlagenPruefung(false, new[]
            {
                new TemplateIssue("Datei", IsBlocking: true,
                    Message: $"Vorlage konnte nicht gelesen werden (kein gültiges Word-Dokument?): {e.Message}")
            });
        }

        // A readable file without any placeholder fields is rejected outright.
        if (tokens.Count == 0)
            return new VorlagenPruefung(false, new[]
            {
                new TemplateIssue("Felder", IsBlocking: true,
                    Message: "Es wurden keine Seriendruck-/Platzhalterfelder gefunden – die Vorlage ist nicht einsetzbar.")
            });

        if (regime is null)
        {
            // Ohne Regime prüfen wir nur Platzhalter-Bekanntheit (kein Pflichtfeldcheck).
            var issues = tokens
                .Where(token => !_catalog.IsKnown(typ, token))
                .Select(token => new TemplateIssue(token, IsBlocking: true,
                    Message: $"Unbekannter Platzhalter «{token}» – es gibt kein Feld, das diesen Wert liefern kann."))
                .ToList();

            // The file is valid exactly when no token is unknown.
            return new VorlagenPruefung(issues.Count == 0, issues);
        }

        // Because hasData always answers true, the "no data" issue for required fields can never
        // come up in this path.
        var result = _validator.Validate(typ, regime.Value, tokens, hasData: _ => true);
        // When the template is usable, Issues is empty, since optional hints are dropped by
        // Validate.
        return new VorlagenPruefung(result.IsUsable, result.Issues);
    }
}
