using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AllCalc.Services
{
    /// <summary>
    /// Settings kept per user in %APPDATA%\AllCalc\settings.dat: INI text ([Section] lines and
    /// key=value lines) encrypted for the current user with ProtectedData. The file is read once,
    /// when Instance is first used, and written whole by Save.
    /// </summary>
    public class SettingsManager
    {
        private static readonly Lazy<SettingsManager> _instance = new Lazy<SettingsManager>(() => new SettingsManager());
        public static SettingsManager Instance => _instance.Value;

        private readonly string _filePath;
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        // UpdateService saves the version from a background task, so every access takes this lock.
        private readonly object _lock = new object();

        private SettingsManager()
        {
            _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AllCalc", "settings.dat");
            Load();
        }

        public bool SettingsFileExists()
        {
            return File.Exists(_filePath);
        }

        /// <summary>
        /// A key that is present returns its stored value, even an empty one; defaultValue is
        /// returned only when the key is absent.
        /// </summary>
        public string GetValue(string section, string key, string defaultValue)
        {
            lock (_lock)
            {
                if (_sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value))
                {
                    return value;
                }
                return defaultValue;
            }
        }

        public void SetValue(string section, string key, string value)
        {
            lock (_lock)
            {
                if (!_sections.TryGetValue(section, out var values))
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _sections[section] = values;
                }
                values[key] = value ?? "";
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var ini = new StringBuilder();
                foreach (var section in _sections)
                {
                    ini.AppendLine($"[{section.Key}]");
                    foreach (var pair in section.Value)
                    {
                        ini.AppendLine($"{pair.Key}={pair.Value}");
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(ini.ToString()), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_filePath, encrypted);
            }
        }

        /// <summary>
        /// A missing or unreadable file leaves the settings empty.
        /// </summary>
        private void Load()
        {
            if (!File.Exists(_filePath))
            {
                return;
            }

            try
            {
                byte[] decrypted = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
                string section = "";
                foreach (var rawLine in Encoding.UTF8.GetString(decrypted).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (line.Contains("="))
                    {
                        int index = line.IndexOf('=');
                        SetValue(section, line.Substring(0, index), line.Substring(index + 1));
                    }
                }
                Console.WriteLine($"[SettingsManager] Settings loaded from: {_filePath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SettingsManager] Error loading settings: {ex.Message}");
                _sections.Clear();
            }
        }
    }
}
