/*
 * Defines the reason codes that TelemetryValidator writes into each violation. The values are
 * lowercase snake-case strings, and ContractValidationResult.Codes de-duplicates them by ordinal
 * comparison, so renaming a value changes what callers receive and match on.
 */
namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>Stabile Ablehnungsgründe der Validierung.</summary>
public static class ContractViolationCodes
{
    public const string PayloadEmpty = "payload_empty";
    public const string SchemaVersionUnsupported = "schema_version_unsupported";
    public const string InstallationIdInvalid = "installation_id_invalid";
    public const string SessionIdInvalid = "session_id_invalid";
    public const string TesterIdInvalid = "tester_id_invalid";
    public const string EventCountOutOfRange = "event_count_out_of_range";
    public const string EventUnknown = "event_unknown";
    public const string FieldUnknown = "field_unknown";
    public const string FieldMissing = "field_missing";
    public const string FieldValueInvalid = "field_value_invalid";
    /// <summary>
    /// The validator also reports this code for a null field value, not only for one longer than
    /// MaxValueLength.
    /// </summary>
    public const string FieldValueTooLong = "field_value_too_long";
    public const string FieldCountExceeded = "field_count_exceeded";
    public const string FeedbackCategoryUnknown = "feedback_category_unknown";
    public const string FeedbackTextTooLong = "feedback_text_too_long";
}
