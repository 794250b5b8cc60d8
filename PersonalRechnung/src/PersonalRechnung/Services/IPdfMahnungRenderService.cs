/*
 * Renders a Mahnung PDF straight from a view-model row, MahnfallRowViewModel, plus EigeneDaten.
 */
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung.Services;

public interface IPdfMahnungRenderService
{
    Task<PdfMahnungRenderResult> RenderMahnungPdfAsync(MahnfallRowViewModel mahnfall, EigeneDaten eigeneDaten);
}
