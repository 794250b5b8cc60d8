namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Prüft ein erzeugtes E-Rechnungs-XML (CII) gegen die Kernfelder der EN 16931.
/// </summary>
public interface IEInvoiceValidationService
{
    IReadOnlyList<EInvoiceCheck> ValidateEn16931(string xml);
}
