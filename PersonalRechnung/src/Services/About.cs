using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using PersonalRechnung.Localization;


namespace PersonalRechnung.Services;

/// <summary>
/// Textbausteine fuer Absturzbericht, Sicherheitskopie und Serveransicht.
/// </summary>
public static class AboutInfo
{
	/// <summary>
	/// Anbieterdaten in der impressumspflichtigen Reihenfolge.
	/// </summary>
	public const string LegalProviderName = ""; public const string LegalProviderStreet = ""; public const string LegalProviderCity = "";
	public const string LegalProviderEmail = ""; public const string LegalProviderPhone = ""; public const string LegalProviderVatId = "";

	public static string ProductName => Branding.BrandName;
}

/// <summary>
/// Fängt Ausnahmen ab, bevor sie die gesamte Anwendung beenden, und protokolliert
/// sie nach %LOCALAPPDATA%\<see cref="AppStoragePaths.DataFolderName"/>\abstuerze.
/// </summary>
public static class Absturzbericht
{
	/// <summary>
	/// Guards both the duplicate check and the file append. Reports from several threads then
	/// neither interleave log lines nor race on the last-error fields.
	/// </summary>
	private static readonly object Sperre = new();

	// Dieselbe Ausnahme kann gleichzeitig aus Ausgabe, Design-Laden und Datenbankverarbeitung kommen.
	private static readonly TimeSpan MeldeRuhe = TimeSpan.FromSeconds(8);
	/// <summary>
	/// MinValue makes the first report always pass the quiet period.
	/// </summary>
	private static DateTimeOffset _letzteMeldung = DateTimeOffset.MinValue;

	private static bool _grundnetz;
	private static bool _oberflaeche;
	private static string? _letzterFehler;

	/// <summary>
	/// Installiert den Fang für unbeobachtete Hintergrundaufgaben und für
	/// unbehandelte Ausnahmen des Prozesses.
	/// </summary>
	public static void InstalliereGrundnetz()
	{
		// Each install runs only once. Installing twice would log and show every exception twice.
		if (_grundnetz) { return; }
		_grundnetz = true;

		TaskScheduler.UnobservedTaskException += (_, e) =>
		{
			// Marks the exception as seen, so the runtime does not treat it as unobserved again
			// after it is logged.
			e.SetObserved();
			Melden(e.Exception, "Hintergrundaufgabe");
		};
		AppDomain.CurrentDomain.UnhandledException += (_, e) =>
		{
			// ExceptionObject need not be an Exception. Its text is wrapped instead, with a fixed
			// fallback when it is null.
			var ausnahme = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "Unbekannter Fehler");
			// Fester Text, weil die Sprache an dieser Stelle noch nicht geladen sein muss.
			Melden(ausnahme, "Prozess", false);
		};
	}

	/// <summary>
	/// Fängt die unbehandelten Ausnahmen des Oberflächen-Threads ab.
	/// </summary>
	public static void InstalliereOberflaeche()
	{
		if (_oberflaeche) { return; }
		_oberflaeche = true;

		Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
		{
			// Handled = true stops the dispatcher from ending the application after the report.
			e.Handled = true;
			Melden(e.Exception, "Oberfläche");
		};
	}

	/// <summary>
	/// Protokolliert eine Ausnahme und meldet sie als Fenster. Sicher von jedem Thread
	/// aufrufbar.
	/// </summary>
	/// <returns>Pfad des Protokoll-Eintrags.</returns>
	public static string Melden(Exception ausnahme, string quelle, bool zeigeFenster = true)
		=> Melden(ausnahme, quelle, null, null, zeigeFenster);

	/// <summary>
	/// Protokolliert eine Ausnahme und zeigt eine eigene Meldung mit Kontext als Titel.
	/// </summary>
	public static string Melden(Exception ausnahme, string kontext, string meldung)
		=> Melden(ausnahme, kontext, kontext, meldung, true);

	/// <summary>
	/// Meldet einen Fehler ohne vorhandene Ausnahme.
	/// </summary>
	public static string Melden(string titel, string meldung)
		=> Melden(new InvalidOperationException(meldung), titel, titel, meldung, true);

	/// <summary>
	/// Entscheidet an einer Stelle, ob das Fenster erscheinen soll, um es nicht
	/// mehrfach übereinander zu stapeln.
	/// </summary>
	private static bool SollMelden(Exception ausnahme)
	{
		lock (Sperre)
		{
			// The key is the type plus the message. The same failure within 8 seconds shows only
			// one window. A different message always shows.
			var kennzeichen = ausnahme.GetType().FullName + "|" + ausnahme.Message;
			var jetzt = DateTimeOffset.UtcNow;
			if (string.Equals(kennzeichen, _letzterFehler, StringComparison.Ordinal)
				&& jetzt - _letzteMeldung < MeldeRuhe)
			{
				return false;
			}
			_letzterFehler = kennzeichen;
			_letzteMeldung = jetzt;
			return true;
		}
	}

	/// <summary>
	/// Schreibt die Ausnahme ins Protokoll und zeigt bei Bedarf das Fehlerfenster.
	/// </summary>
	private static string Melden(Exception ausnahme, string quelle, string? titel, string? meldung, bool zeigeFenster)
	{
		string pfad;
		try
		{
			// A failed log write must not stop the report.
			pfad = SchreibeProtokoll(ausnahme, quelle);
		}
		catch
		{
			// An empty path makes the dialog show the no-log hint instead of a file.
			pfad = string.Empty;
		}

		// The log entry is written before this check, so suppressed repeats are still logged.
		if (!zeigeFenster || !SollMelden(ausnahme)) { return pfad; }

		var fensterTitel = titel == null ? AppText.Get("Fehler_Titel") : AppText.Format("Fehler_Titel_MitKontext", titel);
		var text = meldung == null
			? AppText.Format("Fehler_Text", ausnahme.GetType().Name + ": " + ausnahme.Message, PfadOderHinweis(pfad))
			: AppText.Format("Fehler_Text_Kontext", meldung, PfadOderHinweis(pfad));

		try
		{
			// The dialog must be created on the UI thread. Calls from other threads are posted
			// there.
			if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
			{
				MeldungDialog.ZeigeAsync(fensterTitel, text, pfad);
			}
			else
			{
				Avalonia.Threading.Dispatcher.UIThread.Post(
					() => MeldungDialog.ZeigeAsync(fensterTitel, text, pfad));
			}
		}
		catch
		{
			// Das Fenster ist die Zugabe, das Netz darf nicht daran sterben.
		}
		return pfad;
	}

	private static string PfadOderHinweis(string? pfad)
		=> string.IsNullOrEmpty(pfad) ? AppText.Get("Fehler_KeinProtokoll") : pfad;

	/// <summary>
	/// Ordner der Protokolle.
	/// </summary>
	public static string ProtokollOrdner()
		=> Path.Combine(AppStoragePaths.GetDataFolder(), "abstuerze");


	private static string SchreibeProtokoll(Exception ausnahme, string quelle)
	{
		var ordner = ProtokollOrdner();
		Directory.CreateDirectory(ordner);
		// One file per local calendar day (yyyyMMdd). Later entries on the same day are appended.
		var pfad = Path.Combine(ordner, "absturz-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

		var eintrag = new System.Text.StringBuilder()
			.AppendLine(new string('-', 70))
			.Append("[").Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append("] ")
			.AppendLine(quelle)
			.Append("Anwendung: ").AppendLine(AnwendungsVersion())
			.Append("Laufzeit: ").Append(RuntimeInformation.FrameworkDescription).Append(", ")
			.Append(RuntimeInformation.OSDescription).AppendLine()
			.AppendLine(ausnahme.ToString())
			.ToString();

		lock (Sperre)
		{
			// Appending under the lock stops two reports from writing to the same file at once.
			File.AppendAllText(pfad, eintrag, System.Text.Encoding.UTF8);
		}
		return pfad;
	}

	/// <summary>
	/// Die Versionsnummer der Anwendung.
	/// </summary>
	private static string AnwendungsVersion()
	{
		try
		{
			// GetEntryAssembly can be null, for example in some hosts. The version can be null
			// too. Both fall back to "unbekannt".
			return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
				?? "unbekannt";
		}
		catch
		{
			return "unbekannt";
		}
	}
}
