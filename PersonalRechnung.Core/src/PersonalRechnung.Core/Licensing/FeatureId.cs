/*
 * Typed feature keys and the fixed set of keys that license features are compared against.
 */
namespace PersonalRechnung.Core.Licensing;

/// <summary>
/// Record-struct equality compares Value, so two ids built from the same string are equal and work
/// as dictionary or set keys.
/// </summary>
public readonly record struct FeatureId(string Value)
{
    /// <summary>
    /// Returns the bare key instead of the record's generated "FeatureId { Value = ... }" text.
    /// </summary>
    public override string ToString() => Value;
}

public static class FeatureIds
{
    public static readonly FeatureId EInvoiceEN16931 = new("einvoice.en16931");
    public static readonly FeatureId Banking         = new("banking");
    public static readonly FeatureId Inventory       = new("inventory");
    public static readonly FeatureId MultiUser       = new("multiuser");
    public static readonly FeatureId UiReports       = new("ui.reports");
    public static readonly FeatureId UiDunning       = new("ui.dunning");
    public static readonly FeatureId UiPayments      = new("ui.payments");
    public static readonly FeatureId UiAccounts      = new("ui.accounts");
    public static readonly FeatureId PdfOhneFreiVermerk = new("pdf.ohne-frei-vermerk");
}
