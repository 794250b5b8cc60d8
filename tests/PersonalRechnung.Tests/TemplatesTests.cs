/*
 * Runs the template library and the Word rendering path on a fresh temporary data folder and a
 * newly created database, wired the way the app wires them. Each test first seeds the factory
 * templates through the same three steps the app runs at start. The tests then check that seeding
 * adds nothing on a second run, that an unknown placeholder blocks an imported template from use,
 * and that the chosen template renders an invoice to PDF. They also check that a failing external
 * conversion yields a failed result without a PDF.
 */
using System.IO.Compression;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Printing;
using PersonalRechnung.Printing.DocumentFields;
using PersonalRechnung.Services;
using PersonalRechnung.Services.EInvoice;
using UglyToad.PdfPig;

namespace PersonalRechnung.Tests;

/// <summary>Vorlagenbibliothek und Word-Weg, verbunden wie in App.ConfigureServices, auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class TemplatesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder name and
    /// database.
    /// </summary>
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-templates-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous value is kept so Dispose can restore it. The variable is process-wide, which is
    /// why the class joins the "Datenordner" collection, whose tests xUnit does not run in
    /// parallel.
    /// </summary>
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly RechnungDbContext _db;
    private readonly VorlagenPfadService _pfade;
    private readonly EmbeddedTemplateDefaults _defaults;
    private readonly VorlagenPruefer _pruefer;
    private readonly VorlagenBibliothekService _bibliothek;

    public TemplatesTests()
    {
        // Set before the storage service and the database context are created below, so they are
        // created against the temporary folder.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);
        var storage = new EigeneDatenStorageService();
        _pfade = new VorlagenPfadService(storage);
        // Passed a function instead of a value, so the folder is read when seeding runs, after
        // LadeAsync has loaded it.
        _defaults = new EmbeddedTemplateDefaults(null, () => _pfade.AktuellerOrdner);
        var katalog = new PlaceholderCatalog(new DocTypeRequirements());
        // One catalog instance is shared by the checker and the validator, so both judge
        // placeholders against the same set.
        _pruefer = new VorlagenPruefer(new WordVorlagenTokenLeser(), katalog, new TemplateValidator(katalog, new DocTypeRequirements()));
        _db = new RechnungDbContextFactory().CreateDbContext();
        // Builds the schema straight from the model on the empty database.
        _db.Database.EnsureCreated();
        _bibliothek = new VorlagenBibliothekService(_db, _pfade, _pruefer, _defaults, storage);
    }

    public void Dispose()
    {
        _db.Dispose();
        // Pooled SQLite connections can keep the database file open. Clearing them first lets the
        // folder below be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // If the variable was unset before, _vorher is null and this removes it again.
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        if (Directory.Exists(_ordner)) Directory.Delete(_ordner, recursive: true);
    }

    /// <summary>Der Start: Ordner laden, Werksvorlagen kopieren, Bibliothek abgleichen (App.SeedEmbeddedTemplatesAsync).</summary>
    private async Task<int> SeedAsync()
    {
        // The order matters: the folder is loaded first, then the factory files are copied into
        // it, and only then is the library matched to them. The result is the number of templates
        // the synchronisation reports.
        await _pfade.LadeAsync();
        await _defaults.SeedIfMissingAsync();
        return await _bibliothek.SynchronisiereWerkseinstellungenAsync();
    }

    [Fact]
    public async Task Seeding_LegtWerksvorlagenAn_ZweitesSeedingKeine()
    {
        // Three factory templates on the first run and none on the second, so seeding must
        // recognise templates it has already registered.
        Assert.Equal(3, await SeedAsync());
        Assert.Equal(0, await SeedAsync());

        var alle = await _bibliothek.GetAllAsync();
        Assert.Equal(3, alle.Count);
        foreach (var vorlage in alle)
        {
            // Stored paths go through Aufloesen before use, so the file check runs on the path as
            // the library resolves it.
            var pfad = _pfade.Aufloesen(vorlage.Pfad);
            Assert.True(File.Exists(pfad), pfad);
            // A template without a regime scope is checked under Regelbesteuerung.
            var pruefung = _pruefer.Pruefe(pfad, vorlage.Typ, vorlage.RegimeScope ?? TaxRegime.Regelbesteuerung);
            Assert.True(pruefung.IstGueltig, vorlage.Name + ": " + string.Join("; ", pruefung.Issues.Select(i => i.Message)));
        }
        Assert.NotNull(await _bibliothek.GetAusgewaehlteAsync(DocumentKind.Rechnung, TaxRegime.Kleinunternehmer));
    }

    [Fact]
    public async Task Import_UnbekannterPlatzhalterGemeldet_GuteVorlageWaehlbar()
    {
        await SeedAsync();
        // An unmodified factory template serves as the known-good base for both files.
        var muster = _defaults.LoadBytes("Rechnung_MwSt_DE_Standard_v1.docx")!;
        var gut = Path.Combine(_ordner, "Eigene.docx");
        await File.WriteAllBytesAsync(gut, muster);
        var schlecht = Path.Combine(_ordner, "Falsch.docx");
        await File.WriteAllBytesAsync(schlecht, muster);
        // The main document part is read in full, deleted and recreated with the edited XML.
        using (var zip = ZipFile.Open(schlecht, ZipArchiveMode.Update))
        {
            var eintrag = zip.GetEntry("word/document.xml")!;
            string xml;
            using (var leser = new StreamReader(eintrag.Open())) xml = leser.ReadToEnd();
            eintrag.Delete();
            using var schreiber = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
            // The token sits in XML text, so its angle brackets must be written as entities.
            schreiber.Write(xml.Replace("Rechnungsdatum: ", "Rechnungsdatum: &lt;&lt;Lieblingsfarbe&gt;&gt; "));
        }

        var pruefung = _pruefer.Pruefe(schlecht, DocumentKind.Rechnung, TaxRegime.Regelbesteuerung);
        // The unknown placeholder is reported by its name and marked as blocking.
        Assert.Contains(pruefung.Issues, i => i.TokenOrField == "Lieblingsfarbe" && i.IsBlocking);

        // Registration still returns a record with an id when the check fails, so the invalid
        // template can be looked up below.
        var falsch = await _bibliothek.RegistriereAsync(schlecht, "Falsch", DocumentKind.Rechnung, TaxRegime.Regelbesteuerung);
        var eigene = await _bibliothek.RegistriereAsync(gut, "Eigene", DocumentKind.Rechnung, TaxRegime.Regelbesteuerung);
        Assert.False(falsch.IstGueltig);
        Assert.True(eigene.IstGueltig);

        // Only templates that passed the check are offered for selection.
        var einsetzbar = await _bibliothek.GetEinsetzbareAsync(DocumentKind.Rechnung, TaxRegime.Regelbesteuerung);
        Assert.Contains(einsetzbar, v => v.Id == eigene.Id);
        Assert.DoesNotContain(einsetzbar, v => v.Id == falsch.Id);

        await _bibliothek.SetzeAuswahlAsync(DocumentKind.Rechnung, eigene.Id, TaxRegime.Regelbesteuerung);
        Assert.Equal(eigene.Id, (await _bibliothek.GetAusgewaehlteAsync(DocumentKind.Rechnung, TaxRegime.Regelbesteuerung))?.Id);
    }

    /// <summary>
    /// One position of 3 × 80 gives 240 net. IstKleinunternehmer is false to match the
    /// Regelbesteuerung render below.
    /// </summary>
    private static FlatDocumentData Rechnungsfelder(string? logo = null)
    {
        var rechnung = new Rechnung
        {
            Rechnungsnummer = "R-2026-0042",
            Datum = new DateOnly(2026, 3, 2),
            Kundenname = "Erika Mustermann",
        };
        rechnung.Positionen.Add(new Position
        {
            Bezeichnung = "Beratung Datenschutz", Menge = 3, Einheit = "Std", EinzelNetto = 80m,
        });
        return RechnungFieldFlattener.Flatten(rechnung, new EigeneDaten { IstKleinunternehmer = false, LogoPfad = logo });
    }

    [Fact]
    public async Task Rechnung_UeberGewaehlteVorlage_PdfMitNummerUndPosition()
    {
        await SeedAsync();
        var logo = Path.Combine(_ordner, "logo.png");
        // The logo bytes are written from an inline base64 string. The image assertion at the end
        // checks that this logo reaches the PDF.
        await File.WriteAllBytesAsync(logo, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        // Uses the real SystemProcess, so the PDF comes from an actual external conversion.
        var word = await new WordDokumentRenderService(_bibliothek, new SystemProcess())
            .RenderAsync(DocumentKind.Rechnung, TaxRegime.Regelbesteuerung, Rechnungsfelder(logo));

        Assert.True(word.Success, word.ErrorMessage);
        using var pdf = PdfDocument.Open(word.PdfBytes!);
        var text = string.Join(" ", pdf.GetPages().Select(p => p.Text));
        Assert.Contains("R-2026-0042", text);
        Assert.Contains("Beratung Datenschutz", text);
        // No TableStart marker may remain, which shows the position table region was filled and
        // not left as raw text.
        Assert.DoesNotContain("TableStart", text);
        Assert.NotEmpty(pdf.GetPages().SelectMany(p => p.GetImages()));
    }

    /// <summary>
    /// Stands in for the converter and always reports exit code 1 with an error text, without
    /// running anything.
    /// </summary>
    private sealed class DefekterProzess : IExternalProcess
    {
        public Task<ExternalProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout,
                                                    CancellationToken ct = default) =>
            Task.FromResult(new ExternalProcessResult(1, "Fehler beim Wandeln"));
    }

    [Fact]
    public async Task WandlungScheitert_Fehlschlag_DamitDerAufruferDasLayoutNimmt()
    {
        await SeedAsync();
        var word = await new WordDokumentRenderService(_bibliothek, new DefekterProzess())
            .RenderAsync(DocumentKind.Rechnung, TaxRegime.Regelbesteuerung, Rechnungsfelder());

        // Failure is reported through the result instead of an exception, and no PDF bytes are
        // returned.
        Assert.False(word.Success);
        Assert.Null(word.PdfBytes);
    }
}
