/*
 * Turns an invoice into a case-insensitive dictionary of display strings plus one field row per
 * line item. Sender fields come from the passed own-data record, but invoice values win for the
 * tax numbers, tax hint and thank-you phrase. The invoice's bank details win whenever their IBAN
 * is filled. The tax hint prefers the snapshot, then the invoice's own hint, then the sender's
 * hint. Dates, amounts and quantities use the German culture. Caller extras are applied after all
 * invoice keys.
 */
using System.Globalization;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Printing.DocumentFields;

/// <summary>
/// Flacht eine <see cref="Rechnung"/> in den Feldraum ab. Bedingungs­formeln werten
/// diese Daten aus; Zuweisungsformeln tragen sie in das Ziel ein.
/// </summary>
public static class RechnungFieldFlattener
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Erzeugt den Feldraum. <paramref name="absender"/> liefert die Absenderdaten:
    /// Rechnungs-Snapshots haben Vorrang, Fallback sind die Live-Daten
    /// aus <see cref="EigeneDaten"/>.
    /// <para>
    /// Ohne Absender (<c>null</c>) werden die Absenderschlüssel mit leerem Wert (<c>null</c>) angelegt.
    /// </para>
    /// <para>
    /// <paramref name="extras"/> dient Sonderkontexten: zusätzliche Schlüssel stehen der
    /// Formelauswertung zur Verfügung und überschreiben gleichnamige Rechnungswerte.
    /// </para>
    /// </summary>
    public static FlatDocumentData Flatten(
        Rechnung rechnung,
        EigeneDaten? absender = null,
        IReadOnlyDictionary<string, string>? extras = null)
    {
        ArgumentNullException.ThrowIfNull(rechnung);

        // Keys are case-insensitive, so an extra named "brutto" replaces "Brutto" instead of
        // adding a second entry.
        var document = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // ── Absender: Snapshot-Vorrang vor Live-Stamm ──
        var stamm = absender;
        var adresse = stamm?.Adresse;
        document["AbsenderName"] = NullIfEmpty(stamm?.Name);
        document["AbsenderStrasse"] = FormatStrasse(adresse);
        document["AbsenderPlz"] = NullIfEmpty(adresse?.Plz);
        document["AbsenderOrt"] = NullIfEmpty(adresse?.Ort);
        document["AbsenderLand"] = NullIfEmpty(adresse?.Land);
        document["AbsenderSteuernummer"] = NullIfEmpty(
            rechnung.SteuernummerSnapshot ?? stamm?.Steuerangaben?.Steuernummer);
        document["AbsenderUstId"] = NullIfEmpty(
            rechnung.UstIdSnapshot ?? stamm?.Steuerangaben?.UstId);

        // The invoice's bank details are used only when their IBAN is non-blank. Otherwise all
        // four bank fields come from the sender, even if the invoice has an account holder or BIC.
        var bankverbindung = !string.IsNullOrWhiteSpace(rechnung.Bankverbindung?.Iban)
            ? rechnung.Bankverbindung
            : stamm?.Bankverbindung;
        document["BankInhaber"] = NullIfEmpty(bankverbindung?.Kontoinhaber);
        document["BankIban"] = NullIfEmpty(bankverbindung?.Iban);
        document["BankBic"] = NullIfEmpty(bankverbindung?.Bic);
        document["BankName"] = NullIfEmpty(bankverbindung?.Bank);

        // ── Rechnung / Kunde ──
        var kunde = rechnung.Kunde;
        // An invoice-specific billing address takes precedence over the customer's postal address.
        // The customer name comes from the invoice itself, not from the customer record.
        var kundenadresse = rechnung.Rechnungsadresse ?? kunde?.Postadresse;
        document["KundenName"] = NullIfEmpty(rechnung.Kundenname);
        document["KundenStrasse"] = FormatStrasse(kundenadresse);
        document["KundenPlz"] = NullIfEmpty(kundenadresse?.Plz);
        document["KundenOrt"] = NullIfEmpty(kundenadresse?.Ort);
        document["KundenLand"] = NullIfEmpty(kundenadresse?.Land);
        document["KundenUstId"] = NullIfEmpty(rechnung.KundenUstId);
        document["Kundennummer"] = NullIfEmpty(kunde?.Kundennummer);

        document["Datum"] = rechnung.Datum.ToString("dd.MM.yyyy", De);
        document["Dokumentnummer"] = rechnung.Rechnungsnummer;
        // Immediate payment without deduction leaves the payment term empty. Otherwise the
        // invoice's term is used, or the sender's default term if the invoice has none, formatted
        // with the German culture.
        document["Zahlungsziel"] = rechnung.SofortOhneAbzug
            ? null
            : (rechnung.Zahlungsziel ?? stamm?.StandardZahlungsziel)?.ToString(De);
        document["Faelligkeit"] = rechnung.EffektivesFaelligkeitsdatum.ToString("dd.MM.yyyy", De);
        document["Referenz"] = NullIfEmpty(rechnung.Referenz);
        document["GueltigBis"] = null;

        document["Netto"] = rechnung.Netto.ToDisplayString(De);
        document["Steuer"] = rechnung.Steuer.ToDisplayString(De);
        document["Brutto"] = rechnung.Brutto.ToDisplayString(De);

        // ── Hinweise ──
        document["Steuerhinweis"] = NullIfEmpty(
            rechnung.SteuerhinweisSnapshot ?? rechnung.Steuerhinweis ?? stamm?.Steuerhinweis);
        document["FusszeileDanke"] = NullIfEmpty(rechnung.FloskelDanke ?? stamm?.FloskelDanke);
        document["Logo"] = NullIfEmpty(stamm?.LogoPfad);

        // ── Sonderkontext-Extras: überschreiben Rechnungswerte ──
        if (extras is not null)
        {
            // This loop runs after every invoice key has been written, so an extra with the same
            // name overwrites the computed value.
            foreach (var (schluessel, wert) in extras)
            {
                document[schluessel] = wert;
            }
        }

        var rows = new List<FlatRow>();
        foreach (var position in rechnung.Positionen)
        {
            // Each row gets its own case-insensitive dictionary. The tax rate shows at most one
            // decimal, so 19 becomes "19 %" and 7.5 becomes "7,5 %" with the German comma.
            rows.Add(new FlatRow(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Bezeichnung"] = position.Bezeichnung,
                ["Menge"] = position.Menge.ToString(De),
                ["Einheit"] = position.Einheit,
                ["Einzelpreis"] = position.EinzelNetto.ToDisplayString(De),
                ["Betrag"] = position.Summe.ToDisplayString(De),
                ["Steuersatz"] = $"{position.SteuersatzProzent.ToString("0.#", De)} %"
            }));
        }

        return new FlatDocumentData(document, rows);
    }

    private static string? FormatStrasse(Adresse? adresse)
    {
        if (adresse is null)
        {
            return null;
        }

        // Street and house number are joined with a space and then trimmed. "Hauptstr." with an
        // empty house number gives "Hauptstr." without a trailing space. If both parts are blank,
        // the result is null.
        return NullIfEmpty(string.Join(" ", adresse.Strasse, adresse.Hausnummer).Trim());
    }

    /// <summary>
    /// Whitespace-only text counts as absent, so blank fields become null rather than empty or
    /// space-filled strings.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
