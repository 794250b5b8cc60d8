/*
 * Builds a dunning letter as a PDF from a Word template. It loads the invoice, takes the text
 * block of the next dunning stage, and flattens invoice, fees and interest into template fields.
 * The fields go to the generic Word renderer under the document type for that stage and the
 * company's tax regime. Every failure comes back as a Fail result, so the caller can use the fixed
 * PDF renderer.
 */
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Printing;
using PersonalRechnung.Printing.DocumentFields;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Services;

/// <summary>Rendert eine Mahnung über die gewählte Word-Vorlage der Mahnstufe.</summary>
public interface IWordMahnungRenderService
{
    Task<PdfMahnungRenderResult> RenderMahnungPdfAsync(MahnfallRowViewModel mahnfall, EigeneDaten eigeneDaten);
}

/// <summary>
/// Flacht Rechnung und Mahnfall ab (<see cref="MahnungFieldFlattener"/>) und rendert sie über
/// <see cref="IWordDokumentRenderService"/>; ohne Vorlage oder LibreOffice meldet sie einen
/// Fehlschlag, und der Aufrufer nimmt den festen PDF-Renderer.
/// </summary>
public sealed class WordMahnungRenderService : IWordMahnungRenderService
{
    /// <summary>Zahlungsfrist ab Mahndatum.</summary>
    private const int FristTage = 14;

    private readonly IWordDokumentRenderService _wordDokument;
    private readonly IRechnungService _rechnungen;

    public WordMahnungRenderService(IWordDokumentRenderService wordDokument, IRechnungService rechnungen)
    {
        _wordDokument = wordDokument;
        _rechnungen = rechnungen;
    }

    /// <summary>
    /// The caller's EigeneDaten supply the dunning policy and the tax mode; the invoice itself is
    /// always reloaded by its id.
    /// </summary>
    public async Task<PdfMahnungRenderResult> RenderMahnungPdfAsync(MahnfallRowViewModel mahnfall, EigeneDaten eigeneDaten)
    {
        var rechnung = await _rechnungen.GetByIdAsync(mahnfall.RechnungId).ConfigureAwait(false);
        if (rechnung is null)
            return PdfMahnungRenderResult.Fail($"Rechnung {mahnfall.Rechnungsnummer} wurde nicht gefunden.");

        // Mahntext wie beim festen Layout (PdfMahnungRenderService).
        var stufe = eigeneDaten.MahnPolicy.GetStufe(mahnfall.NaechsteMahnstufe);
        // A blank text block gives a generic request that starts with the stage's enum name.
        var mahntext = string.IsNullOrWhiteSpace(stufe.Textbaustein)
            ? $"{mahnfall.NaechsteMahnstufe}: Bitte begleichen Sie den offenen Betrag zeitnah."
            : stufe.Textbaustein;
        // Today is both the document date and the start of the payment period, so the due date is
        // today plus FristTage, 14 days later.
        var heute = DateOnly.FromDateTime(DateTime.Today);

        // A payment reminder uses the stage-0 fields without fees or interest; every later stage
        // receives the open amount, earlier and new fees, interest amount and rate, and the due
        // date.
        var felder = mahnfall.NaechsteMahnstufe == Mahnstufe.Zahlungserinnerung
            ? MahnungFieldFlattener.FlattenStufe0(rechnung, eigeneDaten, mahntext, heute)
            : MahnungFieldFlattener.FlattenMahnung(rechnung, eigeneDaten, new MahnungFieldFlattener.MahnungDocInput(
                heute, mahntext, mahnfall.OffenerBetrag, mahnfall.BisherigeMahngebuehren, mahnfall.Mahngebuehr,
                mahnfall.VerzugszinsBetrag, mahnfall.VerzugszinsProzent, heute.AddDays(FristTage)));

        var typ = DokumentTypen.FuerMahnstufe(mahnfall.NaechsteMahnstufe);
        // Small-business status selects the template set; every other company uses regular
        // taxation.
        var regime = eigeneDaten.IstKleinunternehmer ? TaxRegime.Kleinunternehmer : TaxRegime.Regelbesteuerung;

        // No cancellation token is passed, so this render cannot be cancelled from here.
        var word = await _wordDokument.RenderAsync(typ, regime, felder).ConfigureAwait(false);
        // An empty byte array counts as a failure just like Success being false.
        return word.Success && word.PdfBytes is { Length: > 0 }
            ? PdfMahnungRenderResult.Ok(word.PdfBytes)
            : PdfMahnungRenderResult.Fail(word.ErrorMessage ?? "Word-Vorlage konnte nicht gerendert werden.");
    }
}
