/*
 * Checks a feedback submission against the catalog's feedback section and the size limits, and
 * collects every finding instead of stopping at the first one. A null submission yields a single
 * payload_empty finding. Otherwise the installation id must parse as a Guid, the category must be
 * listed, the text must fit the catalog's maximum, and the context is checked as a whole and entry
 * by entry. Each context entry gets at most one finding, because each failed check moves on to the
 * next entry.
 */
namespace PersonalRechnung.Telemetry.Contracts;

/// <summary>
/// Pflichtfeld-, Längen- und Privacy-Prüfung einer <see cref="FeedbackSubmission"/>.
/// </summary>
public static class FeedbackValidator
{
    public static ContractValidationResult Validate(
        FeedbackSubmission? submission,
        TelemetryCatalog catalog,
        TelemetryLimits? limits = null)
    {
        // The catalog is required and throws when null; limits may be omitted and then fall back
        // to TelemetryLimits.Default.
        ArgumentNullException.ThrowIfNull(catalog);
        limits ??= TelemetryLimits.Default;

        if (submission is null)
        {
            // Ein leeres Formular ist eine anzeigbare Nutzeraktion (AT-10), kein
            // Programmfehler — daher keine Ausnahme, sondern ein Befund.
            return new ContractValidationResult([new ContractViolation("payload_empty", "feedback", null)]);
        }

        var violations = new List<ContractViolation>();

        // The empty default of InstallationId fails here, so a submission without an id always
        // gets this finding.
        if (!Guid.TryParse(submission.InstallationId, out _))
        {
            violations.Add(new ContractViolation(
                "installation_id_invalid", "feedback", nameof(FeedbackSubmission.InstallationId)));
        }

        if (!catalog.Feedback.IsKnownCategory(submission.CategoryId))
        {
            violations.Add(new ContractViolation(
                "feedback_category_unknown", "feedback", nameof(FeedbackSubmission.CategoryId)));
        }

        var text = submission.Text;
        // Null text is allowed. Only text longer than MaxTextLength is flagged: with a maximum of
        // 500, a 501-character text is flagged and a 500-character text passes.
        if (text is not null && text.Length > catalog.Feedback.MaxTextLength)
        {
            violations.Add(new ContractViolation(
                "feedback_text_too_long", "feedback", nameof(FeedbackSubmission.Text)));
        }

        // A Context set to null through init is treated as empty, so the loop below does not
        // throw.
        var context = submission.Context ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // This count check is independent of the per-entry checks, so an oversized context can
        // produce this finding plus findings for individual entries.
        if (context.Count > limits.MaxFieldsPerEvent)
        {
            violations.Add(new ContractViolation("field_count_exceeded", "feedback", null));
        }

        foreach (var (fieldName, value) in context)
        {
            var field = catalog.Feedback.FindContextField(fieldName);
            if (field is null)
            {
                violations.Add(new ContractViolation("field_unknown", "feedback", fieldName));
                continue;
            }

            // A null value is reported under the same too-long code as an overlong value.
            if (value is null || value.Length > limits.MaxValueLength)
            {
                violations.Add(new ContractViolation("field_value_too_long", "feedback", fieldName));
                continue;
            }

            if (!TelemetryValidator.IsValueValid(field, value))
            {
                violations.Add(new ContractViolation("field_value_invalid", "feedback", fieldName));
            }
        }

        return new ContractValidationResult(violations);
    }
}
