/*
 * Holds the process-wide plugin registry. Its static constructor resolves the local host entry
 * through DNS and creates a single Plugin keyed by that plugin's Id, before any instance or static
 * member is used. The overridden properties recompute id, name, manufacturer and version on every
 * read, and their setters discard any assigned value. PluginsById hands out a lazily created
 * read-only wrapper over the same dictionary. Close closes each registered plugin.
 */
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Reflection;

namespace OnGuard
{
    class PluginDefinition : ACMSPluginDefinition
    { 
        #region Static Method
        static PluginDefinition()
        {
            // If the DNS lookup throws, the exception surfaces as a TypeInitializationException
            // and this type is unusable for the rest of the process.
            m_hostEntry = Dns.GetHostEntry(Environment.MachineName);
            Plugin plugin = new Plugin();
            m_pluginsById.Add(plugin.Id, plugin);
        }
        #endregion

        #region Private Data Members
        private static ILog s_oLogger = LogManager.GetLogger(typeof(PluginDefinition));
        private static Dictionary<Guid, ACMSPlugin> m_pluginsById = new Dictionary<Guid, ACMSPlugin>();
        private static ReadOnlyDictionary<Guid, ACMSPlugin> m_pluginsByIdReadOnly = null;
        private static IPHostEntry m_hostEntry;
        #endregion       

        #region ACMSPluginDefinition Overridden Methods
        #region Overridden Properties
        public override Guid Id
        {
            get
            {
                // Built from the same inputs as Plugin.PluginDefId, but computed again on every
                // read.
                return ACMSPluginDefinition.ComputeUniqueId(new string[] { "PluginDefinition", Name });
            }
            set
            {
            }
        }
        public override string Name
        {
            get
            {
                return string.Format("{0}-{1}", AssemblyInfo.PluginDefinitionName, AssemblyInfo.PluginName);
            }
            set
            {
            }
        }
        public override String Manufacturer
        {
            get
            {
                return AssemblyInfo.PluginDefinitionName;
            }
            set
            {
            }
        }
        public override String Version
        {
            get
            {
                // Reads the file version on every call, unlike Plugin.Version, which caches it.
                FileVersionInfo oInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return oInfo.FileVersion;
            }
            set
            {
            }
        }
        public override IEnumerable<ACMSPluginBase> Plugins
        {
            get
            {
                return PluginsById.Values;
            }
            set
            {
            }
        }
        #endregion

        #region Overridden Methods
        public override void Close()
        {
            foreach(ACMSPlugin oPlugIn in m_pluginsById.Values)
            {
                oPlugIn.Close();
            }
        }
        #endregion
        #endregion

        #region Properties
        private static ILog Logger { get { return s_oLogger; } }
        public static IPHostEntry HostEntry { get { return m_hostEntry; } }
        public static IDictionary<Guid, ACMSPlugin> PluginsById
        {
            get
            {
                if(m_pluginsByIdReadOnly == null)
                {
                    // ReadOnlyDictionary wraps rather than copies, so the view follows the live
                    // dictionary while callers cannot add or remove through it.
                    m_pluginsByIdReadOnly = new ReadOnlyDictionary<Guid, ACMSPlugin>(m_pluginsById);
                }
                return m_pluginsByIdReadOnly;
            }
        }
        #endregion
    }
}
