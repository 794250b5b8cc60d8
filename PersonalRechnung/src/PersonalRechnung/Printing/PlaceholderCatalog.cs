/*
 * Describes the placeholders a template may use and whether each is required. One list of
 * PlaceholderDef is built once from DocumentFieldKeys.All, pairing each token with a readable
 * name. Every document kind gets that same list. Whether a token is known is checked against that
 * list, ignoring case. Whether it is required is decided by the injected IDocTypeRequirements: a
 * token counts as required for a kind if any TaxRegime value lists it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PersonalRechnung.Printing.DocumentFields;

namespace PersonalRechnung.Printing;

/// <summary>Ein Platzhalter der Vorlagen: Feldname und Anzeigename.</summary>
public sealed record PlaceholderDef(string Token, string DisplayName);

/// <summary>
/// Die Platzhalter, die die Dokumentfelder (<see cref="DocumentFieldKeys"/>) liefern können.
/// Alle Belegtypen teilen denselben Feldsatz; Pflicht ist, was
/// <see cref="IDocTypeRequirements"/> für den Typ verlangt.
/// </summary>
public sealed class PlaceholderCatalog : IPlaceholderCatalog
{
    /// <summary>
    /// Readable names by token, looked up ignoring case. An entry whose key is not in
    /// DocumentFieldKeys.All never appears in the catalog. A token that has no entry here is shown
    /// under its raw token instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Anzeigenamen =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [DocumentFieldKeys.AbsenderName] = "Absender: Name",
            [DocumentFieldKeys.AbsenderStrasse] = "Absender: Straße",
            [DocumentFieldKeys.AbsenderPlz] = "Absender: PLZ",
            [DocumentFieldKeys.AbsenderOrt] = "Absender: Ort",
            [DocumentFieldKeys.AbsenderLand] = "Absender: Land",
            [DocumentFieldKeys.AbsenderSteuernummer] = "Absender: Steuernummer",
            [DocumentFieldKeys.AbsenderUstId] = "Absender: USt-IdNr.",
            [DocumentFieldKeys.BankInhaber] = "Bank: Kontoinhaber",
            [DocumentFieldKeys.BankIban] = "Bank: IBAN",
            [DocumentFieldKeys.BankBic] = "Bank: BIC",
            [DocumentFieldKeys.BankName] = "Bank: Name",
            [DocumentFieldKeys.KundenName] = "Kunde: Name",
            [DocumentFieldKeys.KundenStrasse] = "Kunde: Straße",
            [DocumentFieldKeys.KundenPlz] = "Kunde: PLZ",
            [DocumentFieldKeys.KundenOrt] = "Kunde: Ort",
            [DocumentFieldKeys.KundenLand] = "Kunde: Land",
            [DocumentFieldKeys.KundenUstId] = "Kunde: USt-IdNr.",
            [DocumentFieldKeys.Kundennummer] = "Kundennummer",
            [DocumentFieldKeys.Datum] = "Datum",
            [DocumentFieldKeys.Dokumentnummer] = "Dokumentnummer",
            [DocumentFieldKeys.Zahlungsziel] = "Zahlungsziel (Tage)",
            [DocumentFieldKeys.Faelligkeit] = "Fälligkeit",
            [DocumentFieldKeys.GueltigBis] = "Gültig bis",
            [DocumentFieldKeys.Referenz] = "Referenz",
            [DocumentFieldKeys.OriginalRechnungsnummer] = "Ursprüngliche Rechnungsnummer",
            [DocumentFieldKeys.OriginalRechnungsdatum] = "Ursprüngliches Rechnungsdatum",
            [DocumentFieldKeys.StornoGrund] = "Stornogrund",
            [DocumentFieldKeys.GutschriftGrund] = "Gutschriftgrund",
            [DocumentFieldKeys.OffenerBetrag] = "Offener Betrag",
            [DocumentFieldKeys.Mahngebuehr] = "Mahngebühr",
            [DocumentFieldKeys.BisherigeMahngebuehren] = "Bisherige Mahngebühren",
            [DocumentFieldKeys.VerzugszinsProzent] = "Verzugszins (%)",
            [DocumentFieldKeys.VerzugszinsBetrag] = "Verzugszins (Betrag)",
            [DocumentFieldKeys.Gesamtbetrag] = "Gesamtbetrag",
            [DocumentFieldKeys.Frist] = "Zahlungsfrist",
            [DocumentFieldKeys.Anrede] = "Anrede",
            [DocumentFieldKeys.Betreff] = "Betreff",
            [DocumentFieldKeys.Text] = "Text",
            [DocumentFieldKeys.PositionTableStart] = "Positionen: Tabellenanfang",
            [DocumentFieldKeys.PositionTableEnd] = "Positionen: Tabellenende",
            [DocumentFieldKeys.PositionBezeichnung] = "Position: Bezeichnung",
            [DocumentFieldKeys.PositionMenge] = "Position: Menge",
            [DocumentFieldKeys.PositionEinheit] = "Position: Einheit",
            [DocumentFieldKeys.PositionEinzelpreis] = "Position: Einzelpreis",
            [DocumentFieldKeys.PositionBetrag] = "Position: Betrag",
            [DocumentFieldKeys.PositionSteuersatz] = "Position: Steuersatz",
            [DocumentFieldKeys.Netto] = "Summe netto",
            [DocumentFieldKeys.Steuer] = "Umsatzsteuer",
            [DocumentFieldKeys.Brutto] = "Summe brutto",
            [DocumentFieldKeys.Steuerhinweis] = "Steuerhinweis",
            [DocumentFieldKeys.Logo] = "Logo",
            [DocumentFieldKeys.FusszeileDanke] = "Dankestext",
            [DocumentFieldKeys.FreiVermerk] = "Vermerk der Freiversion",
            [DocumentFieldKeys.Skonto] = "Skonto",
            [DocumentFieldKeys.Skontofrist] = "Skontofrist",
            [DocumentFieldKeys.LeitwegId] = "Leitweg-ID",
            [DocumentFieldKeys.ERechnungProfil] = "E-Rechnungsprofil",
        };

    /// <summary>
    /// Built once when the type is initialised. It keeps the order of DocumentFieldKeys.All and has
    /// exactly one entry per key there. Example: a key with no entry in Anzeigenamen becomes a
    /// PlaceholderDef whose Token and DisplayName are the same string.
    /// </summary>
    private static readonly IReadOnlyList<PlaceholderDef> Alle = DocumentFieldKeys.All
        .Select(token => new PlaceholderDef(token, Anzeigenamen.TryGetValue(token, out var name) ? name : token))
        .ToList();

    /// <summary>
    /// Used only by IsRequired, which asks it for the required tokens of every regime.
    /// </summary>
    private readonly IDocTypeRequirements _requirements;

    public PlaceholderCatalog(IDocTypeRequirements requirements)
    {
        _requirements = requirements;
    }

    /// <summary>
    /// The kind is ignored: every kind gets the same shared list instance, so callers must not rely
    /// on a kind-specific subset.
    /// </summary>
    public IReadOnlyList<PlaceholderDef> For(DocumentKind kind) => Alle;

    /// <summary>
    /// Linear scan over the shared list. A token that differs from a key only in letter case still
    /// counts as known.
    /// </summary>
    public bool IsKnown(DocumentKind kind, string token) =>
        For(kind).Any(p => string.Equals(p.Token, token, StringComparison.OrdinalIgnoreCase));

    /// <summary>Pflicht in mindestens einem Steuerregime des Typs.</summary>
    public bool IsRequired(DocumentKind kind, string token) =>
        Enum.GetValues<TaxRegime>().Any(regime =>
            _requirements.RequiredTokens(kind, regime).Contains(token, StringComparer.OrdinalIgnoreCase));
}
