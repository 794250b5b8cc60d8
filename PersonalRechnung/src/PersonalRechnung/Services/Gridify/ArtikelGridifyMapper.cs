/*
 * Shared Gridify mapper that lets Artikel queries filter and sort through the generated property
 * mappings.
 */
using PersonalRechnung.Core.Models;
using Gridify;

namespace PersonalRechnung.Services.Gridify;

/// <summary>
/// Gridify-Mapper für Artikel.
/// </summary>
public static class ArtikelGridifyMapper
{
    public static readonly GridifyMapper<Artikel> Mapper = new GridifyMapper<Artikel>()
        .GenerateMappings();
}
