/*
 * Stores the list of database profiles as indented JSON and a single auto-connect path as plain
 * text, both in the shared config folder. Reads fall back to an empty list or null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelmeDex.Core.IO;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services
{
    public sealed class DatabaseProfileStore
    {
        private static readonly string FilePath = WelmeDexConfigPaths.GetFilePath("profiles.json");
        private static readonly string AutoConnectFile = WelmeDexConfigPaths.GetFilePath("autoconnect.txt");

        public string GetAutoConnectPath()
        {
            // The stored path is returned only if that file still exists, so a database that was
            // moved or deleted gives null.
            if (!File.Exists(AutoConnectFile)) return null;
            try
            {
                var path = File.ReadAllText(AutoConnectFile).Trim();
                return File.Exists(path) ? path : null;
            }
            catch { return null; }
        }

        public void SetAutoConnectPath(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AutoConnectFile)!);
            // A blank path clears the setting by deleting the file instead of storing whitespace.
            if (string.IsNullOrWhiteSpace(path)) { if (File.Exists(AutoConnectFile)) File.Delete(AutoConnectFile); }
            else File.WriteAllText(AutoConnectFile, path);
        }

        public List<DatabaseProfile> Load()
        {
            if (!File.Exists(FilePath)) return new();
            try
            {
                var json = File.ReadAllText(FilePath);
                // A missing file, an unreadable file, malformed JSON or a JSON null all produce an
                // empty list.
                return JsonSerializer.Deserialize<List<DatabaseProfile>>(json) ?? new();
            }
            catch { return new(); }
        }

        public void Save(IEnumerable<DatabaseProfile> profiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writes the whole list, replacing every profile stored before.
            var json = JsonSerializer.Serialize(profiles.ToList(), new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
    }
}
