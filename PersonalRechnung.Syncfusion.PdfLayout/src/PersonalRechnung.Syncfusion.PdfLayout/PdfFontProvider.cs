/*
 * Finds the regular and bold TrueType font files by trying the names in list order. It searches
 * Assets/Fonts under the application directory first, then the Windows fonts folder, and throws
 * FileNotFoundException when neither holds any of the names. The search runs again on every read
 * of Regular or Bold.
 */
namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Ermittelt die TrueType-Dateien, die Syncfusion in das PDF einbettet.
/// Die Datei wird neben der Anwendung oder in der systemweiten
/// Schriftartensammlung gesucht — ohne eingebettete Schrift ist keine
/// PDF/A-3-Ausgabe möglich.
/// </summary>
public static class PdfFontProvider
{
    private static readonly string[] RegularFileNames =
    {
        "LiberationSans-Regular.ttf",
        "Inter-Regular.ttf",
        "arial.ttf"
    };

    private static readonly string[] BoldFileNames =
    {
        "LiberationSans-Bold.ttf",
        "Inter-Bold.ttf",
        "arialbd.ttf"
    };

    public static string Regular => Resolve(RegularFileNames, "Regular");

    public static string Bold => Resolve(BoldFileNames, "Bold");

    private static string Resolve(string[] fileNames, string style)
    {
        string appFonts = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
        // The bundled folder is searched in full before any system folder, so a shipped font
        // always wins over an installed one.
        foreach (string name in fileNames)
        {
            string candidate = Path.Combine(appFonts, name);
            if (File.Exists(candidate)) return candidate;
        }

        // DoNotVerify returns the path without checking that it exists, so Directory.Exists guards
        // the second search.
        string systemFonts = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows,
                Environment.SpecialFolderOption.DoNotVerify),
            "Fonts");
        if (Directory.Exists(systemFonts))
        {
            foreach (string name in fileNames)
            {
                string candidate = Path.Combine(systemFonts, name);
                if (File.Exists(candidate)) return candidate;
            }
        }

        // The message names both searched locations.
        throw new FileNotFoundException(
            $"Keine TrueType-Schrift ({style}) gefunden. Erwartet entweder unter '{appFonts}' " +
            $"(mitgeliefert) oder in '{systemFonts}'. Ohne eingebettete Schrift ist keine " +
            "PDF/A-3-Ausgabe moeglich.");
    }
}
