/*
 * Manages one named value under a per-user Run key through an IRegistryKeyProvider, defaulting to
 * HKEY_CURRENT_USER. The value holds the quoted exe path. Comparisons go through Normalize, so
 * quoting and surrounding spaces do not affect a match. SyncPathIfRegistered rewrites an existing
 * entry that points elsewhere but never creates one.
 */
using Microsoft.Win32;

namespace SPING.Core.Startup
{
    /// <summary>HKCU Run キー への SPING 登録/解除/照会。
    /// テストは IRegistryKeyProvider を差し替えてインメモリで検証する。</summary>
    public sealed class AutoStartManager
    {
        public const string DefaultRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string ValueName = "SPING";

        private readonly IRegistryKeyProvider _registry;
        private readonly string _keyPath;

        public AutoStartManager(IRegistryKeyProvider? registry = null, string? keyPath = null)
        {
            // Without a provider this uses the real HKEY_CURRENT_USER hive, and a null or empty
            // keyPath falls back to the standard Run key.
            _registry = registry ?? new CurrentUserRegistryKeyProvider();
            _keyPath = string.IsNullOrEmpty(keyPath) ? DefaultRunKeyPath : keyPath!;
        }

        /// <summary>指定した exe パスで自動起動を有効化する。
        /// 呼出し側が SPING.exe のフルパスをどう取りたいかで差が出る (AppContext.BaseDirectory / Application.ExecutablePath など) ため、
        /// ここでは受け取るだけの薄い状態保つ。</summary>
        public void Enable(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) throw new System.ArgumentException("exePath required", nameof(exePath));
            // The path is stored in double quotes so a path containing spaces reads as one program
            // path.
            _registry.SetValue(_keyPath, ValueName, "\"" + exePath + "\"");
        }

        public void Disable()
        {
            _registry.DeleteValue(_keyPath, ValueName);
        }

        /// <summary>gets the raw registered value, or null if not registered.</summary>
        public string? GetRegisteredValue()
        {
            return _registry.GetValue(_keyPath, ValueName);
        }

        /// <summary>true if the current registered value refers to <paramref name="exePath"/>
        /// (compared case-insensitively and with surrounding quotes stripped).</summary>
        public bool IsEnabledFor(string exePath)
        {
            var v = GetRegisteredValue();
            if (string.IsNullOrEmpty(v)) return false;
            // Example: a stored "\"C:\\Apps\\SPING.exe\"" and an argument of C:\apps\sping.exe
            // both normalize to the bare path and match, ignoring case.
            return string.Equals(Normalize(v), Normalize("\"" + exePath + "\""), System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>true if a SPING Run entry exists (regardless of pointed path).</summary>
        public bool IsRegistered()
        {
            return !string.IsNullOrEmpty(GetRegisteredValue());
        }

        /// <summary>If a SPING entry exists but points somewhere else, overwrite it with the new path.
        /// Used at exe startup to heal entries after a move/reinstall. Returns the previous value
        /// when the path was changed, or null when no change was needed.</summary>
        public System.Tuple<string?, string?>? SyncPathIfRegistered(string exePath)
        {
            var current = GetRegisteredValue();
            // Without an existing entry nothing is written, so this never turns autostart on.
            if (string.IsNullOrEmpty(current)) return null;
            var target = "\"" + exePath + "\"";
            if (string.Equals(Normalize(current), Normalize(target), System.StringComparison.OrdinalIgnoreCase))
                return null;
            _registry.SetValue(_keyPath, ValueName, target);
            // Item1 is the previous raw value and Item2 the new quoted value that was written.
            return System.Tuple.Create<string?, string?>(current, target);
        }

        private static string Normalize(string s)
        {
            // Trims spaces, then quotes, then spaces again, e.g. "  \"C:\\x.exe\" " becomes
            // C:\x.exe; null becomes empty.
            return (s ?? string.Empty).Trim().Trim('"').Trim();
        }

        /// <summary>Static convenience used by code that doesn't already hold an instance.
        /// Returns false if the registry path cannot be opened (e.g. in a locked-down environment).</summary>
        public static bool IsEnabled()
        {
            // Any exception while reading counts as not enabled.
            try { return new AutoStartManager().IsRegistered(); } catch { return false; }
        }
    }

    public sealed class CurrentUserRegistryKeyProvider : IRegistryKeyProvider
    {
        public string? GetValue(string keyPath, string valueName)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // Returns null both when the key is absent and when the value is not a string.
                return key?.GetValue(valueName) as string;
            }
        }

        public void SetValue(string keyPath, string valueName, string value)
        {
            // CreateSubKey creates the key if it is missing, so Enable works even when no Run key
            // exists yet.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath))
            {
                if (key == null) throw new System.InvalidOperationException("failed to open/create HKCU key: " + keyPath);
                key.SetValue(valueName, value, RegistryValueKind.String);
            }
        }

        public void DeleteValue(string keyPath, string valueName)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, writable: true))
            {
                if (key == null) return; // 存在しないキーは成功扱い
                // A missing value is left alone, so Disable can be called repeatedly.
                if (key.GetValue(valueName) != null) key.DeleteValue(valueName, throwOnMissingValue: false);
            }
        }
    }
}
