/*
 * Turns the JSON catalog, taken from the embedded resource or from a string, into definitions of
 * events, their typed fields and the feedback section, and answers lookups by name. Parse reads
 * the root properties in a fixed order and throws on the first missing or malformed required part,
 * so a catalog either loads completely or not at all. Event lookup uses an ordinal dictionary
 * built once in the constructor, while feedback categories and context fields are searched
 * linearly. FeedbackValidator reads the Feedback part for its checks.
 */
using System.Text.Json;

namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>
/// Der zentrale, versionierte Ereignis- und Feldkatalog.
///
/// Der Katalog ist die einzige sanktionierte Form der Beobachtung: nur was hier
/// steht, ist als Ereignis oder Feld zulässig.
/// </summary>
public sealed class TelemetryCatalog
{
    /// <summary>Dateiname des Katalogs.</summary>
    public const string FileName = "telemetry-catalog.json";

    /// <summary>Ressourcenname der in die Assembly eingebetteten Kopie.</summary>
    public const string ResourceName = "PersonalRechnung.Telemetry.Contracts.telemetry-catalog.json";

    /// <summary>
    /// Ordinal, case-sensitive index over Events, used by Find.
    /// </summary>
    private readonly Dictionary<string, TelemetryEventDefinition> _eventsByName;

    /// <summary>
    /// Private, so Parse is the only way to create a catalog, and every instance has passed its
    /// checks.
    /// </summary>
    private TelemetryCatalog(
        string catalogVersion,
        int schemaVersion,
        IReadOnlyList<int> supportedSchemaVersions,
        IReadOnlyList<TelemetryEventDefinition> events,
        FeedbackCatalogDefinition feedback)
    {
        CatalogVersion = catalogVersion;
        SchemaVersion = schemaVersion;
        SupportedSchemaVersions = supportedSchemaVersions;
        Events = events;
        Feedback = feedback;
        // ToDictionary throws on duplicate event names, so a catalog that lists one name twice
        // fails when it is constructed.
        _eventsByName = events.ToDictionary(e => e.Name, StringComparer.Ordinal);
    }

    /// <summary>Versionskennung der Katalog-Datei.</summary>
    public string CatalogVersion { get; }

    /// <summary>Aktuell erzeugte Vertragsversion.</summary>
    public int SchemaVersion { get; }

    /// <summary>
    /// Alle Vertragsversionen, die diese Anwendung noch versteht.
    /// </summary>
    public IReadOnlyList<int> SupportedSchemaVersions { get; }

    /// <summary>Alle zulässigen Ereignisse, in Katalogreihenfolge.</summary>
    public IReadOnlyList<TelemetryEventDefinition> Events { get; }

    public FeedbackCatalogDefinition Feedback { get; }

    /// <summary>Lädt die mit der Anwendung ausgelieferte Katalogkopie.</summary>
    public static TelemetryCatalog LoadEmbedded()
    {
        var assembly = typeof(TelemetryCatalog).Assembly;
        // GetManifestResourceStream returns null when no resource has this name. That case becomes
        // an exception that names the missing resource.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Eingebetteter Katalog '{ResourceName}' fehlt.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Parst eine Katalogdatei. Wirft bei einer strukturell kaputten Datei —
    /// ein Katalog ohne Ereignisse muss laut scheitern.
    /// </summary>
    public static TelemetryCatalog Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        var catalogVersion = ReadRequiredString(root, "catalogVersion");
        var schemaVersion = ReadRequiredInt(root, "schemaVersion");

        var supported = new List<int>();
        // supportedSchemaVersions is optional. A missing or non-array value leaves the list empty,
        // and GetInt32 throws on entries that are not integers.
        if (root.TryGetProperty("supportedSchemaVersions", out var supportedElement) &&
            supportedElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in supportedElement.EnumerateArray())
            {
                supported.Add(item.GetInt32());
            }
        }

        // The current version is appended when it is missing, so
        // IsSchemaVersionSupported(SchemaVersion) is always true. For example, schemaVersion 3
        // with [1, 2] yields [1, 2, 3].
        if (!supported.Contains(schemaVersion))
        {
            supported.Add(schemaVersion);
        }

        var events = new List<TelemetryEventDefinition>();
        // Each event is parsed immediately, so the first malformed event aborts the whole parse.
        foreach (var element in ReadRequiredArray(root, "events"))
        {
            events.Add(ParseEvent(element));
        }

        // Feedback is parsed before the empty-events check, so a missing feedback section is
        // reported even when the events list is also empty.
        var feedback = ParseFeedback(root);

        // An empty events array passes ReadRequiredArray and is rejected only here.
        if (events.Count == 0)
        {
            throw new InvalidOperationException("Katalog enthaelt kein einziges Ereignis.");
        }

        return new TelemetryCatalog(catalogVersion, schemaVersion, supported, events, feedback);
    }

    /// <summary>Ereignis per Namen. <c>null</c>, wenn der Name nicht im Katalog steht.</summary>
    public TelemetryEventDefinition? Find(string? eventName)
    {
        // Null or empty names return null before the lookup, because the dictionary would throw on
        // a null key.
        return string.IsNullOrEmpty(eventName) ? null : _eventsByName.GetValueOrDefault(eventName);
    }

    /// <summary>Ob eine Vertragsversion hier gelesen werden kann.</summary>
    public bool IsSchemaVersionSupported(int version)
    {
        return SupportedSchemaVersions.Contains(version);
    }

    private static TelemetryEventDefinition ParseEvent(JsonElement element)
    {
        var name = ReadRequiredString(element, "name");
        var purpose = ReadRequiredString(element, "purpose");
        // status is optional. It defaults to "stable" when it is missing or JSON null; GetString
        // throws when it is any other non-string value.
        var status = element.TryGetProperty("status", out var statusElement)
            ? statusElement.GetString() ?? "stable"
            : "stable";

        var fields = new List<TelemetryFieldDefinition>();
        foreach (var fieldElement in ReadRequiredArray(element, "fields"))
        {
            fields.Add(ParseField(fieldElement));
        }

        // An event must declare at least one field; an empty fields array throws.
        if (fields.Count == 0)
        {
            throw new InvalidOperationException($"Ereignis '{name}' hat kein Feld.");
        }

        return new TelemetryEventDefinition(name, purpose, status, fields);
    }

    private static TelemetryFieldDefinition ParseField(JsonElement element)
    {
        var name = ReadRequiredString(element, "name");
        var typeName = ReadRequiredString(element, "type");

        // Type names match case-sensitively, and any unlisted name throws. No field can carry a
        // type outside TelemetryFieldType.
        var type = typeName switch
        {
            "id" => TelemetryFieldType.Id,
            "bool" => TelemetryFieldType.Bool,
            "ms" => TelemetryFieldType.Ms,
            "count" => TelemetryFieldType.Count,
            "version" => TelemetryFieldType.Version,
            "enum" => TelemetryFieldType.Enum,
            _ => throw new InvalidOperationException(
                $"Feld '{name}': unbekannter Typ '{typeName}'. Freitext ist nicht vorgesehen."),
        };

        // Only a literal JSON true makes a field required; a missing property, false, or the
        // string "true" all yield false.
        var required = element.TryGetProperty("required", out var requiredElement) &&
                       requiredElement.ValueKind == JsonValueKind.True;

        IReadOnlyList<string>? allowed = null;
        if (element.TryGetProperty("allowed", out var allowedElement) &&
            allowedElement.ValueKind == JsonValueKind.Array)
        {
            // JSON null and empty strings are dropped from allowed. A list is kept for non-enum
            // types too.
            allowed = allowedElement.EnumerateArray()
                .Select(v => v.GetString() ?? string.Empty)
                .Where(v => v.Length > 0)
                .ToList();
        }

        // Checked after filtering, so an enum whose allowed list is ["", null] ends up empty and
        // throws.
        if (type == TelemetryFieldType.Enum && (allowed is null || allowed.Count == 0))
        {
            throw new InvalidOperationException($"Feld '{name}': Typ 'enum' braucht 'allowed'.");
        }

        return new TelemetryFieldDefinition(name, type, required, allowed);
    }

    private static FeedbackCatalogDefinition ParseFeedback(JsonElement root)
    {
        // The feedback section is mandatory and must be a JSON object.
        if (!root.TryGetProperty("feedback", out var feedback) ||
            feedback.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Katalog enthaelt keinen Abschnitt 'feedback'.");
        }

        // Categories are filtered the same way as allowed values, and at least one non-empty
        // category must remain.
        var categories = ReadRequiredArray(feedback, "categories")
            .Select(v => v.GetString() ?? string.Empty)
            .Where(v => v.Length > 0)
            .ToList();
        if (categories.Count == 0)
        {
            throw new InvalidOperationException("Feedback braucht mindestens eine Kategorie.");
        }

        var maxTextLength = ReadRequiredInt(feedback, "maxTextLength");
        // Context fields go through ParseField, so enum context fields need allowed values as
        // well. An empty contextFields list is accepted.
        var contextFields = ReadRequiredArray(feedback, "contextFields")
            .Select(ParseField)
            .ToList();

        return new FeedbackCatalogDefinition(categories, maxTextLength, contextFields);
    }

    private static string ReadRequiredString(JsonElement element, string propertyName)
    {
        // Whitespace-only strings count as missing, just like absent or non-string properties.
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException($"Katalog: '{propertyName}' fehlt oder ist leer.");
        }

        return value.GetString()!;
    }

    private static int ReadRequiredInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            throw new InvalidOperationException($"Katalog: '{propertyName}' fehlt oder ist keine Zahl.");
        }

        // GetInt32 throws for numbers that are not 32-bit integers, such as 1.5.
        return value.GetInt32();
    }

    private static IEnumerable<JsonElement> ReadRequiredArray(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"Katalog: '{propertyName}' fehlt oder ist keine Liste.");
        }

        // Returns a lazy enumerator over the JsonDocument. Every caller consumes it inside Parse,
        // before the document is disposed.
        return value.EnumerateArray();
    }
}

/// <summary>Ein zulässiges Ereignis mit seinen erlaubten Feldern.</summary>
public sealed record TelemetryEventDefinition(
    string Name,
    string Purpose,
    string Status,
    IReadOnlyList<TelemetryFieldDefinition> Fields)
{
    /// <summary>Feldbeschreibung, oder <c>null</c>, wenn das Feld nicht zum Ereignis gehört.</summary>
    public TelemetryFieldDefinition? FindField(string name)
    {
        // Linear ordinal search; if two fields share a name, the first one wins.
        return Fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));
    }
}

/// <summary>Ein erlaubtes Feld mit strenger Typdefinition.</summary>
/// <param name="Name">Feldname.</param>
/// <param name="Type">Typ. Freitext gibt es bewusst nicht.</param>
/// <param name="Required">Ein Ereignis ohne dieses Feld ist ungültig.</param>
/// <param name="Allowed">Nur bei <see cref="TelemetryFieldType.Enum"/>.</param>
public sealed record TelemetryFieldDefinition(
    string Name,
    TelemetryFieldType Type,
    bool Required = false,
    IReadOnlyList<string>? Allowed = null);

/// <summary>Freitextlose Feldtypen.</summary>
public enum TelemetryFieldType
{
    /// <summary>Technische Kennung, z. B. Funktion, Schritt, Grund-Code.</summary>
    Id,

    /// <summary>Ja/Nein als <c>"true"</c>/<c>"false"</c>.</summary>
    Bool,

    /// <summary>Millisekunden als nichtnegative Ganzzahl.</summary>
    Ms,

    /// <summary>Anzahl als nichtnegative Ganzzahl. Keine Geldbeträge.</summary>
    Count,

    /// <summary>Programmversion, z. B. <c>0.9.6</c>. Kein Buildzeitstempel.</summary>
    Version,

    /// <summary>Nur ein Wert aus <see cref="TelemetryFieldDefinition.Allowed"/>.</summary>
    Enum,
}

/// <summary>Bereitstellungsteil des Katalogs mit dem Feedback-Rahmen.</summary>
public sealed record FeedbackCatalogDefinition(
    IReadOnlyList<string> Categories,
    int MaxTextLength,
    IReadOnlyList<TelemetryFieldDefinition> ContextFields)
{
    /// <summary>Ob die Kategorie zum sanktionierten Feedback-Rahmen gehört.</summary>
    public bool IsKnownCategory(string? categoryId)
    {
        // Null or empty ids are never known; other ids match ordinally and case-sensitively.
        return !string.IsNullOrEmpty(categoryId) &&
               Categories.Contains(categoryId, StringComparer.Ordinal);
    }

    /// <summary>Ein zulässiges Feedback-Kontextfeld, oder <c>null</c>.</summary>
    public TelemetryFieldDefinition? FindContextField(string name)
    {
        // Linear ordinal search; if two context fields share a name, the first one wins.
        return ContextFields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.Ordinal));
    }
}
