/*
 * Creates or refreshes a user JSON settings file from a default one, and writes single values into
 * it by a colon-separated path. EnsureUserConfig copies the default file when the user file is
 * missing. Otherwise it recursively merges the two with DeepMerge and rewrites the user file only
 * when the merged text differs. UpdateUserValue reads the user file, walks or creates nested
 * objects along the path, sets the leaf and writes the whole file back under a static lock. Both
 * write indented JSON through the shared WriteOptions.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrameLor.Wpf.Services;

/// <summary>
/// Слияние дефолтного appsettings.json с пользовательским.
/// Пользовательские значения имеют приоритет над дефолтными,
/// ключи, отсутствующие в пользовательском конфиге, добавляются из дефолтного.
/// </summary>
public static class ConfigMergeService
{
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    public static void EnsureUserConfig(string defaultConfigPath, string userConfigPath)
    {
        // With no default file there is nothing to copy or merge, so the user file is left as it
        // is, even if it is absent.
        if (!File.Exists(defaultConfigPath))
        {
            return;
        }

        var userDir = Path.GetDirectoryName(userConfigPath);
        if (!string.IsNullOrEmpty(userDir))
        {
            Directory.CreateDirectory(userDir);
        }

        // On a first run the default file is copied as is; no merge or reformatting happens.
        if (!File.Exists(userConfigPath))
        {
            File.Copy(defaultConfigPath, userConfigPath);
            return;
        }

        var defaultJson = File.ReadAllText(defaultConfigPath);
        var userJson = File.ReadAllText(userConfigPath);

        var defaultNode = JsonNode.Parse(defaultJson);
        var userNode = JsonNode.Parse(userJson);

        // If either root is an array or a scalar, no merge is attempted and the user file is not
        // touched. Invalid JSON throws from JsonNode.Parse above, since nothing here catches it.
        if (defaultNode is not JsonObject defaultObj || userNode is not JsonObject userObj)
        {
            return;
        }

        var mergedObj = DeepMerge(defaultObj, userObj);
        var mergedJson = mergedObj.ToJsonString(WriteOptions);

        // The comparison is on exact text, so a user file that differs from the indented output
        // only in formatting is also rewritten once.
        if (mergedJson != userJson)
        {
            File.WriteAllText(userConfigPath, mergedJson);
        }
    }

    /// <summary>
    /// Recurses only where both sides hold an object under the same key; otherwise the user value
    /// wins, including a user null over a default object. Example: default
    /// {"a":1,"b":{"x":1,"y":2}} and user {"b":{"x":5},"c":3} give {"b":{"x":5,"y":2},"c":3,"a":1}.
    /// User keys come first in user order, then default-only keys.
    /// </summary>
    public static JsonObject DeepMerge(JsonObject defaultObj, JsonObject userObj)
    {
        var result = new JsonObject();

        foreach (var (key, userValue) in userObj)
        {
            if (defaultObj.ContainsKey(key))
            {
                if (userValue is JsonObject userInner && defaultObj[key] is JsonObject defaultInner)
                {
                    result[key] = DeepMerge(defaultInner, userInner);
                }
                else
                {
                    // DeepClone is needed because a JsonNode can have only one parent; attaching
                    // the user's node to result directly would throw.
                    result[key] = userValue?.DeepClone();
                }
            }
            else
            {
                result[key] = userValue?.DeepClone();
            }
        }

        foreach (var (key, defaultValue) in defaultObj)
        {
            if (!userObj.ContainsKey(key))
            {
                result[key] = defaultValue?.DeepClone();
            }
        }

        return result;
    }

    /// <summary>
    /// Потокобезопасное частичное обновление user-settings.json по пути "A:B:C".
    /// Сбрасывает файл в обычный JSON-объект; остальные ключи в файле не трогаются.
    /// </summary>
    public static void UpdateUserValue(string userConfigPath, string colonSeparatedPath, object? value)
    {
        if (string.IsNullOrWhiteSpace(colonSeparatedPath))
            return;

        lock (UserConfigWriteSync)
        {
            var dir = Path.GetDirectoryName(userConfigPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            JsonObject root;
            if (File.Exists(userConfigPath))
            {
                var text = File.ReadAllText(userConfigPath);
                root = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
            }
            else
            {
                root = new JsonObject();
            }

            var parts = colonSeparatedPath.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var current = root;
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var segment = parts[i];
                // A missing key, or a non-object value at an intermediate segment, is replaced by
                // a new empty object, discarding any scalar or array stored there.
                if (current[segment] is not JsonObject next)
                {
                    next = new JsonObject();
                    current[segment] = next;
                }

                current = next;
            }

            var leafKey = parts[^1];
            // Types outside the listed ones are written as their ToString text, so an enum is
            // stored as its name string. Null writes a JSON null and keeps the key.
            JsonValue? leaf = value switch
            {
                null => null,
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                double d => JsonValue.Create(d),
                float f => JsonValue.Create(f),
                string s => JsonValue.Create(s),
                _ => JsonValue.Create(value.ToString()),
            };
            current[leafKey] = leaf;

            File.WriteAllText(userConfigPath, root.ToJsonString(WriteOptions));
        }
    }

    /// <summary>
    /// Only UpdateUserValue takes this lock, so it orders writes from that method within this
    /// process.
    /// </summary>
    private static readonly object UserConfigWriteSync = new();
}
