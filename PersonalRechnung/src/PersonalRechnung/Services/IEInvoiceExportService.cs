/*
 * Exports a Rechnung with EigeneDaten to EN 16931 output, returned asynchronously as a string.
 */
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public interface IEInvoiceExportService
{
    Task<string> ExportEN16931Async(Rechnung rechnung, EigeneDaten eigeneDaten, CancellationToken ct = default);
}
