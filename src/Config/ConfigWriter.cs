/*
 * Writes a configuration object to the given path as indented JSON, with snake_case property
 * names, null values omitted and UTF-8 encoding without a byte order mark. Write overwrites the
 * file in a single call and does no temporary-file or replace step of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SPING.Core.Config
{
    /// <summary>
    /// File-system materialization of <see cref="SpingConfig"/>.
    /// Uses Newtonsoft.Json so on-disk shape is identical to <c>SPING.Core.Cli</c>'s
    /// reader: snake_case property names
    /// (matching <see cref="Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy"/>),
    /// ECMA arrays for targets[], null fields omitted (NullValueHandling.Ignore).
    ///
    /// Round-trip invariant: for any C with valid targets[],
    /// <c>ConfigReader.Read(path)</c> = C exactly (no profiles, exercised by
    /// ConfigWriterTest.cs).
    ///
    /// Atomicity is the caller's responsibility — ConfigRepository.Save layers
    /// .tmp write + File.Replace on top. ConfigWriter is also reused by the
    /// in-SPING first-run wizard's "save final config".
    /// </summary>
    public sealed class ConfigWriter : IConfigWriter
    {
        public void Write(string path, SpingConfig config)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path required", "path");
            if (config == null) throw new ArgumentNullException("config");

            // The serializer settings are built fresh on every call; nothing is cached between
            // writes.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new SnakeCaseNamingStrategy()
                },
                NullValueHandling = NullValueHandling.Ignore
            };

            // When profiles are present they are the canonical form, so targets
            // are omitted from the output. Targets is cleared only for the
            // duration of serialization and always restored afterwards.
            IList<TargetConfig> targets = config.Targets;
            // When Profiles has entries, Targets is set to null so NullValueHandling.Ignore drops
            // the targets key entirely. A null or empty Profiles list leaves targets in the
            // output.
            if (config.Profiles != null && config.Profiles.Count > 0)
            {
                config.Targets = null;
            }

            string json;
            try
            {
                json = JsonConvert.SerializeObject(config, Formatting.Indented, settings);
            }
            finally
            {
                // The finally block restores the original list even when serialization throws, so
                // the caller's object is unchanged afterwards.
                config.Targets = targets;
            }
            // new UTF8Encoding(false) suppresses the byte order mark. An existing file is
            // overwritten, and I/O exceptions propagate to the caller.
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }
    }
}
