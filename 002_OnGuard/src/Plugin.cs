/*
 * Implements the ACM server plugin for this access-control integration. It reports its identity
 * (ids, name, version), the event categories and embedded icons it offers, and the property
 * definitions a system needs. The systems it creates are kept in a concurrent dictionary keyed by
 * id. Ids, name, version, categories and icons are each computed on first read and then cached in
 * fields. ValidateProperties first gathers each known property key, then checks presence, blanks
 * and numeric ranges in a fixed order and reports only the first failure. Close shuts every
 * registered system and empties the dictionary.
 */
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Extensions;
using Milestone.DotNet.Logging;
using OnGuard.SDK;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using elrevex.onguard;
using VideoOS.Helpers.Shared.Plugins;

namespace OnGuard
{
    public class Plugin : ACMSPlugin
    {
        #region Constructor & Destructor
        /// <summary>
        /// Sets the static Instance to this object, so when more than one plugin is constructed,
        /// Instance refers to the last one. It then copies the ids of the server connected and
        /// disconnected state and event definitions from AcSystem into ServerConnectedStateId and
        /// its three sibling members.
        /// </summary>
        public Plugin()
        {
            Instance = this;
            ServerConnectedStateId = AcSystem.StateServerConnected.Id;
            ServerDisconnectedStateId = AcSystem.StateServerDisconnected.Id;
            ServerConnectedEventId = AcSystem.EventServerConnected.Id;
            ServerDisconnectedEventId = AcSystem.EventServerDisconnected.Id;
        }
        #endregion

        #region Private Data Members
        private const string EmbeddedResourcesPrefix = "OnGuard.Resources.";

        private static ILog s_oLogger = LogManager.GetLogger(typeof(Plugin));

        private OnGuard.SDK.AcApi m_AcApi;
        private string m_Name;
        private string m_Version;
        private List<ACMSCategoryInfo> m_Categories;
        private IEnumerable<ACMSIcon> m_Icons;
        /// <summary>
        /// Guid.Empty marks an id that has not been computed yet; PluginDefId and Id fill these
        /// fields on first read.
        /// </summary>
        private Guid m_PluginDefId = Guid.Empty;
        private Guid m_Id = Guid.Empty;
        /// <summary>
        /// Shared by SystemsById, SystemIds, AcSystem and Close. As a ConcurrentDictionary it lets
        /// Close enumerate without an exception even if entries change during the loop.
        /// </summary>
        private ConcurrentDictionary<Guid, ACMSSystem> m_systemsById = new ConcurrentDictionary<Guid, ACMSSystem>();
        #endregion

        #region ACMSPlugin Overridden Base Class Members

        /// <summary>
        /// Returns the live dictionary itself, not a copy, so callers that add or remove entries
        /// change this plugin's set of systems.
        /// </summary>
        public override ConcurrentDictionary<Guid, ACMSSystem> SystemsById
        {
            get
            {
                return m_systemsById;
            }
        }

        #region ACMSPluginBase Overridden Methods
        public override System.Guid PluginDefId
        {
            get
            {
                // Computed on first read from the tag "PluginDefinition" and Name, the same inputs
                // PluginDefinition.Id uses, then cached.
                if(Guid.Empty == m_PluginDefId)
                {
                    m_PluginDefId = ACMSPluginDefinition.ComputeUniqueId(new string[] { "PluginDefinition", Name });
                }
                return m_PluginDefId;
            }
        }
        public override System.Guid Id
        {
            get
            {
                // Same scheme as PluginDefId, but with the tag "Plugin" instead of
                // "PluginDefinition".
                if (Guid.Empty == m_Id)
                {
                    m_Id = ACMSPluginDefinition.ComputeUniqueId(new string[] { "Plugin", Name });
                }
                return m_Id;
            }
        }
        public override System.String Name
        {
            get
            {
                // Built once from the two AssemblyInfo constants and cached for later reads.
                if(m_Name == null)
                {
                    // Example: "Elrevex OnGuard" and "OnGuardAcmServer" give "Elrevex
                    // OnGuard-OnGuardAcmServer".
                    m_Name = string.Format("{0}-{1}", AssemblyInfo.PluginDefinitionName, AssemblyInfo.PluginName);
                }
                return m_Name;
            }
        }
        public override string Version
        {
            get
            {
                // Read from the file version resource of the loaded assembly's file rather than
                // from the assembly identity, and cached after the first read; AssemblyInfo sets
                // both from the same constant.
                if(m_Version == null)
                {
                    FileVersionInfo oInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    m_Version = oInfo.FileVersion;
                }
                return m_Version;
            }
        }
        public override IEnumerable<ACMSCategoryInfo> Categories
        {
            get
            {
                Logger.Trace("Plugin.Categories");
                // The list is filled only once and later reads return the same list object. The
                // order of the Add calls is the order in which the categories are reported.
                if(m_Categories == null)
                {
                    m_Categories = new List<ACMSCategoryInfo>();
                    m_Categories.Add(AcSystem.CategoryEventOnGuardAccessGranted);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardAccessDenied);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardDuress);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardAreaAPB);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardSystem);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardAsset);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardHostMessages);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardFire7);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardFire8);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardFire9);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardIntercom);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardVideo);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardTransmitter);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardBiometric);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardTrouble);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardDigitize);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardBurglary);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardTemperature);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardGas);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardRelaySounder);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardMedical);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardWater);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardC900);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardOpenClose);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardMuster);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardGeneric);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardPointOfSale);
                    m_Categories.Add(AcSystem.CategoryEventOnGuardPortableProgrammer);
                }
                return m_Categories;
            }
        }
        public override IEnumerable<ACMSIcon> Icons
        {
            get
            {
                Logger.Trace("Plugin.Icons");
                // m_Icons holds a deferred LINQ query, not a list, so each enumeration rescans the
                // resource names and builds new ACMSIcon objects. Only resources whose names begin
                // with the prefix become icons. Example: a resource "OnGuard.Resources.door.png"
                // gives key "door.png" and type "image/png", while its loader lambda passes the
                // full name to GetIconByKey, because GetManifestResourceStream needs the full
                // name.
                if(m_Icons == null)
                {
                    Assembly oAssembly = Assembly.GetExecutingAssembly();
                    m_Icons = oAssembly.GetManifestResourceNames().Where(s => s.StartsWith(EmbeddedResourcesPrefix)).Select(s => new ACMSIcon(Id,
                                                                                                                                                GetIconKeyFromResourceName(s),
                                                                                                                                                GetMediaTypeFromResourceName(s),
                                                                                                                                                () => GetIconByKey(s)));
                }
                return m_Icons;
            }
        }
        #endregion

        #region ACMSPluginBase Overridden ACMSSystem Overridden Members
        public override IEnumerable<ACMSPropertyDefinition> PropertyDefinitions
        {
            get
            {
                // Delegates to SystemProperties, whose property keys ValidateProperties also
                // matches against.
                return SystemProperties.PropertyDefinitions;
            }
        }
        public override IEnumerable<Guid> SystemIds
        {
            get
            {
                // ConcurrentDictionary.Keys returns a snapshot, so systems added or removed later
                // do not appear in a collection already handed out.
                return m_systemsById.Keys;
            }
        }
        #endregion
        #endregion
        #region ACMSPlugin Overridden Members
        public override void Init()
        {
            Logger.Trace("Plugin.Init()");
        }
        public override void Close()
        {
            Logger.Trace("Plugin.Close()");
            // Each system is closed with false before the dictionary is cleared, so SystemIds and
            // AcSystem report nothing afterwards.
            foreach(KeyValuePair<Guid, ACMSSystem> oPair in m_systemsById)
            {
                oPair.Value.Close(false);
            }
            m_systemsById.Clear();
        }
        public override Stream GetIconByKey(string imageKey)
        {
            Logger.Trace("Plugin.GetIconByKey() - imageKey = {0}.", imageKey);
            Assembly oAssembly = Assembly.GetExecutingAssembly();
            // Stream.Null is an empty stream; a blank key or a missing assembly yields it, so in
            // those cases callers get a readable empty stream rather than null.
            Stream oStream = Stream.Null;
            if(null != oAssembly)
            {
                if(!string.IsNullOrWhiteSpace(imageKey))
                {
                    // The key must be the full manifest resource name, prefix included. For a name
                    // with no matching resource this call returns null, and that null is passed
                    // back unchanged.
                    oStream = oAssembly.GetManifestResourceStream(imageKey);
                }
                else
                {
                    Logger.Error("Plugin.GetIconByKey() - Invalid image key.");
                }
            }
            else
            {
                Logger.Error("Plugin.GetIconByKey() - Failed to get assembly.");
            }
            return oStream;
        }
        public override ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties)
        {
            Logger.Trace("Plugin.ValidateProperties()");
            // ValidatedOk starts false and is set true only by the final else branch, when every
            // check has passed.
            ACMSPropertyValidationResult oResult = new ACMSPropertyValidationResult();
            oResult.ValidatedOk = false;

            string strErrorText = null;

            string strKey = null;

            // One slot per known key; each slot stays null until a property with a matching key is
            // seen.
            ACMSProperty oDbMachineNameProperty = null;
            ACMSProperty oDbInstanceNameProperty = null;
            ACMSProperty oDbNameProperty = null;
            ACMSProperty oDbUserNameProperty = null;
            ACMSProperty oDbPasswordProperty = null;
            ACMSProperty oDbUsesIntegratedSecurityProperty = null;
            ACMSProperty oEventProcessBatchSizeProperty = null;
            ACMSProperty oEventProcessSleepIntervalProperty = null;
            ACMSProperty oConnectionProfileNameProperty = null;
            ACMSProperty oCHProcessSleepIntervalProperty = null;
            ACMSProperty oDoEventPropagationProperty = null;
            ACMSProperty oReaderPollingIntervalProperty = null;
            ACMSProperty oLivePropertyUpdateIntervalProperty = null;
            ACMSProperty oDoProcessStateChangesProperty = null;
            ACMSProperty oDisableCommandsProperty = null;
            ACMSProperty oEventCommandTimeoutProperty = null;

            // Filled by strToUint32 through out parameters. Only the three sleep or polling
            // intervals and the timeout are range-checked afterwards.
            UInt32 u32EventProcessBatchSize = 0;
            UInt32 u32EventProcessSleepInterval = 0;
            UInt32 u32CHProcessSleepInterval = 0;
            UInt32 u32ReaderPollingInterval = 0;
            UInt32 u32LivePropertyUpdateInterval = 0;
            UInt32 u32EventCommandTimeout = 0;

            // Keys are compared case-insensitively with the invariant culture, and properties with
            // unknown keys are ignored. A key that appears twice keeps the later property.
            foreach(ACMSProperty oProperty in properties)
            {
                strKey = oProperty.Key;
                if(string.Compare(strKey, SystemProperties.DbMachineNameProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbMachineNameProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DbInstanceNameProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbInstanceNameProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DbNameProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbNameProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DbUserNameProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbUserNameProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DbPasswordProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbPasswordProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DbUsesIntegratedSecurityProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDbUsesIntegratedSecurityProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.EventProcessBatchSizeProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oEventProcessBatchSizeProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.EventProcessSleepIntervalProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oEventProcessSleepIntervalProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.ConnectionProfileNameProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oConnectionProfileNameProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.CardHolderProcessSleepIntervalProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oCHProcessSleepIntervalProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DoEventPropagationProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDoEventPropagationProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.ReaderPollingIntervalProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oReaderPollingIntervalProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.LivePropertyUpdateIntervalProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oLivePropertyUpdateIntervalProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DoProcessStateChangesProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDoProcessStateChangesProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.DisableCommandsProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oDisableCommandsProperty = oProperty;
                }
                else if(string.Compare(strKey, SystemProperties.EventCommandTimeoutProperty.Key, System.StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    oEventCommandTimeoutProperty = oProperty;
                }

                // Stops scanning once all sixteen known keys have been found, so entries after
                // that point, duplicates included, are never looked at.
                if((null != oDbMachineNameProperty)
                    &&(null != oDbInstanceNameProperty)
                    &&(null != oDbNameProperty)
                    &&(null != oDbUserNameProperty)
                    &&(null != oDbPasswordProperty)
                    &&(null != oDbUsesIntegratedSecurityProperty)
                    &&(null != oEventProcessBatchSizeProperty)
                    &&(null != oEventProcessSleepIntervalProperty)
                    &&(null != oConnectionProfileNameProperty)
                    &&(null != oCHProcessSleepIntervalProperty)
                    &&(null != oDoEventPropagationProperty)
                    &&(null != oReaderPollingIntervalProperty)
                    &&(null != oLivePropertyUpdateIntervalProperty)
					&&(null != oDoProcessStateChangesProperty)
                    &&(null != oDisableCommandsProperty)
                    &&(null != oEventCommandTimeoutProperty)
                    )
                {
                    break;
                }
            }
            // The checks below run in order and stop at the first failure, so only one error text
            // is ever reported. All sixteen properties must be present, even those not checked
            // further, such as the two Do flags, DisableCommands and the instance name.
            if((null == oDbMachineNameProperty)
                ||(null == oDbInstanceNameProperty)
                ||(null == oDbNameProperty)
                ||(null == oDbUserNameProperty)
                ||(null == oDbPasswordProperty)
                ||(null == oDbUsesIntegratedSecurityProperty)
                ||(null == oEventProcessBatchSizeProperty)
                ||(null == oEventProcessSleepIntervalProperty)
                ||(null == oConnectionProfileNameProperty)
                ||(null == oCHProcessSleepIntervalProperty)
                ||(null == oDoEventPropagationProperty)
                ||(null == oReaderPollingIntervalProperty)
                ||(null == oLivePropertyUpdateIntervalProperty)
                ||(null == oDoProcessStateChangesProperty)
                ||(null == oDisableCommandsProperty)
                ||(null == oEventCommandTimeoutProperty)
            )
            {
                strErrorText = "One or more of the properties were missing.";
            }
            else if(string.IsNullOrWhiteSpace(oDbMachineNameProperty.Value)
                ||string.IsNullOrWhiteSpace(oDbNameProperty.Value)
                ||(!oDbUsesIntegratedSecurityProperty.Value.ToBool()
                    &&(string.IsNullOrWhiteSpace(oDbUserNameProperty.Value)
                    ||string.IsNullOrWhiteSpace(oDbPasswordProperty.Value)))
                ||string.IsNullOrWhiteSpace(oEventProcessBatchSizeProperty.Value)
                ||string.IsNullOrWhiteSpace(oEventProcessSleepIntervalProperty.Value)
                ||string.IsNullOrWhiteSpace(oConnectionProfileNameProperty.Value)
                ||string.IsNullOrWhiteSpace(oCHProcessSleepIntervalProperty.Value)
                ||string.IsNullOrWhiteSpace(oReaderPollingIntervalProperty.Value)
                ||string.IsNullOrWhiteSpace(oLivePropertyUpdateIntervalProperty.Value)
                ||string.IsNullOrWhiteSpace(oEventCommandTimeoutProperty.Value)
				)
            {
                // Blank means null, empty or whitespace. The instance name may be blank. User name
                // and password may be blank only when the integrated security value gives true
                // through ToBool.
                strErrorText = "One or more of the properties were blank.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oEventProcessBatchSizeProperty.Value, out u32EventProcessBatchSize))
            {
                // The batch size is only parsed, so any valid unsigned value passes, zero
                // included.
                strErrorText = "The event process batch size was not a valid unsigned integer.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oEventProcessSleepIntervalProperty.Value, out u32EventProcessSleepInterval))
            {
                strErrorText = "The event process sleep interval was not a valid unsigned integer.";
            }
            else if(u32EventProcessSleepInterval <= 0)
            {
                // For an unsigned value, "<= 0" rejects exactly zero; the same holds for the
                // credential holder and reader polling checks below.
                strErrorText = "The event process sleep interval must be greater than zero.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oCHProcessSleepIntervalProperty.Value, out u32CHProcessSleepInterval))
            {
                strErrorText = "The credential holder process sleep interval was not a valid unsigned integer.";
            }
            else if(u32CHProcessSleepInterval <= 0)
            {
                strErrorText = "The credential holder process sleep interval must be greater than zero.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oReaderPollingIntervalProperty.Value, out u32ReaderPollingInterval))
            {
                strErrorText = "The reader polling interval was not a valid unsigned integer.";
            }
            else if(u32ReaderPollingInterval <= 0)
            {
                strErrorText = "The reader polling interval must be greater than zero.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oLivePropertyUpdateIntervalProperty.Value, out u32LivePropertyUpdateInterval))
            {
                strErrorText = "The live property update interval was not a valid unsigned integer.";
            }
            else if(u32LivePropertyUpdateInterval < 0)
            {
                strErrorText = "The live property update interval must be greater than or equal to zero.";
            }
            else if(!elrevex.onguard.Utils.strToUint32(oEventCommandTimeoutProperty.Value, out u32EventCommandTimeout))
            {
                strErrorText = "The event command timeout was not a valid unsigned integer.";
            }
            else if(u32EventCommandTimeout < 30)
            {
                // Example: a timeout of "29" parses but fails here, while "30" passes and, with
                // all earlier checks passed, validation succeeds.
                strErrorText = "The event command timeout must be greater than or equal to 30.";
            }
            else
            {
                oResult.ValidatedOk = true;
            }
            // On failure the reason is logged at Info level and returned in ErrorText; on success
            // ErrorText is left unset.
            if(!oResult.ValidatedOk)
            {
                Logger.Info("Plugin.ValidateProperties() - Property validation failed. {0}", strErrorText);
                oResult.ValidatedOk = false;
                oResult.ErrorText = strErrorText;
                return oResult;
            }
            return oResult;
        }
        #endregion

        #region Properties
        private static ILog Logger { get { return s_oLogger; } }
        /// <summary>
        /// Assigned by the constructor, so it points at the most recently constructed plugin;
        /// PluginDefinition's static constructor creates one.
        /// </summary>
        internal static Plugin Instance { get; private set; }
        internal AcApi AcApi
        {
            get
            {
                // Created on first access and reused for the rest of the plugin's lifetime.
                if(m_AcApi == null)
                {
                    m_AcApi = new AcApi();
                }
                return m_AcApi;
            }
        }
        internal AcSystem AcSystem
        {
            get
            {
                // Returns null when no system is registered, or when the first value is not an
                // AcSystem. With several systems, which one counts as first is not defined,
                // because ConcurrentDictionary does not keep insertion order.
                if (m_systemsById.Values.Count <= 0)
                {
                    return null;
                }
                return m_systemsById.Values.First() as AcSystem;
            }
        }
        #endregion
        #region Private Methods
        private string GetMediaTypeFromResourceName(string strName)
        {
            string mediaType = "application/octet-stream";
            // Path.GetExtension keeps the leading dot and the switch is case-sensitive. So a name
            // such as "logo.PNG", or one without a listed extension, gets
            // "application/octet-stream".
            switch (System.IO.Path.GetExtension(strName))
            {
                case ".ico":
                    mediaType = "image/x-icon";
                    break;
                case ".jpg":
                case ".jpeg":
                    mediaType = "image/jpeg";
                    break;
                case ".gif":
                    mediaType = "image/gif";
                    break;
                case ".png":
                    mediaType = "image/png";
                    break;
                case ".bmp":
                    mediaType = "image/bmp";
                    break;
            }
            return mediaType;
        }
        private string GetIconKeyFromResourceName(string strName)
        {
            Logger.Trace("Plugin.GetIconKeyFromResourceName() - strName = {0}.",strName);
            // Replace removes every occurrence of the prefix, not only a leading one; Icons passes
            // only names that start with it.
            string strNoPrefix = strName.Replace(EmbeddedResourcesPrefix, "");
            Logger.Debug("Plugin.GetIconKeyFromResourceName() - strNoPrefix = {0}.", strNoPrefix);
            return strNoPrefix;
        }
        #endregion
    }
}
