/*
 * A named check outcome, whose Ok and Error factories set IsValid to true or false and keep the
 * given message.
 */
using PersonalRechnung.Core.Models;
using s2industries.ZUGFeRD;

namespace PersonalRechnung.Services.EInvoice;

public sealed record EInvoiceCheck(string Name, bool IsValid, string Message)
{
    public static EInvoiceCheck Ok(string name, string message) => new(name, true, message);
    public static EInvoiceCheck Error(string name, string message) => new(name, false, message);
}
