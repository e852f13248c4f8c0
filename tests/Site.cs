using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Milestone.ACMServer.Plugins;

namespace OnGuard.Tests
{
    /// <summary>The plug-in as the host example joins it, the sample properties and a fresh copy of the sample site.</summary>
    internal static class Site
    {
        internal static readonly IACMSPluginContainer Container = new PluginContainer();

        internal static ACMSPlugin Plugin { get { return Container.PluginsById.Values.First(); } }

        internal static List<ACMSProperty> Properties(params string[] overrides)
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { "DbMachineName", "localhost" }, { "DbInstanceName", "" }, { "DbName", "OnGuard" }, { "DbUserName", "sa" },
                { "DbPassword", "secret" }, { "DbUsesIntegratedSecurity", "false" }, { "EventProcessBatchSize", "100" },
                { "EventProcessSleepInterval", "200" }, { "ConnectionProfileName", "localhost" }, { "CardHolderProcessSleepInterval", "60" },
                { "DoEventPropagation", "true" }, { "ReaderPollingInterval", "60" }, { "LivePropertyUpdateInterval", "0" },
                { "DoProcessStateChanges", "true" }, { "DisableCommands", "false" }, { "EventCommandTimeout", "30" },
            };
            foreach (string o in overrides)
            {
                string[] kv = o.Split(new[] { '=' }, 2);
                if (kv.Length == 1) values.Remove(kv[0]); else values[kv[0]] = kv[1];
            }
            return values.Select(kv => new ACMSProperty(kv.Key, kv.Value)).ToList();
        }

        /// <summary>Points the server stand-in at a new copy of the sample site, which it creates from its script.</summary>
        internal static string FreshDatabase()
        {
            string strDir = Path.Combine(Path.GetTempPath(), "onguard-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            string strPath = Path.Combine(strDir, "OnGuard.db");
            Environment.SetEnvironmentVariable("ONGUARD_SERVER_DB", strPath);
            return strPath;
        }

        /// <summary>Clears the files the plug-in keeps under CommonApplicationData.</summary>
        internal static void ClearPluginFiles()
        {
            foreach (string f in Directory.GetFiles(OnGuard.Settings.Settings.AppLocalPath))
            {
                File.Delete(f);
            }
        }
    }
}
