/*
 * Loads and saves JSON with shared web-style, indented options, logging failures instead of
 * throwing, so Load always yields a value, if need be from the caller's fallback.
 */
using System.IO;
using System.Text.Json;

namespace ChatApp.Client.Services;

/// <summary>Reads JSON files that may not exist or may be corrupt.</summary>
public static class JsonFile
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static T Load<T>(string path, Func<T> fallback)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file whose content is the JSON literal null deserializes to null and also ends
                // up using the fallback.
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? fallback();
            }
        }
        catch (Exception ex)
        {
            Log.Error($"Reading {path}", ex);
        }
        return fallback();
    }

    public static void Save<T>(string path, T value)
    {
        try
        {
            // Writing to a sibling .tmp file and then moving it over the target means an
            // interrupted write leaves the previous file intact.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error($"Writing {path}", ex);
        }
    }
}
