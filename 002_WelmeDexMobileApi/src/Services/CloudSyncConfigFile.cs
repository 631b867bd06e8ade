/*
 * Reads and writes the CloudSync section of the app's JSON settings file. It uses
 * appsettings.Production.json in the base directory when that file exists, and appsettings.json
 * otherwise. Read returns default options when the file or the section is missing. Write loads the
 * whole file and replaces only the CloudSync object, keeping every other key, and creates the
 * directory before saving.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WelmeDex.Mobile.Api.Options;

namespace WelmeDex.Mobile.Api.Services;

internal static class CloudSyncConfigFile
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static CloudSyncOptions Read()
    {
        var path = ResolvePath();
        if (!File.Exists(path)) return new CloudSyncOptions();

        var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
        var section = root?["CloudSync"];
        return section is null
            ? new CloudSyncOptions()
            : JsonSerializer.Deserialize<CloudSyncOptions>(section, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new CloudSyncOptions();
    }

    public static void Write(CloudSyncOptions config)
    {
        var path = ResolvePath();
        var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
        // Interval and batch size are saved through their Normalized accessors, so a later Read
        // gets back the normalized values.
        root["CloudSync"] = new JsonObject
        {
            ["Enabled"] = config.Enabled,
            ["TenantId"] = config.TenantId,
            ["StoreId"] = config.StoreId,
            ["SyncKey"] = config.SyncKey,
            ["WorkerUrl"] = config.WorkerUrl,
            ["IntervalSeconds"] = config.NormalizedIntervalSeconds,
            ["BatchSize"] = config.NormalizedBatchSize
        };

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(JsonOptions));
    }

    private static string ResolvePath()
    {
        // The production file is chosen only if it already exists, and Write never creates it, so
        // without it both Read and Write use appsettings.json.
        var productionPath = Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");
        if (File.Exists(productionPath))
        {
            return productionPath;
        }

        return Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    }
}
