/*
 * Checks the telemetry and feedback contract validators against the catalog embedded in the
 * contracts library. Envelopes are built around a single event and validated, and the tests look
 * only at which violation codes come back. Feedback submissions are checked for an accepted
 * category and for the text length limit that the catalog declares.
 */
using PersonalRechnung.Telemetry.Contracts;

namespace PersonalRechnung.Tests;

public class TelemetryContractsTests
{
    /// <summary>
    /// Loaded once and shared by every test, so the limits and versions used here always come from
    /// the same catalog.
    /// </summary>
    private static readonly TelemetryCatalog Catalog = TelemetryCatalog.LoadEmbedded();

    /// <summary>
    /// Copies both versions from the catalog, so only the event name and its fields decide the
    /// outcome; each call draws fresh installation and session ids.
    /// </summary>
    private static TelemetryEnvelope Envelope(string name, Dictionary<string, string> fields) => new()
    {
        SchemaVersion = Catalog.SchemaVersion,
        CatalogVersion = Catalog.CatalogVersion,
        InstallationId = Guid.NewGuid().ToString(),
        SessionId = Guid.NewGuid().ToString(),
        Events = [new TelemetryEvent { OccurredAtUtc = DateTimeOffset.UtcNow, Name = name, Fields = fields }],
    };

    [Fact]
    public void Valid_envelope_passes_and_violations_are_reported_with_their_codes()
    {
        var ok = TelemetryValidator.Validate(Envelope("mahnlauf_finished", new()
        {
            ["app_version"] = "1.2.0", ["outcome"] = "success", ["duration_ms"] = "120", ["created_count"] = "3",
        }), Catalog);
        Assert.Empty(ok.Violations);

        // The field map is empty, so the assertion only needs the unknown event name to be
        // reported. Other violations may appear alongside it.
        var unknown = TelemetryValidator.Validate(Envelope("kunde_angelegt", new()), Catalog);
        Assert.Contains(unknown.Violations, v => v.Code == ContractViolationCodes.EventUnknown);

        // created_count is left out as well, so the assertion requires the outcome violation to be
        // present without claiming it is the only one.
        var bad = TelemetryValidator.Validate(Envelope("mahnlauf_finished", new()
        {
            ["app_version"] = "1.2.0", ["outcome"] = "vielleicht", ["duration_ms"] = "120",
        }), Catalog);
        Assert.Contains(bad.Violations, v => v.Code == ContractViolationCodes.FieldValueInvalid && v.Field == "outcome");
    }

    [Fact]
    public void Feedback_with_known_category_passes_and_overlong_text_is_refused()
    {
        var submission = new FeedbackSubmission { InstallationId = Guid.NewGuid().ToString(), CategoryId = "bug", Text = "Absturz" };
        Assert.Empty(FeedbackValidator.Validate(submission, Catalog).Violations);

        var tooLong = new FeedbackSubmission
        {
            InstallationId = submission.InstallationId,
            CategoryId = "bug",
            Text = new string('x', Catalog.Feedback.MaxTextLength + 1),
        };
        Assert.Contains(FeedbackValidator.Validate(tooLong, Catalog).Violations,
            v => v.Code == ContractViolationCodes.FeedbackTextTooLong);
    }
}
