using System.IO;
using System.Text.Json;

namespace Obvaro.Desktop.Companion.Utils
{
    /// <summary>
    /// An object kept as a JSON file: load reads it, save writes it back to the same path.
    /// </summary>
    public class ConfigFile<T> where T : ConfigFile<T>, new()
    {
        private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };

        private string? _path;

        /// <summary>
        /// A missing or unreadable file gives the defaults, so the program still starts.
        /// </summary>
        public static T load(string path)
        {
            T? obj = null;
            try
            {
                if (File.Exists(path))
                {
                    obj = JsonSerializer.Deserialize<T>(File.ReadAllText(path), jsonOptions);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
            }
            obj ??= new T();
            obj._path = path;
            return obj;
        }

        public void save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path!, JsonSerializer.Serialize((T)this, jsonOptions));
        }
    }
}
