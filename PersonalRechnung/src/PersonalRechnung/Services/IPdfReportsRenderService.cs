/*
 * Renders a ReportsPdfRenderModel to a PDF result, without cancellation.
 */
using System.Threading.Tasks;

namespace PersonalRechnung.Services;

public interface IPdfReportsRenderService
{
    Task<PdfReportsRenderResult> RenderReportsPdfAsync(ReportsPdfRenderModel model);
}
