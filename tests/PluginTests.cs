/*
 * Checks the plug-in that the host container loads: property validation against Site.Properties'
 * sample set, edited per case, and the embedded icon list and lookup. An override of Key=value
 * replaces or adds a value, and a bare key removes it.
 */
using System.IO;
using System.Linq;
using Milestone.ACMServer.Plugins;
using Xunit;

namespace OnGuard.Tests
{
    public class PluginTests
    {
        [Theory]
        [InlineData]
        [InlineData("DbUsesIntegratedSecurity=true", "DbUserName=", "DbPassword=")]
        public void ValidatePropertiesAcceptsTheSampleSet(params string[] overrides)
        {
            ACMSPropertyValidationResult r = Site.Plugin.ValidateProperties(Site.Properties(overrides));
            Assert.True(r.ValidatedOk, r.ErrorText);
        }

        [Theory]
        [InlineData("DbName", "One or more of the properties were missing.")]
        [InlineData("DbName= ", "One or more of the properties were blank.")]
        [InlineData("DbPassword=", "One or more of the properties were blank.")]
        [InlineData("EventProcessBatchSize=ten", "The event process batch size was not a valid unsigned integer.")]
        [InlineData("EventProcessSleepInterval=0", "The event process sleep interval must be greater than zero.")]
        [InlineData("EventCommandTimeout=29", "The event command timeout must be greater than or equal to 30.")]
        public void ValidatePropertiesRefusesWithTheCodesMessage(string strOverride, string strMessage)
        {
            ACMSPropertyValidationResult r = Site.Plugin.ValidateProperties(Site.Properties(strOverride));
            Assert.False(r.ValidatedOk);
            Assert.Equal(strMessage, r.ErrorText);
        }

        [Fact]
        public void IconsListTheEmbeddedIconsAndGetIconByKeyReturnsOne()
        {
            ACMSIcon[] icons = Site.Plugin.Icons.ToArray();
            Assert.Equal(25, icons.Length);
            Assert.Contains(icons, i => i.Key == "Reader_Locked.png" && i.MediaType == "image/png");
            // Lookup takes the full resource name, while Key in the list holds the bare file name.
            using (Stream s = Site.Plugin.GetIconByKey("OnGuard.Resources.Panel.png"))
            {
                byte[] head = new byte[4];
                s.Read(head, 0, 4);
                // The first four bytes are the PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
            }
        }
    }
}
