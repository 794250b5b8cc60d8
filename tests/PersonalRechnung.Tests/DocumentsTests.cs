/*
 * Tests for document output: invoice, dunning and report PDFs, their archive copies and artefact
 * rows, and the EN 16931 XML export. Each instance sets the data-directory variable to a
 * GUID-named temp folder and opens a context from the factory with a created schema. It also sets
 * the global PDF export provider the way the app's startup helper does. Services are constructed
 * by hand over this one context instead of through dependency injection. A sample invoice with one
 * position per tax category is created through RechnungService.
 */
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;
using PersonalRechnung.Data;
using PersonalRechnung.Printing;
using PersonalRechnung.Services;
using PersonalRechnung.Services.EInvoice;
using PersonalRechnung.Services.Licensing;
using PersonalRechnung.Syncfusion.PdfLayout;
using PersonalRechnung.ViewModels;
using PersonalRechnungAvalonia.Models;
using UglyToad.PdfPig;

namespace PersonalRechnung.Tests;

/// <summary>Rechnungs-, Mahn- und Berichts-PDFs mit Archiv, E-Rechnung; frischer Datenordner, Daten über die Dienste des Programms.</summary>
[Collection("Datenordner")]
public sealed class DocumentsTests : IDisposable
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-documents-" + Guid.NewGuid().ToString("N"));
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly RechnungDbContext _db;

    public DocumentsTests()
    {
        // Set before the context is created, so storage paths resolved from here on point at the
        // temp folder.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);
        _db = new RechnungDbContextFactory().CreateDbContext();
        _db.Database.EnsureCreated();
        // wie App.TrySetPdfExportServiceProvider
        PdfExportServiceProvider.Current = new PdfLayoutExportService(() => Branding.FreiVermerkText, () => Branding.BrandName);
    }

    public void Dispose()
    {
        _db.Dispose();
        // Pooled connections are cleared so the database file can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        // Deleted only if it exists; unlike the screen tests, a failed delete is not caught.
        if (Directory.Exists(_ordner)) Directory.Delete(_ordner, recursive: true);
    }

    /// <summary>
    /// The IBAN defaults to a filled value; passing null gives own data without a complete payment
    /// route, which the failing export test relies on.
    /// </summary>
    private static EigeneDaten Eigene(string? iban = "DE02120300000000202051") => new()
    {
        Name = "Musterfirma GmbH",
        IstKleinunternehmer = false,
        Adresse = new Adresse { Strasse = "Hauptstraße", Hausnummer = "1", Plz = "80331", Ort = "München", Land = "DE" },
        Bankverbindung = new Bankverbindung { Iban = iban, Bic = "BYLADEM1001", Bank = "Testbank" },
        Steuerangaben = new Steuerangaben { UstId = "DE123456789" },
    };

    /// <summary>Eine abgeschlossene Rechnung, angelegt über den RechnungService.</summary>
    private async Task<Rechnung> RechnungAsync()
    {
        // Net is 2 × 100 at the normal rate, 50 reduced and 5 exempt, 255 in all; tax of 38 at 19
        // % plus 3.50 at 7 % gives the 296.50 gross the export test expects.
        var rechnung = new Rechnung
        {
            Datum = new DateOnly(2025, 3, 1),
            Faelligkeitsdatum = new DateOnly(2025, 3, 15),
            Kundenname = "Beispiel AG",
            Rechnungsadresse = new Adresse { Strasse = "Ringstraße", Hausnummer = "7", Plz = "10115", Ort = "Berlin", Land = "DE" },
            IsKleinunternehmer = false,
            Rechnungstyp = Rechnungstyp.Regelbesteuerung,
            SteuerModusZumZeitpunkt = Rechnungstyp.Regelbesteuerung,
            Status = RechnungsStatus.Offen,
            Positionen =
            [
                new Position { Bezeichnung = "Beratung", Menge = 2, Einheit = "Std", EinzelNetto = 100m, Steuersatz = SteuerKategorie.Normal },
                new Position { Bezeichnung = "Fachbuch", Menge = 1, Einheit = "Stk", EinzelNetto = 50m, Steuersatz = SteuerKategorie.Ermaessigt },
                new Position { Bezeichnung = "Porto", Menge = 1, Einheit = "Stk", EinzelNetto = 5m, Steuersatz = SteuerKategorie.Steuerfrei },
            ],
        };
        // The tests use the invoice returned by CreateAsync, including its Rechnungsnummer.
        return await new RechnungService(_db, new RechnungsSaldoService(_db)).CreateAsync(rechnung);
    }

    /// <summary>
    /// A new service per call over the shared context; archived files are later resolved through a
    /// separate instance.
    /// </summary>
    private DokumentArtefaktService Artefakte() => new(_db, new DokumentArchivService());

    /// <summary>
    /// Composed as the app composes it, with the feature gate passed in by the test.
    /// </summary>
    private PdfInvoiceSaveService SaveService(IFeatureGate gate) =>
        new(new EN16931InvoiceExportService(), gate, Artefakte(), new AusgabePfadService(new EigeneDatenStorageService()));

    [Fact]
    public async Task Rechnung_PDF_speichern_legt_Datei_Archivkopie_und_Artefakt_an_und_dedupliziert()
    {
        var rechnung = await RechnungAsync();
        // Rendered once; the same bytes are saved twice below.
        var pdf = (await new PdfInvoiceRenderService().RenderInvoicePdfAsync(rechnung, Eigene())).PdfBytes!;
        // Built over the license file store in the fresh folder, where no license has been
        // imported.
        var ohneLizenz = new FeatureGate(new LicenseService(new FileLicenseStore(), new RsaLicenseValidator()));

        var ergebnis = await SaveService(ohneLizenz).SaveInvoicePdfAsync(rechnung, Eigene(), pdf, "Rechnung.pdf");
        // A second save of identical bytes and name; the single artefact asserted below shows
        // nothing was archived twice.
        await SaveService(ohneLizenz).SaveInvoicePdfAsync(rechnung, Eigene(), pdf, "Rechnung.pdf");

        Assert.Equal(pdf, await File.ReadAllBytesAsync(ergebnis.OutputPath!));
        var artefakt = Assert.Single(await _db.DokumentArtefakte.AsNoTracking().ToListAsync());
        Assert.Equal(DocumentKind.Rechnung, artefakt.Typ);
        Assert.Equal(rechnung.Rechnungsnummer, artefakt.Belegnummer);
        // Without a license, the test expects no XML path on the artefact.
        Assert.Null(artefakt.XmlRelativerPfad);
        // The archive copy, resolved through the artefact service, must hold the same bytes as the
        // exported file.
        Assert.Equal(pdf, await File.ReadAllBytesAsync(Artefakte().PfadAufloesen(artefakt)));
        Assert.Contains(ergebnis.OutputPath!, artefakt.ExportPfade);
    }

    [Fact]
    public async Task EN16931_Export_schreibt_gueltiges_XML_mit_Nummer_Parteien_und_Summen()
    {
        var rechnung = await RechnungAsync();

        var pfad = await new EN16931InvoiceExportService().ExportEN16931Async(rechnung, Eigene());

        var xml = await File.ReadAllTextAsync(pfad);
        // Every structural check must pass, and a failing check reports its message.
        Assert.All(new En16931StructuralValidationService().ValidateEn16931(xml), c => Assert.True(c.IsValid, c.Message));
        foreach (var erwartet in new[] { rechnung.Rechnungsnummer, "Musterfirma GmbH", "Beispiel AG", "DE02120300000000202051",
                     "<ram:TaxBasisTotalAmount>255.00</ram:TaxBasisTotalAmount>", "<ram:GrandTotalAmount>296.50</ram:GrandTotalAmount>",
                     "<ram:ID>urn:cen.eu:en16931:2017</ram:ID>", "<ram:CategoryCode>E</ram:CategoryCode>" })
            Assert.Contains(erwartet, xml);
        // The reduced item must appear as category S with rate 7.00, taxed rather than exempt.
        Assert.Matches(@"<ram:CategoryCode>S</ram:CategoryCode>\s*<ram:RateApplicablePercent>7.00</ram:RateApplicablePercent>", xml);
    }

    [Fact]
    public async Task EN16931_Export_ohne_IBAN_schlaegt_fehl_und_hinterlaesst_keine_Datei()
    {
        var rechnung = await RechnungAsync();

        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new EN16931InvoiceExportService().ExportEN16931Async(rechnung, Eigene(iban: null)));

        Assert.Contains("Zahlungsweg unvollstaendig", fehler.Message);
        // GetFiles without a search option looks only at the folder's top level.
        Assert.Empty(Directory.GetFiles(_ordner, "*_EN16931.xml"));
    }

    [Fact]
    public async Task Mahnung_und_Bericht_werden_als_PDF_erzeugt_und_archiviert()
    {
        // Built directly rather than loaded; the invoice id is random because only the PDF and
        // artefact are checked.
        var mahnfall = new MahnfallRowViewModel
        {
            RechnungId = Guid.NewGuid(), Rechnungsnummer = "R-2025-1", Kunde = "Beispiel AG",
            Rechnungsdatum = new DateOnly(2025, 3, 1), Faelligkeitsdatum = new DateOnly(2025, 3, 15),
            OffenerBetrag = Money.FromDecimal(238m), NaechsteMahnstufe = Mahnstufe.Mahnung1,
        };
        var mahnung = await new PdfMahnungRenderService().RenderMahnungPdfAsync(mahnfall, Eigene());
        // A report with one month of revenue, 238.
        var bericht = await new PdfReportsRenderService().RenderReportsPdfAsync(new ReportsPdfRenderModel(false, 238m, [],
            [new UmsatzMonatRow { Jahr = 2025, Monat = 3, Umsatz = Money.FromDecimal(238m) }], []));
        Assert.True(mahnung.Success, mahnung.ErrorMessage);
        Assert.True(bericht.Success, bericht.ErrorMessage);

        // wie MahnwesenViewModel und ReportsViewModel ablegen
        var m = await Artefakte().AblegenAsync(new DokumentArtefaktAnfrage(DokumentTypen.FuerMahnstufe(mahnfall.NaechsteMahnstufe),
            Belegnummer: "Mahnung_Mahnung1_R-2025-1", PdfInhalt: mahnung.PdfBytes!, BelegId: mahnfall.RechnungId));
        // Unlike the reminder, the report artefact is stored without a BelegId.
        var b = await Artefakte().AblegenAsync(new DokumentArtefaktAnfrage(Typ: DocumentKind.Bericht, Belegnummer: "Berichte", PdfInhalt: bericht.PdfBytes!));

        Assert.Equal(DocumentKind.Mahnung1, m.Artefakt.Typ);
        using (var pdf = PdfDocument.Open(await File.ReadAllBytesAsync(m.PdfPfad)))
            Assert.Contains("R-2025-1", string.Concat(pdf.GetPages().Select(p => p.Text)).Replace(" ", ""));
        Assert.True(File.Exists(b.PdfPfad));
        // One artefact row for each archived document.
        Assert.Equal(2, await _db.DokumentArtefakte.CountAsync());
    }
}
