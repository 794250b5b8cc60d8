namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Optionale externe Prüfung eines E-Rechnungs-XMLs (z. B. KoSIT-Validator).
/// </summary>
public interface IExternalXRechnungValidator
{
    Task<XRechnungValidationResult> ValidateXmlAsync(string xml, CancellationToken ct = default);
}
