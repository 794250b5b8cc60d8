/*
 * Contract for rendering a named HTML template with a model into a string.
 */
using PersonalRechnung.Models;

namespace PersonalRechnung.Models;

public interface IHtmlTemplateRenderer
{
    Task<string> RenderAsync<T>(string templateName, T model);
}
