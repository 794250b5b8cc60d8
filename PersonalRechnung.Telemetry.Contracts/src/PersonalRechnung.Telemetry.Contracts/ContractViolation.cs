/*
 * Carries validation outcomes: each violation pairs a stable code with a subject and an optional
 * field, and a result counts as valid only when it holds no violations.
 */
namespace PersonalRechnung.Telemetry.Contracts;

public sealed record ContractViolation(string Code, string Subject, string? Field);

public sealed class ContractValidationResult(IReadOnlyList<ContractViolation> violations)
{
    public static ContractValidationResult Valid { get; } = new([]);

    public IReadOnlyList<ContractViolation> Violations { get; } = violations;

    public bool IsValid => Violations.Count == 0;

    public IEnumerable<string> Codes => Violations.Select(v => v.Code).Distinct(StringComparer.Ordinal);
}
