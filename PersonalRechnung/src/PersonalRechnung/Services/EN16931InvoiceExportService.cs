/*
 * Builds an EN 16931 invoice in CII form from a Rechnung and the seller's own data using the
 * ZUGFeRD library, saves it as an XML file in the app data folder and returns that file's path.
 * Data problems found before building, such as missing names, incomplete addresses or no
 * positions, stop the export with an InvalidOperationException before any file is written. After
 * saving, the XML text is read back, patched for a missing delivery element and a missing seller
 * legal registration, then validated structurally and, if that passes, by the external XRechnung
 * validator. On any validation error the file is deleted and an exception carries the messages and
 * a hint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Services.EInvoice;
using s2industries.ZUGFeRD;

namespace PersonalRechnung.Services
{
    public sealed class EN16931InvoiceExportService : IEInvoiceExportService
    {
        /// <summary>
        /// Structural EN 16931 checker; its results decide whether the external validator runs at
        /// all.
        /// </summary>
        private readonly IEInvoiceValidationService _validation;
        private readonly IExternalXRechnungValidator _external;

        /// <summary>
        /// Both dependencies are optional; without arguments the built-in structural validator and
        /// an external validator built with null settings are used.
        /// </summary>
        public EN16931InvoiceExportService(
            IEInvoiceValidationService? validation = null,
            IExternalXRechnungValidator? external = null)
        {
            _validation = validation ?? new En16931StructuralValidationService();
            _external = external ?? new ExternalXRechnungValidator(null, null);
        }

        /// <summary>
        /// Runs the whole export and returns the full path of the written XML file; null arguments
        /// throw ArgumentNullException, and every data or validation problem throws
        /// InvalidOperationException.
        /// </summary>
        public async Task<string> ExportEN16931Async(Rechnung rechnung, EigeneDaten eigeneDaten, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(rechnung);
            ArgumentNullException.ThrowIfNull(eigeneDaten);

            // Bekannte Datenprobleme vorab verständlich melden.
            var vorpruefung = En16931ExportVorpruefung.Pruefe(rechnung);
            // All pre-check messages are joined with spaces into one exception, so the user sees
            // every known problem at once instead of one per attempt.
            if (vorpruefung.Count > 0)
                throw new InvalidOperationException(
                    $"Die E-Rechnung kann nicht erstellt werden – bitte die Rechnung prüfen: {string.Join(" ", vorpruefung)}");

            string verkaeuferName = EnsureNotEmpty(eigeneDaten.Name, "Eigener Firmenname fehlt.");
            // The street part combines Strasse and Hausnummer; Plz and Ort must also be present or
            // the given message is thrown.
            var (verkaeuferStrasse,
                 verkaeuferPlz,
                 verkaeuferOrt,
                 verkaeuferLand) = EnsureAddress(eigeneDaten.Adresse, "Eigene Firmenadresse ist unvollständig.");

            string kaeuferName = EnsureNotEmpty(rechnung.Kundenname, "Kundenname in der Rechnung fehlt.");
            var (kaeuferStrasse,
                 kaeuferPlz,
                 kaeuferOrt,
                 kaeuferLand) = EnsureAddress(rechnung.Rechnungsadresse, "Rechnungsadresse des Kunden ist unvollständig.");

            // A blank Rechnungsnummer falls back to the Id formatted with "N"; the same value is
            // passed twice to CreateInvoice.
            string invoiceNumber = !string.IsNullOrWhiteSpace(rechnung.Rechnungsnummer) ? rechnung.Rechnungsnummer.Trim() : rechnung.Id.ToString("N");
            // Unknown or blank currency codes become EUR; parsing ignores case, so "eur" maps to
            // EUR.
            CurrencyCodes currency = ParseCurrencyCode(rechnung.Waehrung);

            var descriptor = InvoiceDescriptor.CreateInvoice(
                invoiceNumber,
                rechnung.Datum.ToDateTime(TimeOnly.MinValue),
                currency,
                invoiceNumber);

            descriptor.Name = "Rechnung";
            descriptor.Type = InvoiceType.Invoice;
            descriptor.SetSeller(
                verkaeuferName,
                verkaeuferPlz,
                verkaeuferOrt,
                verkaeuferStrasse,
                verkaeuferLand);

            // The USt-Id is registered with scheme VA and the Steuernummer with scheme FC; when
            // both are set, both registrations are added.
            if (!string.IsNullOrWhiteSpace(eigeneDaten.Steuerangaben?.UstId))
                descriptor.AddSellerTaxRegistration(eigeneDaten.Steuerangaben.UstId, TaxRegistrationSchemeID.VA);

            if (!string.IsNullOrWhiteSpace(eigeneDaten.Steuerangaben?.Steuernummer))
                descriptor.AddSellerTaxRegistration(eigeneDaten.Steuerangaben.Steuernummer, TaxRegistrationSchemeID.FC);

            descriptor.SetBuyer(
                kaeuferName,
                kaeuferPlz,
                kaeuferOrt,
                kaeuferStrasse,
                kaeuferLand);

            // Bei 'sofort ohne Abzug' ohne Fälligkeitsdatum gilt das Rechnungsdatum als Fälligkeit.
            DateOnly? faelligkeit = rechnung.Faelligkeitsdatum;
            // Only fills in a due date when none is set; the default-date check keeps an unset
            // invoice date (0001-01-01) from becoming a due date.
            if (faelligkeit == null && rechnung.SofortOhneAbzug && rechnung.Datum != default)
                faelligkeit = rechnung.Datum;

            if (faelligkeit != null)
            {
                // With SofortOhneAbzug the text says immediate payment even when an explicit due
                // date exists; that explicit date is still passed as dueDate.
                string termText = rechnung.SofortOhneAbzug
                    ? "Zahlbar sofort ohne Abzug"
                    : $"Zahlbar bis {faelligkeit.Value:yyyy-MM-dd}";

                descriptor.AddTradePaymentTerms(
                    termText,
                    dueDate: faelligkeit.Value.ToDateTime(TimeOnly.MinValue));
            }

            // The payment means is always credit transfer, whether or not bank details follow.
            descriptor.SetPaymentMeans(
                PaymentMeansTypeCodes.CreditTransfer,
                "Überweisung");

            string? iban = eigeneDaten.Bankverbindung?.Iban?.Trim();
            string? bic = eigeneDaten.Bankverbindung?.Bic?.Trim();
            string? kontoinhaber = eigeneDaten.Bankverbindung?.Kontoinhaber?.Trim();
            string? bankname = eigeneDaten.Bankverbindung?.Bank?.Trim();

            // An account is added when either IBAN or BIC is present; the missing one is passed as
            // an empty string.
            if (!string.IsNullOrWhiteSpace(iban) || !string.IsNullOrWhiteSpace(bic))
            {
                descriptor.AddCreditorFinancialAccount(
                    iban ?? string.Empty,
                    bic ?? string.Empty,
                    null,
                    null,
                    bankname,
                    kontoinhaber);
            }

            // A null position list is treated like an empty one and rejected, since an invoice
            // without lines cannot be exported.
            var positionen = rechnung.Positionen ?? new List<Position>();
            if (positionen.Count == 0)
                throw new InvalidOperationException("Rechnung enthält keine Positionen für den EN16931-Export.");

            // Pairs each position with its net amount after the overall discount; the loop reads
            // it by index i, so its order and length must match positionen.
            var netoPositionen = rechnung.GetNettoNachGesamtRabattProPosition();
            bool istKleinunternehmer = En16931SteuerRegeln.IstKleinunternehmer(rechnung);
            for (int i = 0; i < positionen.Count; i++)
            {
                var position = positionen[i];
                string beschreibung = string.IsNullOrWhiteSpace(position.Bezeichnung)
                    ? $"Position {i + 1}"
                    : position.Bezeichnung;

                // The tax rate is looked up for the service date, or the invoice date if none is
                // set, so lines delivered before and after a rate change can get different rates.
                DateOnly satzDatum = position.Leistungsdatum ?? rechnung.Datum;
                decimal steuersatz = position.Steuersatz.GetProzentsatz(satzDatum);
                En16931SteuerZuordnung steuer = En16931SteuerRegeln.Ermittle(
                    position.Steuersatz, steuersatz, istKleinunternehmer);

                // Anteiliger Gesamtrabatt wird als positionsbezogener Abschlag ausgewiesen.
                Money anteil = netoPositionen[i].Item2;

                // Line ids are 1-based; the unit price is the undiscounted EinzelNetto, while the
                // discounted share anteil is passed alongside the tax code and percentage chosen
                // by the tax rules.
                var lineItem = descriptor.AddTradeLineItem(
                    (i + 1).ToString(),
                    beschreibung,
                    position.EinzelNetto.ToDecimal(),
                    En16931Einheiten.CodeFuer(position.Einheit), // UN/ECE-Einheitencode statt Freitext
                    beschreibung,
                    1m,
                    null,
                    (decimal)position.Menge,
                    anteil.ToDecimal(),
                    TaxTypes.VAT,
                    steuer.Code,
                    steuer.Prozent);

                Money brutto = position.Netto;
                // The allowance is the difference between the line's own net and its discounted
                // share, e.g. Netto 100 and anteil 90 give an allowance of 10 on a base of 100.
                Money rabattBetrag = brutto - anteil;
                // Zero or negative differences add no allowance, so a line whose share exceeds its
                // own net carries no discount entry.
                if (!rabattBetrag.IsZero && !rabattBetrag.IsNegative)
                {
                    lineItem.AddSpecifiedTradeAllowance(
                        currency,
                        brutto.ToDecimal(),
                        rabattBetrag.ToDecimal(),
                        "Rabatt");
                }
            }

            // Header-Summen pro MwSt.-Regel gruppieren (z. B. 19/7 parallel, oder bei Kleinunternehmer 0%).
            var besteuerung = new Dictionary<(TaxCategoryCodes Code, decimal Prozent, bool KuBefreit), (Money Basis, Money Tax)>();
            // Recomputes the tax rule exactly as in the line loop and sums per (code, percent,
            // exemption) key; e.g. 19 % lines of 100 and 50 give basis 150 and tax 28.50, and a 7
            // % line of 20 gives a separate group with basis 20 and tax 1.40.
            foreach (var (position, anteil) in netoPositionen)
            {
                decimal steuersatz = position.Steuersatz.GetProzentsatz(position.Leistungsdatum ?? rechnung.Datum);
                En16931SteuerZuordnung steuer = En16931SteuerRegeln.Ermittle(position.Steuersatz, steuersatz, istKleinunternehmer);
                var regelKey = (steuer.Code, steuer.Prozent, steuer.KleinunternehmerBefreiung);
                if (!besteuerung.TryGetValue(regelKey, out var summe))
                    summe = (Money.Zero(), Money.Zero());
                summe.Basis += anteil;
                summe.Tax += anteil * (steuer.Prozent / 100m);
                besteuerung[regelKey] = summe;
            }

            // Writes one header tax entry per group; only the small-business group gets the
            // localized exemption reason text.
            foreach (var ((code, prozent, kuBefreit), (basis, mwst)) in besteuerung)
            {
                descriptor.AddApplicableTradeTax(
                    basis.ToDecimal(),
                    prozent,
                    mwst.ToDecimal(),
                    TaxTypes.VAT,
                    code,
                    null,
                    null,
                    kuBefreit ? AppText.Get("En16931_KU_Befreiung") : null);
            }

            // Header totals come from the invoice's own Netto, Steuer, Brutto, paid and open
            // amounts rather than from the group sums; the line total and tax basis both take
            // Netto, and header allowances and charges are left empty.
            descriptor.SetTotals(
                rechnung.Netto.ToDecimal(),
                null,
                null,
                rechnung.Netto.ToDecimal(),
                rechnung.Steuer.ToDecimal(),
                rechnung.Brutto.ToDecimal(),
                rechnung.BezahlterBetrag.ToDecimal(),
                rechnung.OffenerBetrag.ToDecimal());

            // Rechnungsnummer für den Dateinamen bereinigen (z. B. Schrägstriche).
            string baseName = En16931ExportSanitizer.DateiNameBasis(rechnung.Rechnungsnummer)
                              ?? $"Rechnung_{DateTime.Now:yyyyMMdd_HHmmss}";
            // The file name is the sanitized invoice number, or a local timestamp name when the
            // sanitizer returns null; File.Create overwrites an existing file of the same name.
            var dataDir = AppStoragePaths.GetDataFolder();
            var path = Path.Combine(dataDir, $"{baseName}_EN16931.xml");

            // The stream is closed at the end of this block, before the file is read back as text
            // below.
            await using (var stream = File.Create(path))
            {
                descriptor.Save(
                    stream,
                    ZUGFeRDVersion.Version23,
                    Profile.Comfort,
                    ZUGFeRDFormats.CII,
                    null);
                await stream.FlushAsync(ct);
            }

            // The library output is reread as text so the two XML patches can be applied; the file
            // is rewritten only when a patch actually changed it.
            var original = await File.ReadAllTextAsync(path, ct);
            var xml = EnsureMandatoryDeliveryElement(original);
            xml = EnsureSellerLegalRegistration(xml, istKleinunternehmer,
                eigeneDaten.Steuerangaben?.UstId, eigeneDaten.Steuerangaben?.Steuernummer);
            if (!string.Equals(xml, original, StringComparison.Ordinal))
                await File.WriteAllTextAsync(path, xml, ct);

            // Validation runs on the patched text, which is the same content now on disk.
            var errors = await SammleValidierungsFehlerAsync(xml, ct);
            if (errors.Count > 0)
            {
                // Erzeugte Datei nach fehlgeschlagener Prüfung aufräumen.
                try { File.Delete(path); } catch { /* best effort */ }
                // At most twelve messages go into the exception text, followed by a hint chosen
                // from all messages.
                throw new InvalidOperationException(
                    "Die E-Rechnung wurde nicht gespeichert – EN16931-Validierung fehlgeschlagen: " +
                    string.Join(" | ", errors.Take(12)) + ErkläreFehler(errors));
            }

            // Reached only when both validation stages report no errors.
            return path;
        }

        /// <summary>
        /// Ergänzt ein leeres ApplicableHeaderTradeDelivery-Element, falls es im CII-XML fehlt.
        /// </summary>
        private static string EnsureMandatoryDeliveryElement(string xml)
        {
            // Any parse or edit failure falls through to the catch and returns the input
            // unchanged, leaving the problem to validation.
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                System.Xml.Linq.XNamespace rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
                System.Xml.Linq.XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
                var transaction = doc.Root?.Element(rsm + "SupplyChainTradeTransaction");
                var agreement = transaction?.Element(ram + "ApplicableHeaderTradeAgreement");
                // Returns the input when the agreement block is missing or a delivery element
                // already exists, so repeated calls add at most one element.
                if (agreement == null || transaction!.Element(ram + "ApplicableHeaderTradeDelivery") != null)
                    return xml;

                // Vor dem Settlement-Block einfügen (mit übernommener Einrückung),
                // sonst nach dem Agreement.
                var delivery = new System.Xml.Linq.XElement(ram + "ApplicableHeaderTradeDelivery");
                var settlement = transaction!.Element(ram + "ApplicableHeaderTradeSettlement");
                // Copies the whitespace before the settlement block and inserts copy and delivery
                // ahead of it, giving agreement, indent, delivery, indent, settlement.
                if (settlement != null && settlement.PreviousNode is System.Xml.Linq.XText indentation)
                {
                    indentation.AddBeforeSelf(new System.Xml.Linq.XText(indentation.Value), delivery);
                }
                else
                {
                    agreement.AddAfterSelf(delivery);
                }
                // DisableFormatting keeps the preserved whitespace as is instead of reindenting
                // the document.
                return doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
            catch (Exception)
            {
                return xml;
            }
        }

        /// <summary>
        /// Für Kleinunternehmer ohne USt-Id wird die Steuernummer als
        /// SpecifiedLegalOrganization/ID des Verkäufers nachgetragen.
        /// </summary>
        private static string EnsureSellerLegalRegistration(string xml, bool istKleinunternehmer, string? ustId, string? steuernummer)
        {
            // Only applies to small businesses that have a Steuernummer but no USt-Id; every other
            // case returns the text untouched.
            if (!istKleinunternehmer) return xml;
            if (!string.IsNullOrWhiteSpace(ustId)) return xml;
            if (string.IsNullOrWhiteSpace(steuernummer)) return xml;
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xml, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                System.Xml.Linq.XNamespace rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
                System.Xml.Linq.XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
                var seller = doc.Root?.Element(rsm + "SupplyChainTradeTransaction")
                    ?.Element(ram + "ApplicableHeaderTradeAgreement")?.Element(ram + "SellerTradeParty");
                // An existing SpecifiedLegalOrganization is never replaced, and without a seller
                // party there is nothing to extend.
                if (seller == null || seller.Element(ram + "SpecifiedLegalOrganization") != null)
                    return xml;

                var legal = new System.Xml.Linq.XElement(ram + "SpecifiedLegalOrganization",
                    new System.Xml.Linq.XElement(ram + "ID", steuernummer.Trim()));
                // Schema-Reihenfolge: SpecifiedLegalOrganization nach Name, vor PostalTradeAddress.
                var name = seller.Element(ram + "Name");
                if (name != null)
                {
                    // Inserting copy and element before the whitespace after Name gives Name,
                    // indent, legal element, indent, keeping the original layout.
                    if (name.NextNode is System.Xml.Linq.XText nameIndent)
                        nameIndent.AddBeforeSelf(new System.Xml.Linq.XText(nameIndent.Value), legal);
                    else
                        name.AddAfterSelf(legal);
                }
                else
                {
                    // Without a Name element the legal organization becomes the seller's first
                    // child.
                    seller.AddFirst(legal);
                }
                return doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            }
            catch (Exception)
            {
                return xml;
            }
        }

        /// <summary>
        /// Validiert das EN16931-XML strukturell und, falls dabei keine Fehler auftreten,
        /// zusätzlich mit dem externen XRechnung-Validator.
        /// </summary>
        private async Task<IReadOnlyList<string>> SammleValidierungsFehlerAsync(string xml, CancellationToken ct)
        {
            var fehler = new List<string>();
            // Keeps the message of every failed structural check; passed checks add nothing.
            foreach (var check in _validation.ValidateEn16931(xml))
            {
                if (!check.IsValid)
                    fehler.Add(check.Message);
            }

            // The external validator is only called when the structural checks found nothing, so
            // its messages never mix with structural ones.
            if (fehler.Count == 0 && _external != null)
            {
                XRechnungValidationResult ext = await _external.ValidateXmlAsync(xml, ct);
                // Invalid adds up to twelve detail lines, ToolError adds the tool's own message,
                // and any other status adds no error.
                if (ext.Status == XRechnungValidationStatus.Invalid)
                {
                    fehler.AddRange(ext.Details.Take(12));
                }
                else if (ext.Status == XRechnungValidationStatus.ToolError)
                {
                    // Technischer Fehler des Prüfwegs wird mit eigener Meldung übernommen.
                    fehler.Add(ext.Message);
                }
            }

            return fehler;
        }

        /// <summary>
        /// Returns one hint for the first keyword found, in the order payment, seller, buyer, then
        /// general invoice data; e.g. messages mentioning both "Verkaeufer" and "Summen" yield only
        /// the seller hint.
        /// </summary>
        private static string ErkläreFehler(IReadOnlyList<string> fehler)
        {
            var alle = string.Join(" ", fehler);
            if (alle.Contains("Zahlungsweg", StringComparison.Ordinal))
                return "\nHinweis: Bitte in den Firmendaten die Bankverbindung (IBAN/BIC) pflegen.";
            if (alle.Contains("Verkaeufer", StringComparison.Ordinal))
                return "\nHinweis: Bitte die Firmendaten prüfen (Name, Adresse, USt-Id bzw. Steuernummer).";
            if (alle.Contains("Kaeufer", StringComparison.Ordinal))
                return "\nHinweis: Bitte die Rechnungsadresse des Kunden in der Rechnung prüfen.";
            if (alle.Contains("Umsatzsteuer", StringComparison.Ordinal) ||
                alle.Contains("Summen", StringComparison.Ordinal) ||
                alle.Contains("Positionen", StringComparison.Ordinal) ||
                alle.Contains("Dokument-Kontext", StringComparison.Ordinal))
                return "\nHinweis: Bitte die Rechnung prüfen (Positionen, Steuersätze, Summen, Zahlungsziel).";
            // No matching keyword means no hint is appended.
            return string.Empty;
        }

        private static CurrencyCodes ParseCurrencyCode(string? waehrung)
        {
            // Blank input skips parsing and goes straight to the EUR default.
            if (!string.IsNullOrWhiteSpace(waehrung))
            {
                if (Enum.TryParse<CurrencyCodes>(waehrung, true, out var parsed))
                    return parsed;
            }

            return CurrencyCodes.EUR;
        }

        /// <summary>
        /// Throws the given message for null, empty or whitespace-only values and otherwise returns
        /// the trimmed value.
        /// </summary>
        private static string EnsureNotEmpty(string? value, string error)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException(error);

            return value.Trim();
        }

        /// <summary>
        /// Requires an address with a street or house number, a postal code and a city; the country
        /// is optional and mapped separately.
        /// </summary>
        private static (string street, string postalCode, string city, CountryCodes? country) EnsureAddress(Adresse? adresse, string error)
        {
            if (adresse == null)
                throw new InvalidOperationException(error);

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(adresse.Strasse))
                parts.Add(adresse.Strasse.Trim());
            if (!string.IsNullOrWhiteSpace(adresse.Hausnummer))
                parts.Add(adresse.Hausnummer.Trim());

            // Joins the trimmed parts with a space, e.g. "Hauptstr." and "5" give "Hauptstr. 5"; a
            // house number alone also counts as a street.
            string strasse = string.Join(" ", parts);

            if (string.IsNullOrWhiteSpace(strasse) || string.IsNullOrWhiteSpace(adresse.Plz) || string.IsNullOrWhiteSpace(adresse.Ort))
                throw new InvalidOperationException(error);

            var land = MapCountry(adresse.Land);
            return (strasse, adresse.Plz.Trim(), adresse.Ort.Trim(), land);
        }

        /// <summary>
        /// Blank or "Deutschland" in any casing maps to DE, enum names parse case-insensitively
        /// (e.g. "at" gives AT), and anything else yields null, which is passed on as the party's
        /// country.
        /// </summary>
        private static CountryCodes? MapCountry(string? land)
        {
            if (string.IsNullOrWhiteSpace(land))
                return CountryCodes.DE;

            var value = land.Trim();
            if (value.Equals("Deutschland", StringComparison.OrdinalIgnoreCase))
                return CountryCodes.DE;

            if (Enum.TryParse<CountryCodes>(value, true, out var result))
                return result;

            return null;
        }
    }
}
