/*
 * Saves already rendered PDF bytes for a Rechnung, with EigeneDaten and a suggested file name,
 * returning a save result.
 */
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public interface IPdfInvoiceSaveService
{
    Task<PdfInvoiceSaveResult> SaveInvoicePdfAsync(
        Rechnung rechnung,
        EigeneDaten eigeneDaten,
        byte[] pdfBytes,
        string suggestedFileName,
        CancellationToken ct = default);
}
