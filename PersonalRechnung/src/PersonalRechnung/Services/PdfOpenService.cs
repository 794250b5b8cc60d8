/*
 * Opens a PDF with the system's default application, or shows the file in the platform file
 * manager, by starting an OS process. Both methods first check that the file exists and, if it
 * does not, return false with a localized message. Exceptions from starting the process are caught
 * and turned into a false return with a formatted error.
 */
using System.Diagnostics;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services;

public static class PdfOpenService
{
    public static bool TryOpenFile(string filePath, out string? error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            error = AppText.Get("Pdf_Error_DateiNichtGefunden");
            return false;
        }

        try
        {
            // With UseShellExecute the OS chooses the application that is associated with the file
            // type.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });

            return true;
        }
        catch (Exception ex)
        {
            error = AppText.Format("Pdf_Error_NichtGeoeffnet", ex.Message);
            return false;
        }
    }

    public static bool TryOpenFolderAndSelectFile(string filePath, out string? error)
    {
        error = null;

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            error = AppText.Get("Pdf_Error_DateiNichtGefunden");
            return false;
        }

        try
        {
            if (OperatingSystem.IsWindows())
            {
                // /select opens Explorer with the file highlighted; the quotes keep paths with
                // spaces intact.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true
                });

                return true;
            }

            if (OperatingSystem.IsMacOS())
            {
                // open -R reveals the file in Finder; ArgumentList passes the path as a single
                // argument, so no quoting is needed.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { "-R", filePath },
                    UseShellExecute = false
                });

                return true;
            }

            // On every other platform, xdg-open only opens the folder that holds the file, and the
            // file itself is not selected.
            var dir = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(dir))
            {
                error = AppText.Get("Pdf_Error_OrdnerNichtErmittelt");
                return false;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { dir },
                UseShellExecute = false
            });

            return true;
        }
        catch (Exception ex)
        {
            error = AppText.Format("Pdf_Error_OrdnerNichtGeoeffnet", ex.Message);
            return false;
        }
    }
}
