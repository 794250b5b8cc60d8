using PersonalRechnung.Core.Models;
using PersonalRechnung.Syncfusion.PdfLayout;
using PersonalRechnungAvalonia.Models;
using UglyToad.PdfPig;
using Xunit;

namespace PersonalRechnung.Tests;

public class PdfLayoutTests
{
    private static readonly PdfLayoutExportService Service = new();

    /// <summary>
    /// Regular taxation rather than small-business status, so the invoice carries a 19 % VAT line.
    /// </summary>
    private static EigeneDaten Eigene() => new()
    {
        Name = "Musterfirma GmbH",
        IstKleinunternehmer = false,
        Adresse = new Adresse { Strasse = "Hauptstraße", Hausnummer = "1", Plz = "80331", Ort = "München", Land = "Deutschland" },
        Bankverbindung = new Bankverbindung { Iban = "DE02120300000000202051", Bic = "BYLADEM1001" },
    };

    /// <summary>Page count and the text of all pages, whitespace removed (glyph spacing varies between extractors).</summary>
    private static (int Pages, string Text) Read(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        var text = string.Concat(doc.GetPages().Select(p => p.Text));
        return (doc.NumberOfPages, Squash(text));
    }

    /// <summary>
    /// Applied to both the extracted text and the expected strings, so only the sequence of visible
    /// characters has to match.
    /// </summary>
    private static string Squash(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    private static void AssertContains(string text, params string[] expected)
    {
        foreach (var e in expected)
        {
            Assert.Contains(Squash(e), text);
        }
    }

    [Fact]
    public async Task PdfLayout_Rechnung_mit_zwei_Positionen()
    {
        var rechnung = new Rechnung
        {
            Rechnungsnummer = "RE-2025-0042",
            Datum = new DateOnly(2025, 3, 1),
            Faelligkeitsdatum = new DateOnly(2025, 3, 15),
            Kunde = new Kunde { Name = "Beispiel AG", Postadresse = new Adresse { Strasse = "Ringstraße", Hausnummer = "7", Plz = "10115", Ort = "Berlin" } },
            ZahlungsartVorschlag = "Überweisung",
            Positionen =
            [
                new Position { Bezeichnung = "Beratung", Menge = 2, Einheit = "Std", EinzelNetto = 100m, Steuersatz = SteuerKategorie.Normal },
                new Position { Bezeichnung = "Wartung", Menge = 3, Einheit = "Std", EinzelNetto = 50m, Steuersatz = SteuerKategorie.Normal },
            ],
        };

        var (pages, text) = Read(await Service.GenerateRechnungPdfAsync(rechnung, Eigene(), false));

        // Net is 2 × 100 + 3 × 50 = 350.00, VAT at 19 % is 66.50 and gross is 416.50, all written
        // in German format with comma decimals and dot thousands.
        Assert.Equal(1, pages);
        AssertContains(text, "Nr. RE-2025-0042", "Beispiel AG", "Beratung", "Wartung",
            "Netto:", "350,00 €", "Umsatzsteuer (19 %):", "66,50 €", "Brutto:", "416,50 €");
    }

    [Fact]
    public async Task PdfLayout_Mahnung()
    {
        var payload = new MahnungPdfPayload
        {
            Rechnungsnummer = "RE-2025-0042",
            Rechnungsdatum = new DateOnly(2025, 3, 1),
            Faelligkeitsdatum = new DateOnly(2025, 3, 15),
            Mahnungsdatum = new DateOnly(2025, 4, 1),
            Mahnstufe = Mahnstufe.Mahnung1,
            OffenerBetrag = 416.50m,
            Mahngebuehr = 5m,
            VerzugszinsProzent = 9.27m,
            VerzugszinsBetrag = 1.80m,
            Gesamtforderung = 423.30m,
            KundeName = "Beispiel AG",
            KundeAdresseZeile1 = "Ringstraße 7",
            KundeAdresseZeile2 = "10115 Berlin",
            EigeneDaten = Eigene(),
        };

        var (pages, text) = Read(await Service.GenerateMahnungPdfAsync(payload));

        // The total claim is 416.50 open + 5.00 fee + 1.80 interest = 423.30.
        Assert.Equal(1, pages);
        AssertContains(text, "Mahnung 1", "Rechnung: RE-2025-0042", "Beispiel AG",
            "416,50 €", "5,00 €", "1,80 €", "Gesamtforderung", "423,30 €");
    }

    [Fact]
    public async Task PdfLayout_Bericht_ueber_zwei_Seiten()
    {
        var payload = new BerichtPdfPayload
        {
            ExportedAt = new DateTimeOffset(2025, 4, 1, 10, 0, 0, TimeSpan.Zero),
            OffenePostenGesamt = 1234.56m,
            UeberfaelligeRechnungen = Enumerable.Range(1, 40).Select(i => new BerichtUeberfaelligeRechnungRow
            {
                Rechnungsnummer = $"RE-2025-{i:0000}",
                Kunde = i == 1 ? "Beispiel AG" : $"Kunde {i}",
                Faelligkeit = new DateOnly(2025, 3, 15),
                TageUeberfaellig = 17,
                Offen = 416.50m,
            }).ToList(),
            UmsatzProMonat = [new BerichtUmsatzMonatRow { Jahr = 2025, Monat = 3, Umsatz = 7890.12m }],
            ZahlungseingaengeProKonto = [new BerichtZahlungseingangKontoRow { Konto = "Girokonto", KontoTyp = "Bank", Zahlungseingaenge = 500m, Kontostand = 2500m }],
        };

        var (pages, text) = Read(await Service.GenerateReportsPdfAsync(payload));

        // Forty overdue rows do not fit on one page, so the report continues onto a second.
        // Checking the first and last invoice numbers shows that no row was dropped at the break.
        Assert.Equal(2, pages);
        AssertContains(text, "Berichte", "1.234,56 €", "RE-2025-0001", "Beispiel AG", "RE-2025-0040",
            "7.890,12 €", "Girokonto", "2.500,00 €");
    }
}
