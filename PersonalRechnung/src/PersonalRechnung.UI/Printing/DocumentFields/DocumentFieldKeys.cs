/*
 * Defines the string keys shared by the flat document data: fixed field names, the start and end
 * markers of the position table, and the column names of its rows. Most values equal their
 * constant's name, but the two table markers and the six column keys do not. MahnungFieldFlattener
 * writes several of these keys as string literals rather than through the constants, so changing a
 * value here leaves those literals unmatched.
 */
namespace PersonalRechnung.Printing.DocumentFields;

/// <summary>
/// Verbindliches Schlüssel-Vokabular des geteilten, renderer-neutralen
/// Dokumentfeldsatzes — gemeinsam für die Word-Platzhalter und die
/// Drucker-Vorlage. Feste Felder plus die wiederholten Positionsspalten;
/// kein freier Zusatzplatzhalter.
/// </summary>
public static class DocumentFieldKeys
{
    // Absender — aus EigeneDaten.

    /// <summary>Fußzeilen-/Steuerhinweis-Text (z.B. §19 UStG).</summary>
    public const string FusszeileDanke = "FusszeileDanke";

    /// <summary>
    /// Declared beside FusszeileDanke, but both appear near the end of All, after Logo, so All's
    /// order does not follow declaration order.
    /// </summary>
    public const string FreiVermerk = "FreiVermerk";

    public const string AbsenderName = "AbsenderName";
    public const string AbsenderStrasse = "AbsenderStrasse";
    public const string AbsenderPlz = "AbsenderPlz";
    public const string AbsenderOrt = "AbsenderOrt";
    public const string AbsenderLand = "AbsenderLand";
    public const string AbsenderSteuernummer = "AbsenderSteuernummer";
    public const string AbsenderUstId = "AbsenderUstId";

    // Bankverbindung — aus EigeneDaten.
    public const string BankInhaber = "BankInhaber";
    public const string BankIban = "BankIban";
    public const string BankBic = "BankBic";
    public const string BankName = "BankName";

    // Kunde — aus den Empfängerdaten der Rechnung.
    public const string KundenName = "KundenName";
    public const string KundenStrasse = "KundenStrasse";
    public const string KundenPlz = "KundenPlz";
    public const string KundenOrt = "KundenOrt";
    public const string KundenLand = "KundenLand";
    public const string KundenUstId = "KundenUstId";
    public const string Kundennummer = "Kundennummer"; // optional, aus Kunden-Stammdaten

    // Dokument — Datum/Dokumentnummer/Zahlungsziel/Fälligkeit/GültigBis.
    public const string Datum = "Datum";
    public const string Dokumentnummer = "Dokumentnummer";
    public const string Zahlungsziel = "Zahlungsziel";
    public const string Faelligkeit = "Faelligkeit";
    public const string GueltigBis = "GueltigBis";

    /// <summary>Referenz-/Bestellnummer des Dokuments.</summary>
    public const string Referenz = "Referenz";

    // Original-Rechnung (Mahnung/Gutschrift/Storno) — die bezogene Rechnung.
    public const string OriginalRechnungsnummer = "OriginalRechnungsnummer";
    /// <summary>
    /// MahnungFieldFlattener fills both original-invoice keys from the invoice itself, with the
    /// date formatted as dd.MM.yyyy in the de-DE culture.
    /// </summary>
    public const string OriginalRechnungsdatum = "OriginalRechnungsdatum";

    // Storno-/Gutschrift-Grund.
    public const string StornoGrund = "StornoGrund";
    public const string GutschriftGrund = "GutschriftGrund";

    // Mahnung-Geldpositionen.
    public const string OffenerBetrag = "OffenerBetrag";
    public const string Mahngebuehr = "Mahngebuehr";
    public const string BisherigeMahngebuehren = "BisherigeMahngebuehren";
    /// <summary>
    /// Filled with the rate formatted as "0.00" in de-DE, so 5.12 appears as 5,12 and 5 as 5,00.
    /// Unlike the amount keys, it comes from a plain decimal, not Money.
    /// </summary>
    public const string VerzugszinsProzent = "VerzugszinsProzent";
    public const string VerzugszinsBetrag = "VerzugszinsBetrag";
    /// <summary>
    /// For reminder stages 1 to 3, the value is the open amount plus previous fees plus this fee
    /// plus the interest amount. For example, 100.00 + 5.00 + 5.00 + 1.20 gives 111.20, rendered
    /// through Money.ToDisplayString in de-DE.
    /// </summary>
    public const string Gesamtbetrag = "Gesamtbetrag";
    public const string Frist = "Frist";

    // Mahnung-Serientext — Anrede + Betreffzeile.
    public const string Anrede = "Anrede";
    public const string Betreff = "Betreff";

    // Text — Kopftext/Dankestext.
    public const string Text = "Text";

    // Tabelle (Positionen) — der Start-/Ende-Marker + die Spaltennamen.
    public const string PositionTableStart = "TableStart:Positionen";
    /// <summary>
    /// The two markers carry a TableStart: or TableEnd: prefix with the same table name, so the
    /// pair belongs together. Their values differ from the constant names.
    /// </summary>
    public const string PositionTableEnd = "TableEnd:Positionen";
    /// <summary>
    /// Column keys drop the Position prefix: the constant PositionBezeichnung has the value
    /// Bezeichnung. Going by FlatRow, these keys index each row's Values, not the fixed Fields.
    /// </summary>
    public const string PositionBezeichnung = "Bezeichnung";
    public const string PositionMenge = "Menge";
    public const string PositionEinheit = "Einheit";
    public const string PositionEinzelpreis = "Einzelpreis";
    public const string PositionBetrag = "Betrag";
    /// <summary>Steuersatz der Position.</summary>
    public const string PositionSteuersatz = "Steuersatz";

    // Summen.
    public const string Netto = "Netto";
    public const string Steuer = "Steuer";
    public const string Brutto = "Brutto";
    public const string Steuerhinweis = "Steuerhinweis";

    // Logo — aus EigeneDaten.
    public const string Logo = "Logo";

    // Zahlungsbedingungen Skonto.
    public const string Skonto = "Skonto";
    public const string Skontofrist = "Skontofrist";

    // E-Rechnung — Leitweg-ID, ZUGFeRD-Profil.
    public const string LeitwegId = "LeitwegId";
    public const string ERechnungProfil = "ERechnungProfil";

    /// <summary>
    /// Lists every constant declared in this class, grouped differently from the declarations, so a
    /// new key must be added here by hand. Because MahnungFieldFlattener builds its field
    /// dictionary with OrdinalIgnoreCase, keys should differ by more than letter case.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        AbsenderName, AbsenderStrasse, AbsenderPlz, AbsenderOrt, AbsenderLand,
        AbsenderSteuernummer, AbsenderUstId,
        BankInhaber, BankIban, BankBic, BankName,
        KundenName, KundenStrasse, KundenPlz, KundenOrt, KundenLand, KundenUstId, Kundennummer,
        Datum, Dokumentnummer, Zahlungsziel, Faelligkeit, GueltigBis, Referenz,
        OriginalRechnungsnummer, OriginalRechnungsdatum,
        StornoGrund, GutschriftGrund,
        OffenerBetrag, Mahngebuehr, BisherigeMahngebuehren, VerzugszinsProzent,
        VerzugszinsBetrag, Gesamtbetrag, Frist,
        Anrede, Betreff,
        Text,
        PositionTableStart, PositionTableEnd,
        PositionBezeichnung, PositionMenge, PositionEinheit, PositionEinzelpreis,
        PositionBetrag, PositionSteuersatz,
        Netto, Steuer, Brutto, Steuerhinweis,
        Logo,
        FusszeileDanke, FreiVermerk,
        Skonto, Skontofrist,
        LeitwegId, ERechnungProfil,
    ];
}
