/*
 * Writes timings to trace output and appends them as semicolon-separated lines to a log file under
 * the app data folder. MesseAsync times an awaited operation and passes its elapsed milliseconds
 * and an optional detail to Melde.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace PersonalRechnung.Services;

/// <summary>
/// Zentrale Protokollierung von Lade- und Vorgangszeiten ohne produktive Mehrkosten.
/// </summary>
public static class LadezeitProtokoll
{
    private static readonly object Sperre = new();

    public static string DateiPfad =>
        Path.Combine(AppStoragePaths.GetDataFolder(), "logs", "ladezeiten.log");

    public static void Melde(string bereich, string vorgang, long ms, string? detail = null)
    {
        Trace.WriteLine(
            $"[{bereich}] {vorgang}: {ms} ms{(detail is null ? string.Empty : " (" + detail + ")")}");

        // Any failure here, whether creating the folder or writing the file, is swallowed; the
        // trace line above has already been written.
        try
        {
            var pfad = DateiPfad;
            var verzeichnis = Path.GetDirectoryName(pfad);
            if (!string.IsNullOrWhiteSpace(verzeichnis))
            {
                Directory.CreateDirectory(verzeichnis);
            }

            // A line is laid out as timestamp;bereich;vorgang;ms;detail. It uses the invariant
            // culture so the format stays the same on every system locale.
            var zeile = string.Join(
                ';',
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                bereich,
                vorgang,
                ms.ToString(CultureInfo.InvariantCulture),
                detail ?? string.Empty);

            // The lock serializes appends from threads in this process only.
            lock (Sperre)
            {
                File.AppendAllText(pfad, zeile + Environment.NewLine);
            }
        }
        catch
        {
            // Die Messung darf niemals einen Fachvorgang stören.
        }
    }

    public static async Task<T> MesseAsync<T>(
        string bereich,
        string vorgang,
        Func<Task<T>> vorgangFunktion,
        Func<T, string>? detaillieren = null)
    {
        var uhr = Stopwatch.StartNew();
        // If the operation throws, nothing is logged and the exception propagates.
        var ergebnis = await vorgangFunktion();
        uhr.Stop();

        // detaillieren runs outside Melde's try, so an exception from it reaches the caller.
        Melde(bereich, vorgang, uhr.ElapsedMilliseconds, detaillieren?.Invoke(ergebnis));
        return ergebnis;
    }
}
