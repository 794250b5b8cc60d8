/*
 * Builds serializer options for backups: indented output, null properties omitted, enums written
 * as names, and a contract modifier that strips the listed properties for each type. Properties
 * removed this way are neither written nor read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PersonalRechnung.Services.Sicherung;

public static class SicherungsJson
{
    public static JsonSerializerOptions Erstelle(IReadOnlyDictionary<Type, HashSet<string>> navigationsnamen)
        => new()
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { info => EntferneNavigationen(info, navigationsnamen) },
            },
        };

    /// <summary>
    /// The lookup matches info.Type exactly, so a derived type needs its own entry. The set is
    /// checked against the JSON property names, and non-object contracts such as collections are
    /// left alone.
    /// </summary>
    private static void EntferneNavigationen(JsonTypeInfo info, IReadOnlyDictionary<Type, HashSet<string>> navigationsnamen)
    {
        if (info.Kind != JsonTypeInfoKind.Object || info.Type is null)
            return;

        if (!navigationsnamen.TryGetValue(info.Type, out var namen) || namen.Count == 0)
            return;

        // Iterating backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (var idx = info.Properties.Count - 1; idx >= 0; idx--)
        {
            if (namen.Contains(info.Properties[idx].Name))
            {
                info.Properties.RemoveAt(idx);
            }
        }
    }
}
