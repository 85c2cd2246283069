/*
 * Checks that saved settings land encrypted in the real per-user file and that a default applies
 * only to an absent key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using AllCalc.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllCalc.Tests
{
    /// <summary>
    /// With parallel runs turned off for the assembly, the test classes that share the
    /// SettingsManager singleton and its file run one at a time.
    /// </summary>
    public class SettingsManagerTests
    {
        [Fact]
        public void SavedValueIsInEncryptedSettingsFile()
        {
            var settings = SettingsManager.Instance;
            settings.SetValue("TestSection", "Greeting", "안녕하세요-settings");
            settings.Save();

            // The path is built here on its own, so the test checks the same location
            // SettingsManager writes to.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AllCalc", "settings.dat");
            Assert.True(settings.SettingsFileExists());
            byte[] stored = File.ReadAllBytes(path);
            // A non-ASCII value shows that the bytes on disk are not the plain UTF-8 text.
            Assert.DoesNotContain("안녕하세요-settings", Encoding.UTF8.GetString(stored));

            // Decrypting with the same current-user scope recovers the INI lines that Save wrote.
            string ini = Encoding.UTF8.GetString(ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser));
            Assert.Contains("[TestSection]", ini);
            Assert.Contains("Greeting=안녕하세요-settings", ini);
        }

        [Fact]
        public void DefaultOnlyForAbsentKey()
        {
            var settings = SettingsManager.Instance;
            settings.SetValue("Application", "EmptyHotkey", "");

            Assert.Equal("Ctrl+3", settings.GetValue("Application", "MissingHotkey", "Ctrl+3"));
            // A stored empty string wins over the default.
            Assert.Equal("", settings.GetValue("Application", "EmptyHotkey", "Ctrl+3"));
        }
    }
}
