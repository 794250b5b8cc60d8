namespace PersonalRechnung.Services.EInvoice;

/// <summary>
/// Startet ein externes Programm und wartet auf sein Ende (für Tests austauschbar).
/// </summary>
public interface IExternalProcess
{
    /// <summary>
    /// Führt <paramref name="fileName"/> mit den Argumenten aus und liefert Exit-Code und Ausgabe.
    /// Wirft, wenn das Programm nicht gestartet werden kann; nach <paramref name="timeout"/>
    /// wird es beendet und eine <see cref="TimeoutException"/> geworfen.
    /// </summary>
    Task<ExternalProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout,
                                         CancellationToken ct = default);
}
