/*
 * Reads token strings from a template file, and checks a template file against a DocumentKind and
 * an optional TaxRegime.
 */
namespace PersonalRechnung.Printing;

using System.Collections.Generic;

public interface IVorlagenTokenLeser
{
    IReadOnlyList<string> LiesTokens(string dateiPfad);
}

public interface IVorlagenPruefer
{
    /// <summary>Prüft eine Vorlage gegen Typ/Regime.</summary>
    VorlagenPruefung Pruefe(string dateiPfad, DocumentKind typ, TaxRegime? regime);
}
