/*
 * Checks a telemetry envelope against a catalog and collects every contract violation instead of
 * stopping at the first. Envelope checks run first: schema version, installation and session
 * GUIDs, and the optional tester id. The event count comes next, and an empty or oversized event
 * list ends validation there. Otherwise each event is looked up by name in the catalog. Its
 * supplied fields are then checked for being known, for length and, through IsValueValid, for
 * type. Last, the catalog's required fields are checked for presence.
 */
using System.Text.RegularExpressions;

namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>Vertragsvalidierung eines Batches.</summary>
public static class TelemetryValidator
{
    /// <summary>
    /// Matches a lowercase letter followed by up to 31 of a-z, digits, underscore or dot, so at
    /// most 32 characters; "app.start_1" passes and "1app" fails.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_.]{0,31}$", RegexOptions.Compiled);
    private static readonly Regex VersionPattern = new(@"^\d{1,3}(\.\d{1,3}){1,3}$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts up to seven digits, so Ms and Count values range from 0 to 9999999; leading zeros
    /// such as "007" pass.
    /// </summary>
    private static readonly Regex DigitsPattern = new(@"^\d{1,7}$", RegexOptions.Compiled);

    /// <summary>Prüft einen Batch gegen den Katalog; ohne Eingabe sind die Standardlimits gewählt.</summary>
    public static ContractValidationResult Validate(
        TelemetryEnvelope envelope,
        TelemetryCatalog catalog,
        TelemetryLimits? limits = null)
    {
        // A null catalog throws, while a null envelope is reported as a PayloadEmpty violation
        // below.
        ArgumentNullException.ThrowIfNull(catalog);
        limits ??= TelemetryLimits.Default;

        if (envelope is null)
        {
            return new ContractValidationResult(
                [new ContractViolation(ContractViolationCodes.PayloadEmpty, "envelope", null)]);
        }

        var violations = new List<ContractViolation>();
        if (!catalog.IsSchemaVersionSupported(envelope.SchemaVersion))
        {
            violations.Add(new ContractViolation(
                ContractViolationCodes.SchemaVersionUnsupported, "envelope", nameof(envelope.SchemaVersion)));
        }

        // Any format Guid.TryParse accepts passes here, for example with or without hyphens or
        // braces.
        if (!Guid.TryParse(envelope.InstallationId, out _))
        {
            violations.Add(new ContractViolation(
                ContractViolationCodes.InstallationIdInvalid, "envelope", nameof(envelope.InstallationId)));
        }

        if (!Guid.TryParse(envelope.SessionId, out _))
        {
            violations.Add(new ContractViolation(
                ContractViolationCodes.SessionIdInvalid, "envelope", nameof(envelope.SessionId)));
        }

        // The tester id is optional, so null or empty skips the pattern check.
        if (!string.IsNullOrEmpty(envelope.TesterId) && !IdPattern.IsMatch(envelope.TesterId))
        {
            violations.Add(new ContractViolation(
                ContractViolationCodes.TesterIdInvalid, "envelope", nameof(envelope.TesterId)));
        }

        var events = envelope.Events ?? [];
        // Earlier envelope violations are kept in the result, but no event is inspected when the
        // count is 0 or above MaxEventsPerBatch.
        if (events.Count == 0 || events.Count > limits.MaxEventsPerBatch)
        {
            violations.Add(new ContractViolation(
                ContractViolationCodes.EventCountOutOfRange, "envelope", nameof(envelope.Events)));
            return new ContractValidationResult(violations);
        }

        foreach (var telemetryEvent in events)
        {
            ValidateEvent(telemetryEvent, catalog, limits, violations);
        }

        return new ContractValidationResult(violations);
    }

    /// <summary>Prüft einen einzelnen Wert gegen die Vorschrift des Felds.</summary>
    public static bool IsValueValid(TelemetryFieldDefinition field, string value)
    {
        ArgumentNullException.ThrowIfNull(field);
        // An empty or null value is invalid for every field type.
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // For Enum, a field without an Allowed list rejects every value, and matching is ordinal
        // and therefore case-sensitive.
        return field.Type switch
        {
            TelemetryFieldType.Id => IdPattern.IsMatch(value),
            TelemetryFieldType.Bool => value is "true" or "false",
            TelemetryFieldType.Ms => DigitsPattern.IsMatch(value),
            TelemetryFieldType.Count => DigitsPattern.IsMatch(value),
            TelemetryFieldType.Version => VersionPattern.IsMatch(value),
            TelemetryFieldType.Enum => field.Allowed is not null
                && field.Allowed.Contains(value, StringComparer.Ordinal),
            _ => false
        };
    }

    private static void ValidateEvent(
        TelemetryEvent telemetryEvent,
        TelemetryCatalog catalog,
        TelemetryLimits limits,
        List<ContractViolation> violations)
    {
        if (telemetryEvent is null)
        {
            violations.Add(new ContractViolation(ContractViolationCodes.PayloadEmpty, "event", null));
            return;
        }

        // A null event name is looked up as an empty string, and an unknown name becomes the
        // violation's subject.
        var name = telemetryEvent.Name ?? string.Empty;
        var definition = catalog.Find(name);
        if (definition is null)
        {
            violations.Add(new ContractViolation(ContractViolationCodes.EventUnknown, name, null));
            return;
        }

        var fields = telemetryEvent.Fields ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // Exceeding the field cap is reported, but the fields are still checked one by one.
        if (fields.Count > limits.MaxFieldsPerEvent)
        {
            violations.Add(new ContractViolation(ContractViolationCodes.FieldCountExceeded, name, null));
        }

        foreach (var (fieldName, value) in fields)
        {
            var field = definition.FindField(fieldName);
            if (field is null)
            {
                violations.Add(new ContractViolation(ContractViolationCodes.FieldUnknown, name, fieldName));
                continue;
            }

            // The continue skips the type check, so each bad value yields exactly one violation.
            if (value is null || value.Length > limits.MaxValueLength)
            {
                violations.Add(new ContractViolation(ContractViolationCodes.FieldValueTooLong, name, fieldName));
                continue;
            }

            if (!IsValueValid(field, value))
            {
                violations.Add(new ContractViolation(ContractViolationCodes.FieldValueInvalid, name, fieldName));
            }
        }

        // Presence is checked against the supplied keys, so a null Fields dictionary reports every
        // required field as missing.
        foreach (var required in definition.Fields.Where(f => f.Required))
        {
            if (!fields.ContainsKey(required.Name))
            {
                violations.Add(new ContractViolation(ContractViolationCodes.FieldMissing, name, required.Name));
            }
        }
    }
}
