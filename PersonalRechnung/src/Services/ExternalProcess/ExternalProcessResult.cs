namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Exit-Code und kombinierte (stdout+stderr) Ausgabe eines externen Prozesses.
/// </summary>
public sealed record ExternalProcessResult(int ExitCode, string Output);
