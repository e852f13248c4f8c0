/*
 * Holds the database connection and event-processing options for the OnGuard integration as one
 * observable object. Each public property writes its backing field and then raises PropertyChanged
 * with its own name through FirePropertyChanged, so a listener such as Settings can learn of any
 * edit. The constructor runs SetDefaults, so a new instance starts with the same values whether it
 * is built directly, by the JSON reader in Settings, or by the property parser in Utils. Callers
 * then overwrite individual properties. Nothing here persists the values; saving is left to
 * Settings.
 */
using System;
using System.ComponentModel;
using elrevex.onguard;
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;

namespace OnGuard.Settings
{
    public class ConnectionParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Subscribers get the property name as a string, which matches the C# property name in
        /// each setter, including ConnectionProfileName, whose backing field is named differently.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These initializers only hold until the constructor body runs, because SetDefaults
        /// assigns every one of these fields except m_DbInstanceName again through its setter.
        /// </summary>
        bool m_DbUsesIntegratedSecurity = false;
        string m_DbMachineName = string.Empty;
        /// <summary>
        /// SetDefaults does not assign DbInstanceName, so it stays empty on a new instance and
        /// keeps any earlier value when SetDefaults is called later.
        /// </summary>
        string m_DbInstanceName = string.Empty;
        string m_DbName = string.Empty;
        string m_DbUserName = string.Empty;
        string m_DbPassword = string.Empty;
        uint m_EventProcessBatchSize = Constants.EVENT_PROCESS_BATCH_SIZE_DEFAULT;
        uint m_EventProcessSleepInterval = Constants.EVENT_PROCESS_SLEEP_INTERVAL_DEFAULT;
        string m_ConnProfileName = string.Empty;
        uint m_CredHolderProcessSleepInterval = Constants.CRED_HOLDER_PROCESS_SLEEP_INTERVAL_DEFAULT;
        bool m_DoEventPropagation = true;
        uint m_ReaderPollingInterval = Constants.READER_POLLING_INTERVAL_DEFAULT;
        uint m_LivePropertyUpdateInterval = Constants.LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT;
        bool m_DoProcessStateChanges = true;
        bool m_DisableCommands = true;
        uint m_EventCommandTimeout = Constants.EVENT_CMD_TIMEOUT_DEFAULT;

        public ConnectionParameters()
        {
            // Logging goes through Settings.Logger, so building the first ConnectionParameters
            // triggers the static initialisation of Settings if it has not run yet.
            Settings.Logger.Trace("ConnectionParameters.ConnectionParameters()");

            // The events raised inside SetDefaults reach no one here, because nothing can
            // subscribe before the constructor returns.
            SetDefaults();
        }

        [Description("Name of the computer hosting the Elrevex OnGuard SQL Server instance")]
        public string DbMachineName
        {
            get
            { 
                return m_DbMachineName; 
            }
            set
            {
                // Each setter in this class stores the value unconditionally and raises
                // PropertyChanged even when the new value equals the old one.
                m_DbMachineName = value;
                FirePropertyChanged("DbMachineName");
            }
        }

        [Description("Name of the SQL Server instance hosting the Elrevex OnGuard Access Control database")]
        public string DbInstanceName
        {
            get
            {
                return m_DbInstanceName;
            }

            set
            {
                m_DbInstanceName = value;
                FirePropertyChanged("DbInstanceName");
            }
        }


        [Description("Name of the Elrevex OnGuard Access Control database")]
        public string DbName
        {
            get 
            { 
                return m_DbName; 
            }
            set
            {
                m_DbName = value;
                FirePropertyChanged("DbName");
            }
        }

        [Description("User name to login to the Elrevex OnGuard Access Control database")]
        public string DbUserName
        {
            get 
            { 
                return m_DbUserName; 
            }
            set
            {
                m_DbUserName = value;
                FirePropertyChanged("DbUserName");
            }
        }

        /// <summary>
        /// This marks the password for the serializer's encryption handling. Settings turns on
        /// UseEncryptionAttribute both when reading and when writing, so the two directions treat
        /// this property the same way.
        /// </summary>
        [JsonEncryptAttribute]
        [Description("Password to login to the Elrevex OnGuard Access Control database")]
        public string DbPassword
        {
            get 
            { 
                return m_DbPassword; 
            }
            set
            {
                m_DbPassword = value;
                FirePropertyChanged("DbPassword");
            }
        }

        /// <summary>
        /// When this is false, DbUserName and DbPassword are expected to carry the login; the
        /// property itself does not check them.
        /// </summary>
        [Description("Flag indicating if the Elrevex OnGuard Access Control database uses integrated security. If false, the database user name and password is required")]
        public bool DbUsesIntegratedSecurity
        {
            get 
            { 
                return m_DbUsesIntegratedSecurity; 
            }
            set
            {
                m_DbUsesIntegratedSecurity = value;
                FirePropertyChanged("DbUsesIntegratedSecurity");
            }
        }

        [Description("The number of events to process in a single batch.")]
        public uint EventProcessBatchSize
        {
            get
            {
                return m_EventProcessBatchSize;
            }
            set
            {
                // The setter accepts any uint, including zero; the limits stated in the
                // Description attributes of this class are not enforced by any setter.
                m_EventProcessBatchSize = value;
                FirePropertyChanged("EventProcessBatchSize");
            }
        }

        [Description("The time to sleep between processing event batches (in milliseconds). Must be > zero.")]
        public uint EventProcessSleepInterval
        {
            get
            {
                return m_EventProcessSleepInterval;
            }
            set
            {
                m_EventProcessSleepInterval = value;
                FirePropertyChanged("EventProcessSleepInterval");
            }
        }

        [Description("Name of the connection profile. This is typically the fully-qualified domain name of the ACM Server machine.")]
        public string ConnectionProfileName
        {
            get
            {
                return m_ConnProfileName;
            }
            set
            {
                m_ConnProfileName = value;
                FirePropertyChanged("ConnectionProfileName");
            }
        }

        [Description("The time to sleep between refreshing card holders (in minutes). Must be > zero.")]
        public uint CredHolderProcessSleepInterval
        {
            get
            {
                return m_CredHolderProcessSleepInterval;
            }
            set
            {
                m_CredHolderProcessSleepInterval = value;
                FirePropertyChanged("CredHolderProcessSleepInterval");
            }
        }

        [Description("Flag controlling whether event/state propagation is done (e.g. if true, and a panel goes offline, offline events and state changes are also fired for the panel's child hardware).")]
        public bool DoEventPropagation
        {
            get 
            {
                return m_DoEventPropagation; 
            }
            set
            {
                m_DoEventPropagation = value;
                FirePropertyChanged("DoEventPropagation");
            }
        }

        [Description("The time to sleep between freshing reader information (in minutes).  Must be > zero.")]
        public uint ReaderPollingInterval
        {
            get
            {
                return m_ReaderPollingInterval;
            }
            set
            {
                m_ReaderPollingInterval = value;
                FirePropertyChanged("ReaderPollingInterval");
            }
        }

        /// <summary>
        /// Unlike the other polling intervals, this one is in seconds and its description allows
        /// zero.
        /// </summary>
        [Description("The time to wait before updating a device's live properties (e.g. reader mode, device hardware status) (in seconds). Must be >= zero.")]
        public uint LivePropertyUpdateInterval
        {
            get
            {
                return m_LivePropertyUpdateInterval;
            }
            set
            {
                m_LivePropertyUpdateInterval = value;
                FirePropertyChanged("LivePropertyUpdateInterval");
            }
        }

        [Description("Flag indicating if state-related events are created. Events received from OnGuard are always processed regardless of this setting.")]
        public bool DoProcessStateChanges
        {
            get
            {
                return m_DoProcessStateChanges;
            }
            set
            {
                m_DoProcessStateChanges = value;
                FirePropertyChanged("DoProcessStateChanges");
            }
        }

        [Description("Flag indicating if device commands will be accessible (e.g. in Smart Client maps).")]
        public bool DisableCommands
        {
            get
            {
                return m_DisableCommands;
            }
            set
            {
                m_DisableCommands = value;
                FirePropertyChanged("DisableCommands");
            }
        }

        /// <summary>
        /// Its description calls for at least 30 seconds, while the setter, like the others, stores
        /// whatever it receives.
        /// </summary>
        [Description("The time to wait before termniating an event-related database query (in seconds). Must be >= 30.")]
        public uint EventCommandTimeout
        {
            get
            {
                return m_EventCommandTimeout;
            }
            set
            {
                m_EventCommandTimeout = value;
                FirePropertyChanged("EventCommandTimeout");
            }
        }

        /// <summary>
        /// Every assignment goes through the public setter, so on an instance that already has
        /// listeners each reset raises its own PropertyChanged event, one per property.
        /// </summary>
        internal void SetDefaults()
        {
            Settings.Logger.Trace("ConnectionParameters.SetDefaults()");

            // The default database host is the local computer's NetBIOS name, read at the moment
            // SetDefaults runs.
            DbMachineName = System.Environment.MachineName;
            DbName = "AccessControl";
            DbUserName = string.Empty;
            DbPassword = string.Empty;
            DbUsesIntegratedSecurity = false;
            // The numeric defaults come from the shared Constants class, so they stay the same as
            // the field initializers above.
            EventProcessBatchSize = Constants.EVENT_PROCESS_BATCH_SIZE_DEFAULT;
            EventProcessSleepInterval = Constants.EVENT_PROCESS_SLEEP_INTERVAL_DEFAULT;
            ConnectionProfileName = string.Empty;
            CredHolderProcessSleepInterval = Constants.CRED_HOLDER_PROCESS_SLEEP_INTERVAL_DEFAULT;
            DoEventPropagation = true;
            ReaderPollingInterval = Constants.READER_POLLING_INTERVAL_DEFAULT;
            LivePropertyUpdateInterval = Constants.LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT;
            DoProcessStateChanges = true;
            DisableCommands = true;
            EventCommandTimeout = Constants.EVENT_CMD_TIMEOUT_DEFAULT;
        }

        /// <summary>
        /// The event field is checked for null first, so raising a change with no subscribers is a
        /// no-op rather than a NullReferenceException.
        /// </summary>
        private void FirePropertyChanged(string strPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
        }
    }
}
