/*
 * Shared Gridify mapper that lets Rechnung queries filter and sort through the generated property
 * mappings.
 */
using PersonalRechnung.Core.Models;
using Gridify;

namespace PersonalRechnung.Services.Gridify;

/// <summary>
/// Gridify-Mapper für Rechnungen.
/// </summary>
public static class RechnungGridifyMapper
{
    public static readonly GridifyMapper<Rechnung> Mapper = new GridifyMapper<Rechnung>()
        .GenerateMappings();
}
