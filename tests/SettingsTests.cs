/*
 * Saves properties through AcSystem against a fresh site and an empty plug-in folder, then checks
 * the settings file and what Load reads back.
 */
using System.IO;
using OnGuard.Settings;
using Xunit;

namespace OnGuard.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetPropertiesWritesSettingsThatLoadBackWithTheDbPasswordHidden()
        {
            Site.FreshDatabase();
            Site.ClearPluginFiles();
            AcSystem oSystem = new AcSystem();
            oSystem.SetProperties(Site.Properties("DbPassword=pa55-Word", "EventCommandTimeout=45"));
            oSystem.Close(false);

            string strJson = File.ReadAllText(Settings.Settings.ConfigFilePath);
            // The password is not written to the file as plain text.
            Assert.DoesNotContain("pa55-Word", strJson);

            // Blanking the connection first proves the asserted values come from the file, not
            // from memory.
            Settings.Settings.Current.Connection = new ConnectionParameters();
            Settings.Settings.Load();
            Assert.Equal("pa55-Word", Settings.Settings.Current.Connection.DbPassword);
            Assert.Equal(45u, Settings.Settings.Current.Connection.EventCommandTimeout);
        }
    }
}
