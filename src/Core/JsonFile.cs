/*
 * Reads and writes JSON files with Newtonsoft.Json. Read yields null for a missing, unreadable or
 * unparsable file, so callers check for null instead of catching. Write saves indented UTF-8
 * without a byte order mark, escaping non-ASCII text and leaving out null fields.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace VALMEVO.Core
{
    internal static class JsonFile
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,   // ASCII-safe output
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>Read a JSON file, or null when it is missing or invalid.</summary>
        public static T Read<T>(string path) where T : class
        {
            try
            {
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8))
                    : null;
            }
            catch (Exception) { return null; }
        }

        public static void Write(string path, object data)
        {
            // CreateDirectory does nothing when the folder already exists, so a first save also
            // works.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(data, Settings), new UTF8Encoding(false));
        }
    }
}
