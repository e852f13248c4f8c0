/*
 * Keeps one process-wide Settings instance, reached through Current, that wraps a
 * ConnectionParameters object and stores it as an indented JSON file in the service's plugin
 * folder. The static constructor creates that instance and reads the file on first use of the
 * type. Reading stops with no change when the file is missing, after writing the current defaults
 * so the file exists. Otherwise it checks the file's "Version" entry against SettingsVersion and
 * replaces Connection with the deserialized copy. Load and Save re-read and rewrite the file on
 * demand. Every read or write error is logged and swallowed, never thrown to the caller.
 */
using System;
using System.ComponentModel;
using System.IO;
using Milestone.DotNet.Json;
using Milestone.DotNet.Json.Linq;
using Milestone.DotNet.Logging;

namespace OnGuard.Settings
{
    public class Settings : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Replaced wholesale by ReadJsonConfig whenever the file holds a Connection entry, so
        /// callers should read Current.Connection again rather than keep an old reference.
        /// </summary>
        ConnectionParameters m_connectionParams = new ConnectionParameters();

        public ConnectionParameters Connection
        {
            get
            {
                return m_connectionParams;
            }

            // Assigning here raises no PropertyChanged on Settings and attaches no change
            // forwarding to the new object.
            set
            {
                m_connectionParams = value;
            }
        }

        /// <summary>
        /// This initializer runs before the static constructor body, which matters because that
        /// body builds a Settings, and that in turn builds a ConnectionParameters whose constructor
        /// logs through this logger.
        /// </summary>
        static ILog s_oLogger = LogManager.GetLogger(typeof(Settings));
        internal static ILog Logger
        {
            get
            {
                return s_oLogger;
            }
        }
        private static Settings s_oCurrent = null;

        [JsonIgnore]
        public static Settings Current
        {
            get { return s_oCurrent; }
        }

        /// <summary>
        /// With one version defined, SettingsVersion parses "1.0" on each access, and only files
        /// recording exactly that version are accepted.
        /// </summary>
        private static readonly string s_strVersion_v1_0 = "1.0";
        private static readonly string s_strVersion_Latest = s_strVersion_v1_0;
        [JsonIgnore]
        public static System.Version SettingsVersion
        {
            get
            {
                return System.Version.Parse(s_strVersion_Latest);
            }

        }

        [JsonIgnore]
        public static string AppLocalPath
        {
            get
            {
                // Each access to AppLocalPath builds the path under the machine-wide application
                // data folder and creates the directory if it is missing, so ConfigFilePath is
                // always writable-to in terms of the folder existing.
                string strPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                string strPluginDir = System.IO.Path.Combine(strPath, "VideoOS", "ServiceHost", "Services", "VideoOSACMServerService", "Plugins", "OnGuardAcmServer");
                if (!System.IO.Directory.Exists(strPluginDir))
                {
                    System.IO.Directory.CreateDirectory(strPluginDir);
                }

                return strPluginDir;
            }
        }

        [JsonIgnore]
        public static string ConfigFileName
        {
            get { return "Settings.json"; }
        }

        [JsonIgnore]
        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(Settings.AppLocalPath, Settings.ConfigFileName);
            }
        }

        /// <summary>
        /// The runtime runs this once, on first use of Settings, so the first caller of Current
        /// gets settings that have already been read from disk, or freshly written defaults.
        /// </summary>
        static Settings()
        {
            Settings.Logger.Trace("Settings.Settings()");

            if (s_oCurrent == null)
                s_oCurrent = new Settings();

            ReadJsonConfig();
        }

        /// <summary>
        /// Only the in-memory values are reset; Save must be called to write them to the file.
        /// </summary>
        public static void SetDefaults()
        {
            Settings.Logger.Trace("Settings.SetDefaults()");
            
            Current.Connection.SetDefaults();
        }

        public static void Load()
        {
            Settings.Logger.Trace("Settings.Load()");

            ReadJsonConfig();
        }

        public static void Save()
        {
            Settings.Logger.Trace("Settings.Save()");

            WriteJsonConfig();
        }

        internal void FirePropertyChanged(string strPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
        }

        private static void ReadJsonConfig()
        {
            Settings.Logger.Trace("Settings.ReadJsonConfig()");

            try
            {
                FileInfo oConfig = new FileInfo(ConfigFilePath);
                // On first run there is no file, so the current in-memory values, which are the
                // defaults, are written out and nothing is read.
                if (!oConfig.Exists)
                {
                    WriteJsonConfig();
                    return;
                }

                string strJSON = File.ReadAllText(ConfigFilePath);
                JObject jObj = JObject.Parse(strJSON);

                JsonSerializerSettings oSettings = new JsonSerializerSettings();
                oSettings.UseEncryptionAttribute = true;
                JsonSerializer oSerializer = JsonSerializer.Create(oSettings);

                // A file without a "Version" entry leaves jVersion null and throws here, and a
                // value such as "1.1" fails the comparison below; both end in the catch block,
                // leaving Connection unchanged.
                JProperty jVersion = jObj.Property("Version");
                string strVersion = jVersion.ToObject(typeof(string)) as string;
                if (Settings.SettingsVersion != System.Version.Parse(strVersion))
                    throw new InvalidDataException("Invalid config file version");

                JProperty jConnect = jObj.Property("Connection");
                // If the file has no "Connection" entry, the current Connection object is kept as
                // is.
                if (jConnect != null)
                {
                    Current.Connection = jConnect.Value.ToObject(typeof(ConnectionParameters), oSerializer) as ConnectionParameters;
                    // Changes to any connection property are re-raised on Current as a single
                    // "Connection" change. This forwarding exists only on instances loaded here,
                    // not on the instance created by the field initializer.
                    Current.Connection.PropertyChanged += delegate (object o, PropertyChangedEventArgs e)
                    {
                        Current.FirePropertyChanged("Connection");
                    };
                }
            }
            catch (Exception exc)
            {
                // The exception is only logged; callers of Load and Save cannot tell that reading
                // or writing failed.
                Settings.Logger.Error("Settings.ReadJsonConfig() - {0}", exc.ToString());
            }
        }

        private static void WriteJsonConfig()
        {
            Settings.Logger.Trace("Settings.WriteJsonConfig()");

            try
            {
                // FileMode.Create truncates an existing file, and FileShare.Read lets other
                // readers open it while it is being written.
                using (FileStream oCfgFileStream = System.IO.File.Open(ConfigFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                {
                    using (StreamWriter sw = new StreamWriter(oCfgFileStream))
                    {
                        JsonSerializerSettings oSettings = new JsonSerializerSettings();
                        oSettings.SerializeComments = true;
                        oSettings.UseEncryptionAttribute = true;
                        // The file holds two top-level entries, "Version" and "Connection", which
                        // are the same names ReadJsonConfig looks up.
                        JObject jObj = JObject.FromObject(new { Version = Settings.SettingsVersion.ToString(), Connection = Current.Connection }, JsonSerializer.Create(oSettings));

                        sw.WriteLine(jObj.ToString(Formatting.Indented));
                        sw.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                Settings.Logger.Error("Settings.WriteJsonConfig() - {0}", exc.ToString());
            }
        }
    }
}
