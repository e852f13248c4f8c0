/*
 * Exposes this plugin's definition and plugin map through IACMSPluginContainer. The static
 * constructor hooks an assembly-resolve logger, reads the class's own ACMSPluginInfo attribute and
 * creates the PluginDefinition, whose static setup creates the Plugin. PluginsById forwards to
 * PluginDefinition's static read-only view.
 */
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OnGuard
{
    [ACMSPluginInfo("1.0.0.0", "Elrevex OnGuard", "Elrevex OnGuard", "121cbe86-bf5b-4465-9900-4115334c83c1", new string[] { "Elrevex OnGuard" })]
    public class PluginContainer : IACMSPluginContainer
    {
        static PluginContainer()
        {
            // Registered before anything else in the static setup, so later failed assembly loads
            // in this AppDomain are logged.
            System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnGuard_ResolveServiceDependencies);
            PluginDefinitionInfo = typeof(PluginContainer).GetCustomAttributes(typeof(ACMSPluginInfoAttribute), false).Cast<ACMSPluginInfoAttribute>().FirstOrDefault();
            InternalPluginDefinition = new PluginDefinition();
        }

        #region IACMSPluginContainer Members
        public ACMSPluginDefinition PluginDefinition { get { return InternalPluginDefinition; } }
        public IDictionary<Guid, ACMSPlugin> PluginsById { get { return OnGuard.PluginDefinition.PluginsById; } }
        public void Initialize(IEnumerable<string> astrBaseAddresses)
        {
        }
        public void Shutdown()
        {
            Logger.Info("OnGuard plugin has shutdown.");
        }
        #endregion

        #region Dependency Resolver
        private static System.Reflection.Assembly OnGuard_ResolveServiceDependencies(object sender,ResolveEventArgs args)
        {
            // Only logs the requested name and the requesting assembly. Returning null means this
            // handler supplies no assembly.
            Logger.Info("Looking for assembly {0} by {1}", args.Name, args.RequestingAssembly == null ? null : args.RequestingAssembly.FullName);
            return null;
        }
        #endregion

        #region Properties
        private static ACMSPluginInfoAttribute PluginDefinitionInfo { get; set; }
        private static PluginDefinition InternalPluginDefinition { get; set; }
        private static ILog Logger { get { return s_oLogger; } }
        private static ILog s_oLogger = LogManager.GetLogger(typeof(PluginContainer));
        #endregion
    }
}
