/*
 * Renders a document as a PDF through a Word template and LibreOffice. The service checks first
 * for a soffice executable, then for a selected Word template, then for readable template content,
 * and returns a Fail result at the first check that does not pass. Only after these checks does it
 * fill the template into a per-call temp folder and run a headless conversion with a bounded run
 * time. The folder is removed afterwards whatever the outcome. Cancellation is the only exception
 * that leaves the method; every other error becomes a Fail result, so the caller can switch to the
 * fixed layout.
 */
using System.Runtime.InteropServices;
using PersonalRechnung.Printing;
using PersonalRechnung.Printing.DocumentFields;
using PersonalRechnung.Services.EInvoice;

namespace PersonalRechnung.Services;

/// <summary>Ergebnis des Word-Vorlagenwegs; bei Fehlschlag greift der feste Layoutweg.</summary>
public sealed record WordDokumentRenderResult(bool Success, byte[]? PdfBytes, string? ErrorMessage)
{
    /// <summary>
    /// Success always comes with bytes and without a message.
    /// </summary>
    public static WordDokumentRenderResult Ok(byte[] pdfBytes) => new(true, pdfBytes, null);
    /// <summary>
    /// A failure always comes without bytes.
    /// </summary>
    public static WordDokumentRenderResult Fail(string errorMessage) => new(false, null, errorMessage);
}

/// <summary>Rendert einen Beleg über die gewählte Word-Vorlage der Bibliothek als PDF.</summary>
public interface IWordDokumentRenderService
{
    Task<WordDokumentRenderResult> RenderAsync(DocumentKind typ, TaxRegime regime, FlatDocumentData felder,
                                               CancellationToken ct = default);
}

/// <summary>
/// Holt die gewählte Vorlage aus der Bibliothek, füllt sie (<see cref="WordVorlagenFueller"/>) und lässt
/// LibreOffice (<c>soffice --headless --convert-to pdf</c>) daraus eine PDF machen. Ohne LibreOffice,
/// ohne Vorlage oder bei einem Fehler der Wandlung: <see cref="WordDokumentRenderResult.Fail"/>.
/// </summary>
public sealed class WordDokumentRenderService : IWordDokumentRenderService
{
    /// <summary>
    /// Upper bound on a single LibreOffice conversion.
    /// </summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromMinutes(2);

    private readonly IVorlagenBibliothekService _bibliothek;
    private readonly IExternalProcess _prozess;

    public WordDokumentRenderService(IVorlagenBibliothekService bibliothek, IExternalProcess prozess)
    {
        _bibliothek = bibliothek;
        _prozess = prozess;
    }

    public async Task<WordDokumentRenderResult> RenderAsync(DocumentKind typ, TaxRegime regime, FlatDocumentData felder,
                                                            CancellationToken ct = default)
    {
        // Searched before the library is read, so a missing LibreOffice costs no template access.
        var soffice = FindeLibreOffice();
        if (soffice is null)
            return WordDokumentRenderResult.Fail("LibreOffice (soffice) wurde nicht gefunden.");

        var vorlage = await _bibliothek.GetAusgewaehlteAsync(typ, regime, ct).ConfigureAwait(false);
        // A selected template in a format other than Word counts as no template.
        if (vorlage is null || vorlage.Format != VorlagenFormat.Word)
            return WordDokumentRenderResult.Fail($"Keine Word-Vorlage für {typ} ({regime}) gewählt.");

        var inhalt = await _bibliothek.LadeInhaltAsync(vorlage.Id, ct).ConfigureAwait(false);
        if (!inhalt.IstVerfuegbar)
            return WordDokumentRenderResult.Fail(inhalt.Fehler ?? $"Vorlage «{vorlage.Name}» ist nicht lesbar.");

        // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each call its own folder, so
        // parallel renders do not overwrite each other's files.
        var arbeitsOrdner = Path.Combine(Path.GetTempPath(), "PersonalRechnung-Word", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(arbeitsOrdner);
            // The docx is named after the document kind; LibreOffice writes the PDF with the same
            // base name into the output folder, and the check after the conversion relies on this.
            var docx = Path.Combine(arbeitsOrdner, $"{typ}.docx");
            await File.WriteAllBytesAsync(docx, WordVorlagenFueller.Fuelle(inhalt.Inhalt!, felder), ct).ConfigureAwait(false);

            // Eigenes Profil, damit ein offenes LibreOffice des Nutzers die Wandlung nicht blockiert.
            var profil = new Uri(Path.Combine(Path.GetTempPath(), "PersonalRechnung-LibreOffice")).AbsoluteUri;
            // UserInstallation takes a file URI, which is why the profile path above is turned
            // into an absolute URI; --outdir places the PDF next to the filled docx.
            var ergebnis = await _prozess.RunAsync(soffice,
                [$"-env:UserInstallation={profil}", "--headless", "--convert-to", "pdf", "--outdir", arbeitsOrdner, docx],
                Zeitlimit, ct).ConfigureAwait(false);

            var pdf = Path.ChangeExtension(docx, ".pdf");
            // Both a zero exit code and an existing PDF are required, because the process can end
            // with code 0 without writing a file.
            if (ergebnis.ExitCode != 0 || !File.Exists(pdf))
                return WordDokumentRenderResult.Fail($"LibreOffice konnte die Vorlage nicht wandeln: {ergebnis.Output}");

            return WordDokumentRenderResult.Ok(await File.ReadAllBytesAsync(pdf, ct).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return WordDokumentRenderResult.Fail(ex.Message);
        }
        finally
        {
            // Cleanup errors are swallowed, so a file that is still locked cannot replace the
            // render result.
            try { Directory.Delete(arbeitsOrdner, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>soffice im PATH, sonst am üblichen Installationsort; <c>null</c>, wenn keins da ist.</summary>
    private static string? FindeLibreOffice()
    {
        var name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "soffice.exe" : "soffice";
        // Candidates are tried in order: each PATH entry, then the Program Files install, then the
        // macOS app bundle; an empty PATH leaves only the two fixed locations.
        var kandidaten = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(ordner => Path.Combine(ordner, name))
            .Concat(
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program", name),
                "/Applications/LibreOffice.app/Contents/MacOS/soffice",
            ]);
        // Only rooted paths are accepted, so relative PATH entries such as "." and a relative path
        // built from an empty special folder are skipped.
        return kandidaten.FirstOrDefault(pfad => Path.IsPathRooted(pfad) && File.Exists(pfad));
    }
}
