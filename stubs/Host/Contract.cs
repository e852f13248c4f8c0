// Stand-in for the host program's plug-in contract (Milestone.ACMServer.Plugins): the bases the plug-in
// derives from, the attributes it carries, and the static events it fires back to the host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;

namespace Milestone.ACMServer.Plugins
{
    public interface IACMSPluginContainer
    {
        ACMSPluginDefinition PluginDefinition { get; }
        IDictionary<Guid, ACMSPlugin> PluginsById { get; }
        void Initialize(IEnumerable<string> baseAddresses);
        void Shutdown();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ACMSPluginInfoAttribute : Attribute
    {
        public ACMSPluginInfoAttribute(string version, string name, string manufacturer, string id, string[] pluginNames)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ACRequiresRestartAttribute : Attribute
    {
    }

    public abstract class ACMSPluginDefinition
    {
        // A stable id: MD5 of the parts joined by '\n', taken as the Guid's bytes.
        public static Guid ComputeUniqueId(params string[] parts)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts))));
            }
        }
        public abstract Guid Id { get; set; }
        public abstract string Name { get; set; }
        public abstract string Manufacturer { get; set; }
        public abstract string Version { get; set; }
        public abstract IEnumerable<ACMSPluginBase> Plugins { get; set; }
        public abstract void Close();
    }

    public abstract class ACMSPluginBase
    {
        public abstract Guid PluginDefId { get; }
        public abstract Guid Id { get; }
        public abstract string Name { get; }
        public abstract string Version { get; }
        public abstract IEnumerable<ACMSCategoryInfo> Categories { get; }
        public abstract IEnumerable<ACMSIcon> Icons { get; }
        public abstract IEnumerable<ACMSPropertyDefinition> PropertyDefinitions { get; }
        public abstract IEnumerable<Guid> SystemIds { get; }
    }

    public abstract class ACMSPlugin : ACMSPluginBase
    {
        public string ServerConnectedStateId { get; protected set; }
        public string ServerDisconnectedStateId { get; protected set; }
        public string ServerConnectedEventId { get; protected set; }
        public string ServerDisconnectedEventId { get; protected set; }
        public abstract ConcurrentDictionary<Guid, ACMSSystem> SystemsById { get; }
        public abstract void Init();
        public abstract void Close();
        public abstract Stream GetIconByKey(string key);
        public abstract ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties);
    }

    public abstract class ACMSSystem
    {
        public abstract Guid Id { get; set; }
        public abstract ACMSConfiguration CurrentConfiguration { get; set; }
        public abstract ACMSState ConnectionState { get; set; }
        public abstract event EventHandler<EventArgs> Closing;
        public abstract void Init(ACMSConfiguration configuration);
        public abstract void Close(bool fireCloseEvent);
        public abstract IEnumerable<ACMSExternalCommand> ExternalCommands { get; }
        public abstract void SetProperties(IEnumerable<ACMSProperty> properties);
        public abstract void AlarmChanged(ACMSAlarmChangedEventArgs e);
        public abstract ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId);
        public abstract void ApplyConfiguration(ACMSConfiguration configuration);
        public abstract void CancelFetchConfiguration();
        public abstract void StartFetchConfiguration();
        public abstract void OnConfigurationUpdate();
        public abstract void Connect();
        public abstract void Disconnect();
        public abstract bool CredentialHolderImageOverrideEnabled { get; }
        public abstract bool CredentialHolderSearchSupported { get; }
        public abstract IEnumerable<string> CredentialHolderImageKeys { get; }
        public abstract ACMSImage GetCredentialHolderImage(string imageKey);
        public abstract ACMSCredentialHolder GetCredentialHolder(string id);
        public abstract ACMSCredentialHolderSearchResults SearchCredentialHolders(ACMSSearchCredentialHoldersFilter filter);
        public abstract IEnumerable<ACMSState> GetStates(IEnumerable<string> operationableInstanceIds);
    }

    // Each Fire* raises the matching static event with the same arguments.
    public static class ACMSSystemEvents
    {
        public static event Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> FetchConfigurationStatusChanged;
        public static event Action<Guid, IEnumerable<ACMSEvent>> EventsOccured;
        public static event Action<Guid, IEnumerable<ACMSState>> StatesChanged;
        public static event Action<Guid, IEnumerable<ACMSCredentialHolder>> CredentialHoldersChanged;

        public static void FireFetchConfigurationStatusChanged(Guid systemId, ACMSFetchConfigurationStatusChangedEventArgs e)
        {
            FetchConfigurationStatusChanged?.Invoke(systemId, e);
        }
        public static void FireEventsOccured(Guid systemId, IEnumerable<ACMSEvent> events)
        {
            EventsOccured?.Invoke(systemId, events);
        }
        public static void FireStatesChanged(Guid systemId, IEnumerable<ACMSState> states)
        {
            StatesChanged?.Invoke(systemId, states);
        }
        public static void FireCredentialHoldersChanged(Guid systemId, IEnumerable<ACMSCredentialHolder> holders)
        {
            CredentialHoldersChanged?.Invoke(systemId, holders);
        }
    }

    public static class ACPropertyDefinitionExtensions
    {
        // One definition per selected property, in selector order.
        public static List<ACMSPropertyDefinition> GetACPropertyDefinitions<T>(this T obj, params Expression<Func<T, object>>[] selectors)
        {
            List<ACMSPropertyDefinition> defs = new List<ACMSPropertyDefinition>();
            foreach (Expression<Func<T, object>> selector in selectors)
            {
                Expression body = selector.Body is UnaryExpression u ? u.Operand : selector.Body;
                defs.Add(new ACMSPropertyDefinition(((MemberExpression)body).Member.Name));
            }
            return defs;
        }
    }
}
