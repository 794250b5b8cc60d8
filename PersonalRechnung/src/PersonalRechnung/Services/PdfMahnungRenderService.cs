/*
 * Renders a dunning letter PDF through an assembly that is loaded by name at runtime and used only
 * through reflection. A static Current property yields the provider instance. A payload object is
 * created and filled property by property from the dunning case and the company data. Its
 * GenerateMahnungPdfAsync method is then invoked, and the Task<byte[]> it returns is awaited. A
 * missing provider, payload type or method, or a result of the wrong type, gives a Fail result
 * with a localized message. Exceptions from loading the assembly or from the rendering itself
 * propagate to the caller.
 */
using System.Reflection;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Services;

/// <summary>
/// Success pairs with PdfBytes from Ok, and failure pairs with ErrorMessage from Fail; the other
/// field is null.
/// </summary>
public sealed record PdfMahnungRenderResult(bool Success, byte[]? PdfBytes, string? ErrorMessage)
{
    public static PdfMahnungRenderResult Ok(byte[] pdfBytes) => new(true, pdfBytes, null);
    public static PdfMahnungRenderResult Fail(string errorMessage) => new(false, null, errorMessage);
}

public sealed class PdfMahnungRenderService : IPdfMahnungRenderService
{
    public async Task<PdfMahnungRenderResult> RenderMahnungPdfAsync(MahnfallRowViewModel mahnfall, EigeneDaten eigeneDaten)
    {
        // Assembly.Load throws if the assembly cannot be found, so that case ends in an exception
        // rather than a Fail result.
        var assembly = Assembly.Load("PersonalRechnung.Html2Pdf.Interfaces");
        var providerType = assembly.GetType("PersonalRechnungAvalonia.Models.PdfExportServiceProvider");
        var payloadType = assembly.GetType("PersonalRechnungAvalonia.Models.MahnungPdfPayload");

        // This is null when the type is missing, the property is missing or Current itself returns
        // null.
        var provider = providerType
            ?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)
            ?.GetValue(null);

        if (provider is null || payloadType is null)
        {
            return PdfMahnungRenderResult.Fail(
                AppText.Get("Pdf_Error_ExportNichtVerfuegbar"));
        }

        // The method is looked up by name only; an overloaded name would make GetMethod throw
        // AmbiguousMatchException.
        var methodInfo = provider.GetType().GetMethod("GenerateMahnungPdfAsync");
        if (methodInfo is null)
        {
            return PdfMahnungRenderResult.Fail(
                AppText.Get("Pdf_Error_ExportmethodeNichtGefunden"));
        }

        var payload = Activator.CreateInstance(payloadType);
        // If the policy step for the next level has no text block, a generic sentence prefixed
        // with the level value is used.
        var stufe = eigeneDaten.MahnPolicy.GetStufe(mahnfall.NaechsteMahnstufe);
        var mahntext = string.IsNullOrWhiteSpace(stufe.Textbaustein)
            ? $"{mahnfall.NaechsteMahnstufe}: Bitte begleichen Sie den offenen Betrag zeitnah."
            : stufe.Textbaustein;

        // SetProp silently skips names the payload type lacks, so a misspelled name leaves that
        // payload property at its default.
        SetProp(payload, "Rechnungsnummer", mahnfall.Rechnungsnummer);
        SetProp(payload, "Rechnungsdatum", mahnfall.Rechnungsdatum);
        SetProp(payload, "Faelligkeitsdatum", mahnfall.Faelligkeitsdatum);
        SetProp(payload, "Mahnungsdatum", DateOnly.FromDateTime(DateTime.Today));
        SetProp(payload, "Mahnstufe", mahnfall.NaechsteMahnstufe);
        SetProp(payload, "KundeName", mahnfall.Kunde);
        SetProp(payload, "KundeAdresseZeile1", mahnfall.KundeAdresseZeile1);
        SetProp(payload, "KundeAdresseZeile2", mahnfall.KundeAdresseZeile2);
        SetProp(payload, "KundeAdresseZeile3", mahnfall.KundeAdresseZeile3);
        SetProp(payload, "OffenerBetrag", mahnfall.OffenerBetrag.ToDecimal());
        SetProp(payload, "Mahngebuehr", mahnfall.Mahngebuehr.ToDecimal());
        SetProp(payload, "VerzugszinsProzent", mahnfall.VerzugszinsProzent);
        SetProp(payload, "VerzugszinsBetrag", mahnfall.VerzugszinsBetrag.ToDecimal());
        // The total is the sum of the three amounts, for example 100.00 + 5.00 + 1.20 = 106.20.
        SetProp(payload, "Gesamtforderung", mahnfall.OffenerBetrag.ToDecimal() + mahnfall.Mahngebuehr.ToDecimal() + mahnfall.VerzugszinsBetrag.ToDecimal());
        // The shipping method is passed as the enum name string, and it is always Normalbrief
        // here.
        SetProp(payload, "Versandart", MahnVersandart.Normalbrief.ToString());
        SetProp(payload, "Mahntext", mahntext);
        SetProp(payload, "TemplateName", "Mahnung.cshtml");
        SetProp(payload, "EigeneDaten", eigeneDaten);

        // An exception thrown synchronously by the method arrives wrapped in
        // TargetInvocationException; any result that is not Task<byte[]> becomes a Fail.
        if (methodInfo.Invoke(provider, new[] { payload }) is not Task<byte[]> pdfTask)
        {
            return PdfMahnungRenderResult.Fail(
                AppText.Get("Pdf_Error_ExportNichtGestartet"));
        }

        var bytes = await pdfTask;
        return PdfMahnungRenderResult.Ok(bytes);
    }

    /// <summary>
    /// The value's runtime type must fit the property, otherwise SetValue throws ArgumentException.
    /// </summary>
    private static void SetProp(object target, string name, object? value)
    {
        target.GetType().GetProperty(name)?.SetValue(target, value);
    }
}
