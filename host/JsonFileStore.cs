using System.Text.Json;
using System.Text.Json.Nodes;

namespace Host;

/// <summary>
/// A JSON object kept in one file of the data folder. Every read goes to the file and every change
/// is written at once, so two stores on the same file stay consistent; the file is readable by its
/// owner only.
/// </summary>
public class JsonFileStore
{
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    private readonly string _path;

    public JsonFileStore(string dataFolder, string fileName)
    {
        Directory.CreateDirectory(dataFolder);
        _path = Path.Combine(dataFolder, fileName);
    }

    public T? Get<T>(string key)
    {
        lock (FileLock)
        {
            var node = Load()[key];
            return node == null ? default : node.Deserialize<T>();
        }
    }

    public void Set<T>(string key, T value)
    {
        lock (FileLock)
        {
            var values = Load();
            values[key] = JsonSerializer.SerializeToNode(value);
            Save(values);
        }
    }

    public void Remove(string key)
    {
        lock (FileLock)
        {
            var values = Load();
            if (values.Remove(key))
            {
                Save(values);
            }
        }
    }

    public List<string> Keys()
    {
        lock (FileLock)
        {
            return Load().Select(pair => pair.Key).ToList();
        }
    }

    public void Clear()
    {
        lock (FileLock)
        {
            Save(new JsonObject());
        }
    }

    private JsonObject Load() =>
        File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new JsonObject() : new JsonObject();

    private void Save(JsonObject values)
    {
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, values.ToJsonString(WriteOptions));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temporaryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        File.Move(temporaryPath, _path, true);
    }
}
