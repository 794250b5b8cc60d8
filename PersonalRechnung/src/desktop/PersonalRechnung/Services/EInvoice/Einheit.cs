using s2industries.ZUGFeRD;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Deutsche Namen der UN/ECE-Einheitencodes (Recommendation 20/21), die die E-Rechnung verwendet.
/// </summary>
public static class Einheit
{
    /// <summary>
    /// Readable aliases for the library's codes. As const values they are compiled into their
    /// callers, so changing one requires rebuilding those callers.
    /// </summary>
    public const QuantityCodes Stueck = QuantityCodes.H87;
    public const QuantityCodes Stunde = QuantityCodes.HUR;
    public const QuantityCodes Minute = QuantityCodes.MIN;
    public const QuantityCodes Tag = QuantityCodes.DAY;
    public const QuantityCodes Woche = QuantityCodes.WEE;
    public const QuantityCodes Monat = QuantityCodes.MON;
    public const QuantityCodes Jahr = QuantityCodes.ANN;
    public const QuantityCodes Kilogramm = QuantityCodes.KGM;
    public const QuantityCodes Gramm = QuantityCodes.GRM;
    public const QuantityCodes Tonne = QuantityCodes.TNE;
    public const QuantityCodes Liter = QuantityCodes.LTR;
    public const QuantityCodes Milliliter = QuantityCodes.MLT;
    public const QuantityCodes Meter = QuantityCodes.MTR;
    public const QuantityCodes Zentimeter = QuantityCodes.CMT;
    public const QuantityCodes Millimeter = QuantityCodes.MMT;
    public const QuantityCodes QuadratMeter = QuantityCodes.MTK;
    public const QuantityCodes Set = QuantityCodes.SET;
    /// <summary>
    /// LS is the lump-sum code.
    /// </summary>
    public const QuantityCodes Pauschal = QuantityCodes.LS;
}
