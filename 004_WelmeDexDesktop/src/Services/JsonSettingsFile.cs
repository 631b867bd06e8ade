using System.Text;
using System.Text.Json;
using WelmeDex.Core.IO;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// One settings object kept as JSON in the config folder. A missing or unreadable file reads as new
/// settings; a save replaces the file whole.
/// </summary>
internal static class JsonSettingsFile
{
    public static T Load<T>(string fileName) where T : new()
    {
        var path = WelmeDexConfigPaths.GetFilePath(fileName);
        if (!File.Exists(path)) return new T();
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    public static void Save<T>(string fileName, T value)
    {
        Directory.CreateDirectory(WelmeDexConfigPaths.DirectoryPath);
        var path = WelmeDexConfigPaths.GetFilePath(fileName);
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        File.Move(tempPath, path, overwrite: true);
    }
}
