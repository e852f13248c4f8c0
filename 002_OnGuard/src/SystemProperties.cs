/*
 * Exposes the plug-in's connection settings as typed properties whose getters and internal setters
 * forward to Settings.Settings.Current.Connection, so every SystemProperties instance reads and
 * writes the same settings object. A static list of ACMSPropertyDefinition objects is built
 * lazily, on the first read of PropertyDefinitions, by passing one lambda per property to
 * GetACPropertyDefinitions on a throwaway instance. The static accessors ending in Property look
 * up single entries in that list by Key, using nameof of the matching property. toDictionary
 * copies the current values into a static name-to-value dictionary that is reused and refilled on
 * each call.
 */
namespace OnGuard
{
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using Milestone.ACMServer.Plugins;
    using OnGuard.Settings;

    /// <summary>
    /// Instances hold no state of their own; the two static fields are shared by all instances and
    /// by the static accessors.
    /// </summary>
    public class SystemProperties
    {
        /// <summary>
        /// Null until PropertyDefinitions is first read, then never reset by this class; a property
        /// added later also needs a lambda in PropertyDefinitions to get a definition.
        /// </summary>
        private static List<ACMSPropertyDefinition> m_PropDefs;
        /// <summary>
        /// One dictionary shared by every toDictionary call on any instance; null until the first
        /// call.
        /// </summary>
        private static Dictionary<string, object> m_PropDict;

        /// <summary>
        /// An instance needs no setup because every value is read from Settings.Settings.Current,
        /// which lets PropertyDefinitions create a throwaway instance.
        /// </summary>
        public SystemProperties() {}

        #region properties
        /// <summary>
        /// Every getter here reads through to the current settings on each access, so a change made
        /// through a setter, or anywhere else in Settings.Settings.Current.Connection, is seen at
        /// once; setters are internal, so only code in this assembly can write.
        /// </summary>
        [ACRequiresRestart]
        [Description("Name of the computer hosting the Elrevex OnGuard SQL Server instance")]
        public string DbMachineName
        {
            get { return Settings.Settings.Current.Connection.DbMachineName; }
            internal set { Settings.Settings.Current.Connection.DbMachineName = value; }
        }

        [ACRequiresRestart]
        [Description("Name of the SQL Server instance hosting the Elrevex OnGuard Access Control database")]
        public string DbInstanceName
        {
            get { return Settings.Settings.Current.Connection.DbInstanceName; }
            internal set { Settings.Settings.Current.Connection.DbInstanceName = value; }
        }

        /// <summary>
        /// StringLength(115) declares a maximum of 115 characters with no minimum; the attribute
        /// only declares the limit, and the setter stores any string it is given.
        /// </summary>
        [ACRequiresRestart]
        [Description("Name of the Elrevex OnGuard Access Control database")]
        [StringLength(115)]
        public string DbName
        {
            get { return Settings.Settings.Current.Connection.DbName; }
            internal set { Settings.Settings.Current.Connection.DbName = value; }
        }

        /// <summary>
        /// Declares a length of 1 to 25, so DataAnnotations validation would reject an empty user
        /// name.
        /// </summary>
        [ACRequiresRestart]
        [Description("User name to login to the Elrevex OnGuard Access Control database")]
        [StringLength(25, MinimumLength = 1)]
        public string DbUserName
        {
            get { return Settings.Settings.Current.Connection.DbUserName; }
            internal set { Settings.Settings.Current.Connection.DbUserName = value; }
        }

        /// <summary>
        /// Declares a length of 1 to 40; the value is returned in plain form by the getter and by
        /// toDictionary.
        /// </summary>
        [ACRequiresRestart]
        [Description("Password to login to the Elrevex OnGuard Access Control database")]
        [StringLength(40, MinimumLength = 1)]
        public string DbPassword
        {
            get { return Settings.Settings.Current.Connection.DbPassword; }
            internal set { Settings.Settings.Current.Connection.DbPassword = value; }
        }

        /// <summary>
        /// Stored independently of DbUserName and DbPassword; those keep their values whichever way
        /// this flag is set.
        /// </summary>
        [ACRequiresRestart]
        [Description("Flag indicating if the Elrevex OnGuard Access Control database uses integrated security. If false, the database user name and password is required")]
        public bool DbUsesIntegratedSecurity
        {
            get { return Settings.Settings.Current.Connection.DbUsesIntegratedSecurity; }
            internal set { Settings.Settings.Current.Connection.DbUsesIntegratedSecurity = value; }
        }

        /// <summary>
        /// The uint properties rule out negative values, but zero can still be stored.
        /// </summary>
        [ACRequiresRestart]
        [Description("The number of events to process in a single batch.")]
        public uint EventProcessBatchSize
        {
            get { return Settings.Settings.Current.Connection.EventProcessBatchSize; }
            internal set { Settings.Settings.Current.Connection.EventProcessBatchSize = value; }
        }

        [ACRequiresRestart]
        [Description("The time to sleep between processing event batches (in milliseconds). Must be > zero.")]
        public uint EventProcessSleepInterval
        {
            get { return Settings.Settings.Current.Connection.EventProcessSleepInterval; }
            internal set { Settings.Settings.Current.Connection.EventProcessSleepInterval = value; }
        }

        [ACRequiresRestart]
        [Description("Name of the connection profile. This is typically the fully-qualified domain name of the ACM Server machine.")]
        public string ConnectionProfileName
        {
            get { return Settings.Settings.Current.Connection.ConnectionProfileName; }
            internal set { Settings.Settings.Current.Connection.ConnectionProfileName = value; }
        }

        /// <summary>
        /// Exposed as CardHolderProcessSleepInterval but backed by the settings member
        /// CredHolderProcessSleepInterval; the definition key and the toDictionary key both use the
        /// exposed name.
        /// </summary>
        [ACRequiresRestart]
        [Description("The time to sleep between refreshing card holders (in minutes). Must be > zero.")]
        public uint CardHolderProcessSleepInterval
        {
            get { return Settings.Settings.Current.Connection.CredHolderProcessSleepInterval; }
            internal set { Settings.Settings.Current.Connection.CredHolderProcessSleepInterval = value; }
        }

        [ACRequiresRestart]
        [Description("Flag controlling whether event/state propagation is done (e.g. if true, and a panel goes offline, offline events and state changes are also fired for the panel's child hardware).")]
        public bool DoEventPropagation
        {
            get { return Settings.Settings.Current.Connection.DoEventPropagation; }
            internal set { Settings.Settings.Current.Connection.DoEventPropagation = value; }
        }

        [ACRequiresRestart]
        [Description("The time to sleep between freshing reader information (in minutes).  Must be > zero.")]
        public uint ReaderPollingInterval
        {
            get { return Settings.Settings.Current.Connection.ReaderPollingInterval; }
            internal set { Settings.Settings.Current.Connection.ReaderPollingInterval = value; }
        }

        [ACRequiresRestart]
        [Description("The time to wait before updating a device's live properties (e.g. reader mode, device hardware status) (in seconds). Must be >= zero.")]
        public uint LivePropertyUpdateInterval
        {
            get { return Settings.Settings.Current.Connection.LivePropertyUpdateInterval; }
            internal set { Settings.Settings.Current.Connection.LivePropertyUpdateInterval = value; }
        }

        [ACRequiresRestart]
        [Description("Flag indicating if state-related events are created. Events received from OnGuard are always processed regardless of this setting.")]
        public bool DoProcessStateChanges
        {
            get { return Settings.Settings.Current.Connection.DoProcessStateChanges; }
            internal set { Settings.Settings.Current.Connection.DoProcessStateChanges = value; }
        }

        [ACRequiresRestart]
        [Description("Flag indicating if device commands will be accessible (e.g. in Smart Client maps).")]
        public bool DisableCommands
        {
            get { return Settings.Settings.Current.Connection.DisableCommands; }
            internal set { Settings.Settings.Current.Connection.DisableCommands = value; }
        }

        [ACRequiresRestart]
        [Description("The time to wait before termniating an event-related database query (in seconds). Must be >= 30.")]
        public uint EventCommandTimeout
        {
            get { return Settings.Settings.Current.Connection.EventCommandTimeout; }
            internal set { Settings.Settings.Current.Connection.EventCommandTimeout = value; }
        }
        #endregion

        #region class properties
        /// <summary>
        /// Gets the List of PropertyDefinitions.
        /// </summary>
        /// <value>The property definitions.</value>
        public static List<ACMSPropertyDefinition> PropertyDefinitions
        {
            get
            {
                // The first reader builds the list; later reads skip this block and return the
                // cached list.
                if (m_PropDefs == null)
                {
                    // Each lambda names one property so its attributes and name can be read from
                    // the expression; getPropertyDefinition matches on Key against nameof strings,
                    // so an accessor finds its entry only if the generated Key equals the property
                    // name.
                    m_PropDefs = new SystemProperties().GetACPropertyDefinitions(
                             c => c.DbMachineName,
                             c => c.DbInstanceName,
                             c => c.DbName,
                             c => c.DbUserName,
                             c => c.DbPassword,
                             c => c.DbUsesIntegratedSecurity,
                             c => c.EventProcessBatchSize,
                             c => c.EventProcessSleepInterval,
                             c => c.ConnectionProfileName,
                             c => c.CardHolderProcessSleepInterval,
                             c => c.DoEventPropagation,
                             c => c.ReaderPollingInterval,
                             c => c.LivePropertyUpdateInterval,
                             c => c.DoProcessStateChanges,
                             c => c.DisableCommands,
                             c => c.EventCommandTimeout
                             );
                }

                // Returns the shared list itself rather than a copy, so a caller that changes it
                // changes what every accessor sees.
                return m_PropDefs;
            }
        }

        /// <summary>
        /// Example: reading DbNameProperty calls getPropertyDefinition("DbName"), which builds the
        /// list if needed and returns the entry whose Key is "DbName".
        /// </summary>
        public static ACMSPropertyDefinition DbMachineNameProperty { get { return getPropertyDefinition(nameof(DbMachineName)); } }
        public static ACMSPropertyDefinition DbInstanceNameProperty { get { return getPropertyDefinition(nameof(DbInstanceName)); } }
        public static ACMSPropertyDefinition DbNameProperty { get { return getPropertyDefinition(nameof(DbName)); } }
        public static ACMSPropertyDefinition DbUserNameProperty { get { return getPropertyDefinition(nameof(DbUserName)); } }
        public static ACMSPropertyDefinition DbPasswordProperty { get { return getPropertyDefinition(nameof(DbPassword)); } }
        public static ACMSPropertyDefinition DbUsesIntegratedSecurityProperty { get { return getPropertyDefinition(nameof(DbUsesIntegratedSecurity)); } }
        public static ACMSPropertyDefinition EventProcessBatchSizeProperty { get { return getPropertyDefinition(nameof(EventProcessBatchSize)); } }
        public static ACMSPropertyDefinition EventProcessSleepIntervalProperty { get { return getPropertyDefinition(nameof(EventProcessSleepInterval)); } }
        public static ACMSPropertyDefinition ConnectionProfileNameProperty { get { return getPropertyDefinition(nameof(ConnectionProfileName)); } }
        public static ACMSPropertyDefinition CardHolderProcessSleepIntervalProperty { get { return getPropertyDefinition(nameof(CardHolderProcessSleepInterval)); } }
        public static ACMSPropertyDefinition DoEventPropagationProperty { get { return getPropertyDefinition(nameof(DoEventPropagation)); } }
        public static ACMSPropertyDefinition ReaderPollingIntervalProperty { get { return getPropertyDefinition(nameof(ReaderPollingInterval)); } }
        public static ACMSPropertyDefinition LivePropertyUpdateIntervalProperty { get { return getPropertyDefinition(nameof(LivePropertyUpdateInterval)); } }
        public static ACMSPropertyDefinition DoProcessStateChangesProperty { get { return getPropertyDefinition(nameof(DoProcessStateChanges)); } }
        public static ACMSPropertyDefinition DisableCommandsProperty { get { return getPropertyDefinition(nameof(DisableCommands)); } }
        public static ACMSPropertyDefinition EventCommandTimeoutProperty { get { return getPropertyDefinition(nameof(EventCommandTimeout)); } }

        /// <summary>
        /// Shared lookup behind all of the Property accessors above.
        /// </summary>
        private static ACMSPropertyDefinition getPropertyDefinition(string key)
        {
            // List.Find scans the list from the start on every call and returns the first match,
            // or the type's default value when no Key matches.
            return PropertyDefinitions.Find(d => d.Key == key);
        }
        #endregion // class properties

        #region instance methods
        /// <summary>
        /// Snapshots the current setting values into the shared dictionary, keyed by property name.
        /// </summary>
        public Dictionary<string, object> toDictionary()
        {
            // The dictionary is created once and reused afterwards.
            if (m_PropDict == null)
            {
                m_PropDict = new Dictionary<string, object>();

                // need to do manual mapping as dictionary uses strings as keys, and does not enforce property names,
                // which is done throughout this plug-in to access plug-in properties
            }
            else
            {
                // Clearing is needed because Dictionary.Add throws on a key that already exists;
                // clearing instead of replacing also means a dictionary returned earlier now holds
                // only the values added by this call.
                m_PropDict.Clear();
            }

            // Keys are literal strings equal to the property names; bool and uint values are boxed
            // into object, so a caller must cast back, e.g. (uint)dict["EventCommandTimeout"].
            m_PropDict.Add("DbMachineName", DbMachineName);
            m_PropDict.Add("DbInstanceName", DbInstanceName);
            m_PropDict.Add("DbName", DbName);
            m_PropDict.Add("DbUserName", DbUserName);
            m_PropDict.Add("DbPassword", DbPassword);
            m_PropDict.Add("DbUsesIntegratedSecurity", DbUsesIntegratedSecurity);
            m_PropDict.Add("EventProcessBatchSize", EventProcessBatchSize);
            m_PropDict.Add("EventProcessSleepInterval", EventProcessSleepInterval);
            m_PropDict.Add("ConnectionProfileName", ConnectionProfileName);
            m_PropDict.Add("CardHolderProcessSleepInterval", CardHolderProcessSleepInterval);
            m_PropDict.Add("DoEventPropagation", DoEventPropagation);
            m_PropDict.Add("ReaderPollingInterval", ReaderPollingInterval);
            m_PropDict.Add("LivePropertyUpdateInterval", LivePropertyUpdateInterval);
            m_PropDict.Add("DoProcessStateChanges", DoProcessStateChanges);
            m_PropDict.Add("DisableCommands", DisableCommands);
            m_PropDict.Add("EventCommandTimeout", EventCommandTimeout);

            // The returned dictionary is the shared static one, so a later toDictionary call on
            // any instance rewrites its contents.
            return m_PropDict;
        }
        #endregion // instance methods
    }
}
