using System.IO;
using Newtonsoft.Json;

namespace Gartabex
{
    /// <summary>
    /// Reads and writes a value as a JSON file; a missing file reads as the default.
    /// </summary>
    public static class JsonConfigurationManager
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };

        public static T Read<T>(string path, T defaultValue = default(T))
        {
            if (!File.Exists(path))
                return defaultValue;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), _settings);
        }

        public static void Write<T>(T value, string path)
        {
            FileHelper.EnsureDirectory(path);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
