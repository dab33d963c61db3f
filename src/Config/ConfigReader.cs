/*
 * Opens a settings file read-only, deserializes it into SpingConfig with default Newtonsoft
 * settings, and runs the version migration, so every returned config has Version 2 and a profile
 * list. Values are not validated here.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SPING.Core.Config
{
    public sealed class ConfigReader : IConfigReader
    {
        public SpingConfig Read(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("path must not be empty", "path");

            // A missing file raises FileNotFoundException instead of returning defaults. The
            // FileShare.ReadWrite open below still succeeds while another process has the file
            // open for writing.
            if (!File.Exists(path))
                throw new FileNotFoundException("Config file not found: " + path, path);

            // Use FileStream + StreamReader (UTF-8, BOM-tolerant) so a config
            // saved by Notepad with the UTF-8 BOM does not break Newtonsoft.Json
            // tokenization (the leading U+FEFF would land in the first property name).
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                JsonSerializer serializer = JsonSerializer.CreateDefault();
                SpingConfig config = serializer.Deserialize<SpingConfig>(reader);

                // An empty file or a literal null deserializes to null, which is reported as a
                // JSON error instead of being returned.
                if (config == null)
                    throw new JsonReaderException("Config deserialized to null: " + path);

                // A v1 config keeps its targets at the top level; migration moves them
                // into one active profile so callers always see profiles[].
                ConfigMigrator.MigrateIfNeeded(config);

                return config;
            }
        }
    }
}
