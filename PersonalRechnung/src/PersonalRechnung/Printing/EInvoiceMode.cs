/*
 * E-invoice output modes; None is explicitly zero, the enum default.
 */
namespace PersonalRechnung.Printing;

public enum EInvoiceMode
{
    None = 0,

    Zugferd,

    XRechnung,

    NurXml
}
