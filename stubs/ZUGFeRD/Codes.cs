// Stand-in for s2industries.ZUGFeRD, not served here: the code lists PersonalRechnung uses.
namespace s2industries.ZUGFeRD;

/// <summary>Document type code (UNTDID 1001).</summary>
public enum InvoiceType
{
    /// <summary>
    /// Only code 380 is defined; the library's InvoiceType also has credit notes and other document
    /// types.
    /// </summary>
    Invoice = 380,
}

/// <summary>Payment means type code (UNTDID 4461).</summary>
public enum PaymentMeansTypeCodes
{
    CreditTransfer = 30,
}

/// <summary>Tax type code (UNTDID 5153).</summary>
public enum TaxTypes
{
    VAT,
}

/// <summary>VAT category code (UNTDID 5305, EN 16931 subset).</summary>
public enum TaxCategoryCodes
{
    AE, E, G, K, L, M, O, S, Z,
}

/// <summary>Scheme of a seller tax registration: VA = VAT id, FC = national tax number.</summary>
public enum TaxRegistrationSchemeID
{
    VA,
    FC,
}

/// <summary>Unit codes (UN/ECE Recommendation 20/21) written as <c>unitCode</c>.</summary>
public enum QuantityCodes
{
    H87, // piece
    C62, // one (unit)
    HUR, // hour
    MIN, // minute
    DAY, // day
    WEE, // week
    MON, // month
    ANN, // year
    KGM, // kilogram
    GRM, // gram
    TNE, // tonne
    LTR, // litre
    MLT, // millilitre
    MTR, // metre
    CMT, // centimetre
    MMT, // millimetre
    MTK, // square metre
    SET, // set
    LS,  // lump sum
}

/// <summary>ZUGFeRD version of the written document.</summary>
public enum ZUGFeRDVersion
{
    /// <summary>
    /// Only 2.3 is defined here, unlike the library, which also writes versions 1 and 2.0.
    /// </summary>
    Version23,
}

/// <summary>Profile of the written document; decides the guideline id and the optional fields.</summary>
public enum Profile
{
    Basic,
    Comfort,
}

/// <summary>Syntax of the written document.</summary>
public enum ZUGFeRDFormats
{
    CII,
}

/// <summary>Currency codes (ISO 4217), parsed by name.</summary>
public enum CurrencyCodes
{
    AED, AFN, ALL, AMD, ANG, AOA, ARS, AUD, AWG, AZN, BAM, BBD, BDT, BGN, BHD, BIF, BMD, BND, BOB, BRL, BSD, BTN, BWP, BYN, BZD,
    CAD, CDF, CHF, CLP, CNY, COP, CRC, CUP, CVE, CZK, DJF, DKK, DOP, DZD, EGP, ERN, ETB, EUR, FJD, FKP, GBP, GEL, GHS, GIP, GMD,
    GNF, GTQ, GYD, HKD, HNL, HTG, HUF, IDR, ILS, INR, IQD, IRR, ISK, JMD, JOD, JPY, KES, KGS, KHR, KMF, KPW, KRW, KWD, KYD, KZT,
    LAK, LBP, LKR, LRD, LSL, LYD, MAD, MDL, MGA, MKD, MMK, MNT, MOP, MRU, MUR, MVR, MWK, MXN, MYR, MZN, NAD, NGN, NIO, NOK, NPR,
    NZD, OMR, PAB, PEN, PGK, PHP, PKR, PLN, PYG, QAR, RON, RSD, RUB, RWF, SAR, SBD, SCR, SDG, SEK, SGD, SHP, SLE, SOS, SRD, SSP,
    STN, SYP, SZL, THB, TJS, TMT, TND, TOP, TRY, TTD, TWD, TZS, UAH, UGX, USD, UYU, UZS, VES, VND, VUV, WST, XAF, XCD, XOF, XPF,
    YER, ZAR, ZMW, ZWL,
}

/// <summary>Country codes (ISO 3166-1 alpha-2), parsed by name.</summary>
public enum CountryCodes
{
    AD, AE, AF, AG, AI, AL, AM, AO, AQ, AR, AS, AT, AU, AW, AX, AZ, BA, BB, BD, BE, BF, BG, BH, BI, BJ, BL, BM, BN, BO, BQ, BR,
    BS, BT, BV, BW, BY, BZ, CA, CC, CD, CF, CG, CH, CI, CK, CL, CM, CN, CO, CR, CU, CV, CW, CX, CY, CZ, DE, DJ, DK, DM, DO, DZ,
    EC, EE, EG, EH, ER, ES, ET, FI, FJ, FK, FM, FO, FR, GA, GB, GD, GE, GF, GG, GH, GI, GL, GM, GN, GP, GQ, GR, GS, GT, GU, GW,
    GY, HK, HM, HN, HR, HT, HU, ID, IE, IL, IM, IN, IO, IQ, IR, IS, IT, JE, JM, JO, JP, KE, KG, KH, KI, KM, KN, KP, KR, KW, KY,
    KZ, LA, LB, LC, LI, LK, LR, LS, LT, LU, LV, LY, MA, MC, MD, ME, MF, MG, MH, MK, ML, MM, MN, MO, MP, MQ, MR, MS, MT, MU, MV,
    MW, MX, MY, MZ, NA, NC, NE, NF, NG, NI, NL, NO, NP, NR, NU, NZ, OM, PA, PE, PF, PG, PH, PK, PL, PM, PN, PR, PS, PT, PW, PY,
    QA, RE, RO, RS, RU, RW, SA, SB, SC, SD, SE, SG, SH, SI, SJ, SK, SL, SM, SN, SO, SR, SS, ST, SV, SX, SY, SZ, TC, TD, TF, TG,
    TH, TJ, TK, TL, TM, TN, TO, TR, TT, TV, TW, TZ, UA, UG, UM, US, UY, UZ, VA, VC, VE, VG, VI, VN, VU, WF, WS, XI, YE, YT, ZA,
    ZM, ZW,
}
