/*
 * Writes a journal's pages to a JSON file in a per-user export folder, reads such files back, and
 * lists them. Export Base64-encodes each page's bytes into JournalExportData and names the file
 * from the journal ID and the local time. Import parses a named file and accepts only format
 * version 1. GetExportFiles returns bare file names for a picker. Import and GetExportFiles report
 * failure through their return values, while Export throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DalleTia
{
    public class JournalExportData
    {
        public int Version { get; set; } = 1;
        /// <summary>
        /// Holds the maxPages value passed to Export, not the number of entries in Pages.
        /// </summary>
        public int PageCount { get; set; }
        /// <summary>
        /// Keys are page indexes and values are Base64 page bytes; pages with no data are left out,
        /// so the keys can be sparse.
        /// </summary>
        public Dictionary<int, string> Pages { get; set; } = new Dictionary<int, string>();
    }

    public static class JournalExportImport
    {
        private static string GetExportFolder()
        {
            // Store exports in the game's data folder
            string gameDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "VintagestoryData",
                "ModData",
                "dalletia",
                "exports"
            );

            // CreateDirectory does nothing when the folder already exists, so each caller gets
            // back a folder that exists.
            Directory.CreateDirectory(gameDataPath);
            return gameDataPath;
        }

        public static string Export(string journalId, Dictionary<int, byte[]> pageData, int maxPages)
        {
            try
            {
                var exportData = new JournalExportData
                {
                    Version = 1,
                    PageCount = maxPages
                };

                foreach (var kvp in pageData)
                {
                    // Null or empty pages are skipped, so exporting a blank journal gives an empty
                    // Pages map.
                    if (kvp.Value != null && kvp.Value.Length > 0)
                    {
                        exportData.Pages[kvp.Key] = Convert.ToBase64String(kvp.Value);
                    }
                }

                string json = JsonConvert.SerializeObject(exportData, Formatting.Indented);

                // With the timestamp in the name, repeat exports of one journal do not overwrite
                // each other unless made in the same second.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Uses the first eight characters of the ID; an ID shorter than eight throws
                // inside the try and surfaces as an "Export failed" exception.
                string filename = $"journal_{journalId.Substring(0, 8)}_{timestamp}.json";
                string fullPath = Path.Combine(GetExportFolder(), filename);

                File.WriteAllText(fullPath, json, Encoding.UTF8);
                return filename; // Return just the filename
            }
            catch (Exception ex)
            {
                // Any failure, including I/O errors, is rethrown as a plain Exception whose
                // message starts with "Export failed: ".
                throw new Exception("Export failed: " + ex.Message);
            }
        }

        public static (JournalExportData data, string error) Import(string filename)
        {
            try
            {
                string fullPath = Path.Combine(GetExportFolder(), filename);

                // On success the returned error string is empty; on any failure data is null and
                // the error holds the reason.
                if (!File.Exists(fullPath))
                {
                    return (null, $"File not found: {filename}");
                }

                string json = File.ReadAllText(fullPath, Encoding.UTF8);
                var exportData = JsonConvert.DeserializeObject<JournalExportData>(json);

                // Deserializing the JSON text null gives null rather than throwing, so this case
                // needs its own check.
                if (exportData == null)
                {
                    return (null, "Failed to parse export file.");
                }

                // A file with no Version field still passes this check, because the property
                // defaults to 1.
                if (exportData.Version != 1)
                {
                    return (null, $"Unsupported export version: {exportData.Version}");
                }

                return (exportData, "");
            }
            catch (Exception ex)
            {
                return (null, "Import failed: " + ex.Message);
            }
        }

        public static List<string> GetExportFiles()
        {
            try
            {
                string folder = GetExportFolder();
                var files = new List<string>();

                // Newest written first, whatever journal each file is of, so the ten-row picker
                // shows the latest exports.
                foreach (var file in Directory.GetFiles(folder, "*.json").OrderByDescending(f => File.GetLastWriteTimeUtc(f)))
                {
                    files.Add(Path.GetFileName(file));
                }

                return files;
            }
            catch
            {
                // Any failure while listing the folder gives an empty list, which callers cannot
                // tell apart from having no exports.
                return new List<string>();
            }
        }
    }
}
