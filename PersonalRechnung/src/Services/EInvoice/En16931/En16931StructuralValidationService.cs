/*
 * Checks a CII invoice XML for the presence of core EN 16931 fields and for basic agreement
 * between its amounts, returning one EInvoiceCheck per area. ValidateEn16931 parses the text once
 * and hands the same XDocument to eight independent check methods. Each check collects the labels
 * of missing fields in a list and turns that list into an Ok or an Error result. Every element
 * lookup compares local names only, so namespace prefixes play no part. SummenKonsistenz compares
 * parsed decimals with a two-cent tolerance and skips any comparison whose inputs are absent or
 * unparseable.
 */
using System.Globalization;
using System.Xml.Linq;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Strukturelle Plausibilitaetsprüfung des CII-XMLs: vorhandener Kern der Pflichtfelder der
/// EN 16931 (Verkaeufer, Kaeufer, Dokumentenkontext, Positionen, USt-Aufschluesselung, Summen).
/// </summary>
/// <remarks>
/// Absichtlich KEINE etablierte Regelengine: sie prueft die Praesenz der Kernfelder, nicht den
/// vollen Regelsatz (BR-...).
/// </remarks>
public sealed class En16931StructuralValidationService : IEInvoiceValidationService
{
    /// <summary>
    /// Returns either a single "XML" error, when parsing fails, or exactly eight checks in a fixed
    /// order. No check depends on another, so each area is reported even if earlier ones fail.
    /// </summary>
    public IReadOnlyList<EInvoiceCheck> ValidateEn16931(string xml)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (Exception ex)
        {
            // The parser's message is appended so the caller sees where the XML broke. None of the
            // structural checks run on an unparsed document.
            return new[] { EInvoiceCheck.Error("XML", "XML ist nicht wohlgeformt: " + ex.Message) };
        }

        return new List<EInvoiceCheck>
        {
            KernDokument(doc),
            Verkaeufer(doc),
            Kaeufer(doc),
            Positionen(doc),
            Umsatzsteuer(doc),
            Summen(doc),
            SummenKonsistenz(doc),
            Zahlungsweg(doc)
        };
    }

    /// <summary>
    /// The document-level fields are searched in the whole document, taking the first match of each
    /// container name. A whitespace-only value counts as missing, just like an absent element.
    /// </summary>
    private static EInvoiceCheck KernDokument(XDocument doc)
    {
        var fehler = new List<string>();
        Pruefe(fehler, "Rechnungsnummer (BT-1)", FirstValue(doc, "ExchangedDocument", "ID"));
        Pruefe(fehler, "Rechnungsdatum (BT-2)", FirstValue(doc, "ExchangedDocument", "IssueDateTime"));
        Pruefe(fehler, "Rechnungstyp-Code (BT-3)", FirstValue(doc, "ExchangedDocument", "TypeCode"));
        Pruefe(fehler, "Waehrung (BT-5)", FirstValue(doc, "InvoiceCurrencyCode"));
        Pruefe(fehler, "Faelligkeit (BT-9)", FirstValue(doc, "SpecifiedTradePaymentTerms", "DueDateDateTime"));
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Dokument-Kontext", "Kernfelder (Nummer, Datum, Typ, Waehrung, Faelligkeit) vorhanden.")
            : EInvoiceCheck.Error("Dokument-Kontext", "Es fehlen Pflichtfelder: " + string.Join("; ", fehler));
    }

    private static EInvoiceCheck Verkaeufer(XDocument doc)
    {
        var fehler = new List<string>();
        Pruefe(fehler, "Name (BT-27)", FirstValue(doc, "SellerTradeParty", "Name"));
        Pruefe(fehler, "Postleitzahl (BT-38)", FirstValue(doc, "SellerTradeParty", "PostcodeCode"));
        Pruefe(fehler, "Ort (BT-37)", FirstValue(doc, "SellerTradeParty", "CityName"));
        Pruefe(fehler, "Strasse (BT-35)", FirstValue(doc, "SellerTradeParty", "LineOne"));

        // Only the first SellerTradeParty is examined, matching what FirstValue uses for name and
        // address.
        var seller = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "SellerTradeParty");
        // This is satisfied by any non-blank ID below any SpecifiedTaxRegistration of the seller.
        // A VAT id or a tax number alone is therefore enough.
        var hatSteuerId = seller is not null && seller.Descendants()
            .Where(x => x.Name.LocalName == "SpecifiedTaxRegistration")
            .SelectMany(x => x.Descendants().Where(d => d.Name.LocalName == "ID"))
            .Any(d => !string.IsNullOrWhiteSpace(d.Value));
        if (!hatSteuerId)
        {
            fehler.Add("Steuer-Referenz (BT-31 USt-Id oder BT-32 Steuernummer)");
        }

        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Verkaeufer", "Name, Anschrift und Steuer-Referenz vorhanden.")
            : EInvoiceCheck.Error("Verkaeufer", "Verkaeuferdaten unvollstaendig: " + string.Join("; ", fehler));
    }

    private static EInvoiceCheck Kaeufer(XDocument doc)
    {
        var fehler = new List<string>();
        Pruefe(fehler, "Name (BT-44)", FirstValue(doc, "BuyerTradeParty", "Name"));
        Pruefe(fehler, "Postleitzahl (BT-53)", FirstValue(doc, "BuyerTradeParty", "PostcodeCode"));
        Pruefe(fehler, "Ort (BT-52)", FirstValue(doc, "BuyerTradeParty", "CityName"));
        Pruefe(fehler, "Strasse (BT-50)", FirstValue(doc, "BuyerTradeParty", "LineOne"));
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Kaeufer", "Name und Anschrift vorhanden.")
            : EInvoiceCheck.Error("Kaeufer", "Kaeuferdaten unvollstaendig: " + string.Join("; ", fehler));
    }

    /// <summary>
    /// Unlike the other checks, this one inspects every line item rather than only the first match.
    /// </summary>
    private static EInvoiceCheck Positionen(XDocument doc)
    {
        var fehler = new List<string>();
        // With zero line items the method returns early, so the per-line field checks never run.
        var positionen = doc.Descendants().Where(x => x.Name.LocalName == "IncludedSupplyChainTradeLineItem").ToList();
        if (positionen.Count == 0)
        {
            return EInvoiceCheck.Error("Positionen", "Keine Positionen (BG-25) im Dokument.");
        }

        foreach (var position in positionen)
        {
            // FirstValueVon starts at the line element itself. Lookups therefore stay inside this
            // line and never pick up values from neighbouring lines.
            Pruefe(fehler, "Zeilen-Nr (BT-126)", FirstValueVon(position, "AssociatedDocumentLineDocument", "LineID"));
            Pruefe(fehler, "Waren-/Leistungsname (BT-153)", FirstValueVon(position, "SpecifiedTradeProduct", "Name"));
            Pruefe(fehler, "Menge (BT-129)", FirstValueVon(position, "SpecifiedLineTradeDelivery", "BilledQuantity"));
            Pruefe(fehler, "Einzelpreis (BT-146)", FirstValueVon(position, "NetPriceProductTradePrice", "ChargeAmount"));
            Pruefe(fehler, "Zeilensumme (BT-131)", FirstValueVon(position, "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount"));
        }

        // The labels are deduplicated. If three lines lack a quantity, "Menge (BT-129)" appears
        // only once, and the message does not say which lines are affected.
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Positionen", "Alle Positionen enthalten die Kernfelder.")
            : EInvoiceCheck.Error("Positionen", "Positionen unvollstaendig: " + string.Join("; ", fehler.Distinct()));
    }

    /// <summary>
    /// This counts ApplicableTradeTax both at header and at line level. A document with only
    /// line-level tax elements therefore passes the first test.
    /// </summary>
    private static EInvoiceCheck Umsatzsteuer(XDocument doc)
    {
        var aufschluesselungen = doc.Descendants().Where(x => x.Name.LocalName == "ApplicableTradeTax").ToList();
        if (aufschluesselungen.Count == 0)
        {
            return EInvoiceCheck.Error("Umsatzsteuer", "Keine USt-Aufschluesselung (BG-23) im Dokument.");
        }

        var fehler = new List<string>();
        // AnyValue looks only at the first matching leaf across all tax elements. If that first
        // value is blank, the field is reported as missing even when a later one is filled.
        Pruefe(fehler, "Bemessungsgrundlage (BT-116)", AnyValue(doc, "ApplicableTradeTax", "BasisAmount"));
        Pruefe(fehler, "Steuerbetrag (BT-117)", AnyValue(doc, "ApplicableTradeTax", "CalculatedAmount"));
        Pruefe(fehler, "Steuersatz (BT-119)", AnyValue(doc, "ApplicableTradeTax", "RateApplicablePercent"));
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Umsatzsteuer", "USt-Aufschluesselung vollstaendig.")
            : EInvoiceCheck.Error("Umsatzsteuer", "USt-Aufschluesselung unvollstaendig: " + string.Join("; ", fehler));
    }

    /// <summary>
    /// This checks presence only. Whether the header amounts agree with each other is left to
    /// SummenKonsistenz.
    /// </summary>
    private static EInvoiceCheck Summen(XDocument doc)
    {
        var fehler = new List<string>();
        Pruefe(fehler, "Nettosumme (BT-106)", FirstValue(doc, "SpecifiedTradeSettlementHeaderMonetarySummation", "LineTotalAmount"));
        Pruefe(fehler, "Steuersumme (BT-109)", FirstValue(doc, "SpecifiedTradeSettlementHeaderMonetarySummation", "TaxTotalAmount"));
        Pruefe(fehler, "Bruttosumme (BT-112)", FirstValue(doc, "SpecifiedTradeSettlementHeaderMonetarySummation", "GrandTotalAmount"));
        Pruefe(fehler, "Zu zahlen (BT-115)", FirstValue(doc, "SpecifiedTradeSettlementHeaderMonetarySummation", "DuePayableAmount"));
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Summen", "Dokumentensummen (BG-22) vorhanden.")
            : EInvoiceCheck.Error("Summen", "Summen unvollstaendig: " + string.Join("; ", fehler));
    }

    private static EInvoiceCheck SummenKonsistenz(XDocument doc)
    {
        // A missing header summation is reported here and also by Summen, because the two checks
        // run independently.
        var kopf = doc.Descendants().FirstOrDefault(x => x.Name.LocalName == "SpecifiedTradeSettlementHeaderMonetarySummation");
        if (kopf is null)
        {
            return EInvoiceCheck.Error("Summen-Konsistenz", "Header-Summation (BG-22) fehlt.");
        }

        // Kopfsummen unmittelbar unter der Summation (NICHT die rekursiven Descendants() — die
        // Zeilensummen in BG-25 haben denselben Namen).
        var summe = kopf.Elements().Where(e => !e.Elements().Any()).GroupBy(e => e.Name.LocalName)
            .ToDictionary(g => g.Key, g => DecWert(g.First().Value));

        var fehler = new List<string>();

        // BR-CO-10: Summe der Positionsnetto (BT-131) = Nettosumme (BT-106), auf zwei Cent Toleranz.
        var zeilenNetto = ZeilenNettoSumme(doc);
        // Get returns null both for an absent element and for a value DecWert cannot parse. In
        // either case the comparison is skipped and no error is raised.
        var netto = Get(summe, "LineTotalAmount");
        // Worked example: line totals 10.00 + 20.01 = 30.01 against a header of 30.00 differ by
        // 0.01 and pass. A header of 29.98 differs by 0.03 and is reported.
        if (zeilenNetto.HasValue && netto.HasValue && Math.Abs(zeilenNetto.Value - netto.Value) > 0.02m)
        {
            fehler.Add("Zeilen-Netto (Σ BT-131) ungleich Nettosumme (BT-106)");
        }

        // BR-CO-15: Zu zahlen = Brutto − bereits gezahlt.
        var gezahlt = Get(summe, "TotalPrepaidAmount") ?? 0m;
        // Worked example: a gross total of 119.00 with no prepaid element gives a prepaid amount
        // of 0. A DuePayableAmount of 119.00 passes; with a prepaid amount of 19.00, a due amount
        // of 100.00 passes.
        var brutto = Get(summe, "GrandTotalAmount");
        var zuZahlen = Get(summe, "DuePayableAmount");
        if (brutto.HasValue && zuZahlen.HasValue && Math.Abs(zuZahlen.Value - (brutto.Value - gezahlt)) > 0.02m)
        {
            fehler.Add("Zu zahlen (BT-115) ungleich Brutto (BT-112) − vorausbezahlt (BT-113)");
        }

        // Brutto = Bemessungsgrundlage (BT-109) + Steuer (BT-110).
        var bemessung = Get(summe, "TaxBasisTotalAmount") ?? Get(summe, "TaxBasisAmount");
        // Both the taxable-amount basis and the tax total come from the header's direct children.
        // TaxBasisAmount is used only when TaxBasisTotalAmount is absent.
        var steuer = Get(summe, "TaxTotalAmount");
        if (bemessung.HasValue && steuer.HasValue && brutto.HasValue
            && Math.Abs(brutto.Value - (bemessung.Value + steuer.Value)) > 0.02m)
        {
            fehler.Add("Brutto (BT-112) ungleich Steuerbemessung (BT-109) + Steuer (BT-110)");
        }
        // USt-Kategorie-Aufschluesselung (BG-23) muss zur Header-USt-Summe passen — Abweichung
        // ist eine falsche Summe, die der XSD-Test nicht sieht.
        var (kategorieBasis, kategorieSteuer) = UmsatzsteuerSummen(doc);
        if (bemessung.HasValue && kategorieBasis.HasValue && Math.Abs(bemessung.Value - kategorieBasis.Value) > 0.02m)
        {
            fehler.Add("USt-Kategorien ungleich Steuerbemessung (BT-109)");
        }

        if (steuer.HasValue && kategorieSteuer.HasValue && Math.Abs(steuer.Value - kategorieSteuer.Value) > 0.02m)
        {
            fehler.Add("USt-Kategorien ungleich Steuersumme (BT-110)");
        }

        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Summen-Konsistenz", "Summen-Identitäten (BR-CO-Kern) erfüllt.")
            : EInvoiceCheck.Error("Summen-Konsistenz", "Summen inkonsistent: " + string.Join("; ", fehler));
    }

    // Summe der Positionsnetto (BT-131) aus den BG-25-Zeilen.
    private static decimal? ZeilenNettoSumme(XDocument doc)
    {
        // The sum starts at zero. An invoice without line items returns 0 rather than null, so the
        // net-total comparison still runs against the header.
        var summe = 0m;
        foreach (var position in doc.Descendants().Where(x => x.Name.LocalName == "IncludedSupplyChainTradeLineItem"))
        {
            var monetary = position.Descendants().FirstOrDefault(x => x.Name.LocalName == "SpecifiedTradeSettlementLineMonetarySummation");
            // Only the first line summation below each line is read, and only its direct
            // LineTotalAmount child.
            var wert = DecWert(monetary?.Elements().FirstOrDefault(x => x.Name.LocalName == "LineTotalAmount")?.Value);
            // A single line without a parsable amount makes the whole sum null. SummenKonsistenz
            // then skips the net-total rule entirely instead of comparing a partial sum.
            if (!wert.HasValue)
            {
                return null;
            }

            summe += wert.Value;
        }

        return summe;
    }

    // Summe der USt-Kategorie-Bemessung und -Steuer (BG-23) über die Aufschluesselungen unter dem
    // Summation-Block (nicht die Zeilen-USt in BG-25).
    private static (decimal? Basis, decimal? Steuer) UmsatzsteuerSummen(XDocument doc)
    {
        var basis = 0m; var steuer = 0m; var gefunden = false;
        // An element is excluded when any of its ancestors is a line item. This keeps line-level
        // tax out of the category totals.
        foreach (var tax in doc.Descendants().Where(x => x.Name.LocalName == "ApplicableTradeTax"
            && x.Ancestors().All(a => a.Name.LocalName != "IncludedSupplyChainTradeLineItem")))
        {
            var b = DecWert(tax.Descendants().FirstOrDefault(x => x.Name.LocalName == "BasisAmount")?.Value);
            var s = DecWert(tax.Descendants().FirstOrDefault(x => x.Name.LocalName == "CalculatedAmount")?.Value);
            // A tax block is added only when both its basis and its tax amount parse. A block
            // missing either one is ignored silently.
            if (b.HasValue && s.HasValue)
            {
                gefunden = true;
                basis += b.Value;
                steuer += s.Value;
            }
        }

        // The result is null, null when no usable block was found, which disables both category
        // comparisons in SummenKonsistenz.
        return gefunden ? (basis, steuer) : (null, null);
    }

    /// <summary>
    /// This turns both a missing key and an unparseable stored value into null, so callers need
    /// only one HasValue test.
    /// </summary>
    private static decimal? Get(Dictionary<string, decimal?> kopf, string name)
        => kopf.TryGetValue(name, out var wert) ? wert : null;

    /// <summary>
    /// Parsing uses the invariant culture: "1234.56" and "1,234.56" parse, but a German-style
    /// "1.234,56" does not. A null or empty input also yields null.
    /// </summary>
    private static decimal? DecWert(string? wert)
        => decimal.TryParse(wert, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var ergebnis) ? ergebnis : null;

    /// <summary>
    /// An error is reported unless the first payment-means block carries a type code, an IBAN and a
    /// BIC all together.
    /// </summary>
    private static EInvoiceCheck Zahlungsweg(XDocument doc)
    {
        var fehler = new List<string>();
        Pruefe(fehler, "Zahlungsart-Code (BT-81)", FirstValue(doc, "SpecifiedTradeSettlementPaymentMeans", "TypeCode"));
        Pruefe(fehler, "IBAN (BT-84)", FirstValue(doc, "SpecifiedTradeSettlementPaymentMeans", "IBANID"));
        Pruefe(fehler, "BIC (BT-86)", FirstValue(doc, "SpecifiedTradeSettlementPaymentMeans", "BICID"));
        return fehler.Count == 0
            ? EInvoiceCheck.Ok("Zahlungsweg", "Bankverbindung (BG-16) vorhanden.")
            : EInvoiceCheck.Error("Zahlungsweg", "Zahlungsweg unvollstaendig: " + string.Join("; ", fehler));
    }

    /// <summary>
    /// This adds the label when the value is null, empty or whitespace only. Callers pass the
    /// result of a lookup directly, so an absent element and an empty element are treated alike.
    /// </summary>
    private static void Pruefe(ICollection<string> fehler, string label, string? wert)
    {
        if (string.IsNullOrWhiteSpace(wert))
        {
            fehler.Add(label);
        }
    }

    // Sucht BasisAmount / CalculatedAmount / RateApplicablePercent irgendwo unter einer
    // ApplicableTradeTax-Aufschluesselung (Kopf-Summation oder Position).
    private static string? AnyValue(XDocument doc, string container, string leaf)
        => doc.Descendants()
            .Where(x => x.Name.LocalName == container)
            .SelectMany(x => x.Descendants().Where(d => d.Name.LocalName == leaf))
            .Select(x => x.Value)
            .FirstOrDefault();

    /// <summary>Erster Wert direkt an einem Pfad von Knoten-Namen (erster Treffer am Dokument).</summary>
    private static string? FirstValue(XDocument doc, params string[] pfad)
        => FirstValueVon(doc.Descendants().ToList(), pfad);

    /// <summary>Erster Wert an einem Pfad ab einem vorhandenen Knoten (Positionen).</summary>
    private static string? FirstValueVon(XElement start, params string[] pfad)
        => FirstValueVon(new[] { start }.Concat(start.Descendants()), pfad);

    /// <summary>
    /// The path is followed greedily: the first element named pfad[0] is taken, then the first
    /// descendant named pfad[1] below it, and so on. An empty path yields null.
    /// </summary>
    private static string? FirstValueVon(IEnumerable<XElement> current, params string[] pfad)
    {
        if (pfad.Length == 0)
        {
            return null;
        }

        var treffer = current.FirstOrDefault(x => x.Name.LocalName == pfad[0]);
        // The chain stops as soon as a step finds nothing. If the first container lacks the leaf,
        // the result is null even when a later container of the same name has it.
        for (var i = 1; i < pfad.Length && treffer is not null; i++)
        {
            treffer = treffer.Descendants().FirstOrDefault(x => x.Name.LocalName == pfad[i]);
        }

        // XElement.Value concatenates all descendant text. A path ending at a non-leaf element
        // therefore returns the combined text of its children.
        return treffer?.Value;
    }
}
