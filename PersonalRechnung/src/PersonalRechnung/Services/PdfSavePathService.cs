/*
 * Remembers the folder of the last saved PDF in a small text file inside the app data folder and
 * offers it as the starting folder for the next save, falling back to the data folder itself.
 */
using System;
using System.IO;

namespace PersonalRechnung.Services
{
    /// <summary>
    /// Merkt sich den zuletzt im PDF-Speichern-Dialog verwendeten Ordner und liefert ihn als Vorgabe.
    /// </summary>
    public static class PdfSavePathService
    {
        private const string LastFolderFileName = "pdf-last-folder.txt";

        public static string GetDefaultFolder()
        {
            var last = LoadLastFolder();
            // A stored folder that is blank or no longer exists on disk is ignored, so a deleted
            // folder is never offered.
            if (!string.IsNullOrWhiteSpace(last) && Directory.Exists(last))
            {
                return last;
            }

            return AppStoragePaths.GetDataFolder();
        }

        public static void SaveLastFolderFromFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            // GetDirectoryName yields null for a root path and an empty string for a bare name
            // like report.pdf; both leave the stored folder unchanged.
            var folder = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            try
            {
                // The data folder is created first so the write also works before that folder
                // exists.
                Directory.CreateDirectory(AppStoragePaths.GetDataFolder());
                File.WriteAllText(GetStateFilePath(), folder);
            }
            catch
            {
                // Nicht kritisch.
            }
        }

        private static string? LoadLastFolder()
        {
            try
            {
                var path = GetStateFilePath();
                if (!File.Exists(path))
                {
                    return null;
                }

                var value = File.ReadAllText(path).Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        private static string GetStateFilePath()
        {
            return Path.Combine(AppStoragePaths.GetDataFolder(), LastFolderFileName);
        }
    }
}
