using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Milestone.ACMServer.Plugins;
using Mono.Data.Sqlite;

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
            // The server stand-in creates the site on first use; a query makes it so before a test writes to it.
            Milestone.DotNet.Wmi.WmiUtils.getAllInstances("ROOT\\OnGuard", "Lnl_Panel", null, out _);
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
        /// <summary>Runs SQL on the current site's database file; gives the first value of the first row, or null.</summary>
        internal static object Sql(string strSql, params object[] args)
        {
            using (SqliteConnection c = new SqliteConnection("Data Source=" + Environment.GetEnvironmentVariable("ONGUARD_SERVER_DB") + ";Journal Mode=WAL"))
            {
                c.Open();
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = strSql;
                    for (int i = 0; i < args.Length; i++)
                    {
                        cmd.Parameters.Add(new SqliteParameter("@" + i, args[i]));
                    }
                    object o = cmd.ExecuteScalar();
                    return o is DBNull ? null : o;
                }
            }
        }

        /// <summary>Polls the condition every 50 ms until it holds or the seconds run out.</summary>
        internal static bool Until(Func<bool> condition, double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
