/*
 * Runs an external validation program, named by an environment variable, on an XRechnung XML. The
 * XML is written to a unique temp file that is passed as the only argument. The exit code decides
 * between a valid and an invalid result, and the output lines become the error details. A missing
 * program path gives NotConfigured, and a program that cannot be run gives ToolError.
 */
using System.IO;

namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Ruft das in <c>PERSONALRECHNUNG_XRECHNUNG_VALIDATOR_PATH</c> genannte Prüfprogramm mit der
/// XML-Datei als Argument auf: Exit-Code 0 gilt als gültig, sonst sind die Ausgabezeilen die
/// Fehlerdetails. Ohne konfigurierten Pfad wird nichts geprüft (<see cref="XRechnungValidationStatus.NotConfigured"/>).
/// </summary>
public sealed class ExternalXRechnungValidator : IExternalXRechnungValidator
{
    public const string PfadVariable = "PERSONALRECHNUNG_XRECHNUNG_VALIDATOR_PATH";

    private static readonly TimeSpan Zeitlimit = TimeSpan.FromMinutes(2);

    private readonly IExternalProcess _process;
    private readonly string? _validatorPath;

    /// <summary>
    /// Both arguments can be injected; otherwise the system process runner is used and the
    /// environment variable is read once, at construction.
    /// </summary>
    public ExternalXRechnungValidator(IExternalProcess? process = null, string? validatorPath = null)
    {
        _process = process ?? new SystemProcess();
        _validatorPath = validatorPath ?? Environment.GetEnvironmentVariable(PfadVariable);
    }

    public async Task<XRechnungValidationResult> ValidateXmlAsync(string xml, CancellationToken ct = default)
    {
        // Blank or missing path: nothing is run and no file is written.
        if (string.IsNullOrWhiteSpace(_validatorPath))
            return XRechnungValidationResult.NotConfigured();

        var datei = Path.Combine(Path.GetTempPath(), $"xrechnung_{Guid.NewGuid():N}.xml");
        try
        {
            await File.WriteAllTextAsync(datei, xml, ct).ConfigureAwait(false);
            // The path is trimmed, so spaces around the variable's value do no harm.
            var ergebnis = await _process.RunAsync(_validatorPath.Trim(), new[] { datei }, Zeitlimit, ct)
                .ConfigureAwait(false);
            if (ergebnis.ExitCode == 0)
                return XRechnungValidationResult.Valid();

            // Output is split on line feeds and each entry is trimmed, so Windows line ends lose
            // their carriage return and empty lines are dropped.
            var details = ergebnis.Output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Output without text falls back to a single entry with the exit code, for example
            // "Exit-Code 1".
            return XRechnungValidationResult.Invalid(
                details.Length > 0 ? details : new[] { $"Exit-Code {ergebnis.ExitCode}" });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct passes through; an OperationCanceledException
            // from any other source ends up as a tool error.
            throw;
        }
        catch (Exception ex)
        {
            return XRechnungValidationResult.ToolError($"Externer XRechnung-Validator konnte nicht ausgeführt werden: {ex.Message}");
        }
        finally
        {
            // Only IOException is swallowed here; the file is also removed after a failed run.
            try { File.Delete(datei); } catch (IOException) { /* temporäre Datei */ }
        }
    }
}
