/*
 * Renders a Rechnung with EigeneDaten to a PDF result; no cancellation token is taken.
 */
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public interface IPdfInvoiceRenderService
{
    Task<PdfInvoiceRenderResult> RenderInvoicePdfAsync(Rechnung rechnung, EigeneDaten eigeneDaten);
}
