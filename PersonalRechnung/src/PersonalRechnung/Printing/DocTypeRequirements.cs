/*
 * Lists which placeholder tokens a template must contain and which it may contain, for each
 * document kind and tax regime. For the invoice-like kinds the required list depends on the
 * regime. The optional list is fixed per kind, and for invoice-like kinds anything already
 * required is removed from it, so no token appears in both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using K = PersonalRechnung.Printing.DocumentFields.DocumentFieldKeys;

namespace PersonalRechnung.Printing;

/// <summary>
/// Pflicht- und optionale Platzhalter je Belegtyp und Steuerregime.
/// Rechnungen: Pflichtangaben nach § 14 UStG; Kleinunternehmer brauchen den
/// Hinweis nach § 19 UStG, Reverse-Charge den Hinweis und die USt-IdNr. des Kunden.
/// </summary>
public sealed class DocTypeRequirements : IDocTypeRequirements
{
    /// <summary>
    /// Shared core of every invoice-like required list; each regime arm appends its own tax fields
    /// to it.
    /// </summary>
    private static readonly string[] RechnungBasis =
    [
        K.AbsenderName, K.KundenName, K.Datum, K.Dokumentnummer,
        K.PositionTableStart, K.PositionTableEnd, K.Brutto,
    ];

    /// <summary>
    /// Example: Rechnung under Kleinunternehmer gives the seven base tokens plus Steuerhinweis. Any
    /// regime other than Kleinunternehmer and ReverseCharge adds Netto and Steuer instead. Kinds
    /// not listed here need only KundenName and Datum.
    /// </summary>
    public IReadOnlyList<string> RequiredTokens(DocumentKind kind, TaxRegime regime) => kind switch
    {
        DocumentKind.Rechnung or DocumentKind.StornoRechnung or DocumentKind.Gutschrift => regime switch
        {
            TaxRegime.Kleinunternehmer => [.. RechnungBasis, K.Steuerhinweis],
            TaxRegime.ReverseCharge => [.. RechnungBasis, K.Netto, K.Steuerhinweis, K.KundenUstId],
            _ => [.. RechnungBasis, K.Netto, K.Steuer],
        },
        DocumentKind.Mahnung1 or DocumentKind.Mahnung2 or DocumentKind.Mahnung3 =>
            [K.KundenName, K.Datum, K.OriginalRechnungsnummer, K.OffenerBetrag, K.Gesamtbetrag],
        DocumentKind.Zahlungserinnerung => [K.KundenName, K.Datum, K.OriginalRechnungsnummer],
        _ => [K.KundenName, K.Datum],
    };

    /// <summary>
    /// Under ReverseCharge, Steuerhinweis is required, so the case-insensitive Except drops it
    /// here; under other regimes it stays optional. Unlisted kinds have no optional tokens.
    /// </summary>
    public IReadOnlyList<string> OptionalTokens(DocumentKind kind, TaxRegime regime) => kind switch
    {
        DocumentKind.Rechnung or DocumentKind.StornoRechnung or DocumentKind.Gutschrift =>
            new[] { K.AbsenderSteuernummer, K.AbsenderUstId, K.BankIban, K.Faelligkeit, K.Steuerhinweis }
                .Except(RequiredTokens(kind, regime), StringComparer.OrdinalIgnoreCase)
                .ToList(),
        DocumentKind.Mahnung1 or DocumentKind.Mahnung2 or DocumentKind.Mahnung3 =>
            [K.Mahngebuehr, K.VerzugszinsBetrag, K.Frist, K.BankIban],
        DocumentKind.Zahlungserinnerung => [K.Text, K.BankIban],
        _ => [],
    };
}
