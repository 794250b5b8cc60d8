/*
 * Wraps the outcome of the optional external XRechnung validator in a status plus a message. The
 * factory methods supply fixed German messages and an empty detail list, with two exceptions:
 * ToolError takes the caller's message, and Invalid carries the validator's findings.
 */
namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Ergebnis der optionalen externen XRechnung-/EN-16931-Schema-Validierung.
/// </summary>
public sealed record XRechnungValidationResult(
    XRechnungValidationStatus Status,
    string Message,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// The message names the environment variable that points to the validator.
    /// </summary>
    public static XRechnungValidationResult NotConfigured() =>
        new(XRechnungValidationStatus.NotConfigured,
            "Kein externer XRechnung-Validator konfiguriert (PERSONALRECHNUNG_XRECHNUNG_VALIDATOR_PATH).",
            Array.Empty<string>());

    public static XRechnungValidationResult ToolError(string message) =>
        new(XRechnungValidationStatus.ToolError, message, Array.Empty<string>());

    public static XRechnungValidationResult Valid() =>
        new(XRechnungValidationStatus.Valid, "Externer Validator: keine Fehler.", Array.Empty<string>());

    public static XRechnungValidationResult Invalid(IReadOnlyList<string> details) =>
        new(XRechnungValidationStatus.Invalid, "Externer Validator meldet Fehler.", details);
}
