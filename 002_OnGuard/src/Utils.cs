/*
 * Builds a ConnectionParameters from a list of ACM server key/value properties. It starts from a
 * fresh instance, so its defaults apply, then walks the list once and matches each key
 * case-insensitively against a fixed set of names. String values are copied as they are, flags go
 * through ToBool, and numbers go through strToUint32, which reports success in its return value. A
 * number that does not parse leaves the default in place. Keys that match no name are ignored.
 */
using Milestone.DotNet.Extensions;
using Milestone.DotNet.Logging;

namespace OnGuard
{
    internal sealed class Utils
   {
       private static ILog Logger = LogManager.GetLogger(typeof(Utils));

       /// <summary>
       /// With a private constructor and only static members, the class is never instantiated.
       /// </summary>
       private Utils()
       {
       }

       /// <summary>
       /// Parses a list of Milestone ACMSProperty objects to an instance of the ConnectionParameters class.
       /// </summary>
       /// <param name="properties">Collection of ACMSProperties objects</param>
       /// <returns>An instance of ConnectionParameters</returns>
       public static OnGuard.Settings.ConnectionParameters connParamsFromAcmsProps(System.Collections.Generic.IEnumerable<Milestone.ACMServer.Plugins.ACMSProperty> properties)
       {
        // A null list yields null rather than a default object, so callers must check the result.
        if (properties == null)
        {
            Logger.Error("Utils.connParamsFromAcmsProps() - Invalid args.");
            return null;
        }

        // Starting from a new instance means any property missing from the list keeps the value
        // SetDefaults gave it.
        OnGuard.Settings.ConnectionParameters connectParams = new OnGuard.Settings.ConnectionParameters();

        string key = null;
        // value is shared across iterations and is only copied into a property when strToUint32
        // returns true, so a stale number never leaks from an earlier key.
        uint value = 0;

        // Parse the properties.
        foreach (Milestone.ACMServer.Plugins.ACMSProperty acmsProperty in properties)
        {
            key = acmsProperty.Key;

            // Keys are compared with the invariant culture and ignoring case, so "dbmachinename"
            // matches too. When a key occurs twice, the later entry wins because each match simply
            // overwrites the property.
            if (string.Compare(key, "DbMachineName", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DbMachineName = acmsProperty.Value;
            }
            else if (string.Compare(key, "DbInstanceName", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DbInstanceName = acmsProperty.Value;
            }
            else if (string.Compare(key, "DbName", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DbName = acmsProperty.Value;
            }
            else if (string.Compare(key, "DbUserName", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DbUserName = acmsProperty.Value;
            }
            else if (string.Compare(key, "DbPassword", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DbPassword = acmsProperty.Value;
            }
            else if (string.Compare(key, "DbUsesIntegratedSecurity", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // Flags are not checked for success the way numbers are; whatever ToBool returns
                // for the string is stored.
                connectParams.DbUsesIntegratedSecurity = acmsProperty.Value.ToBool();
            }
            else if (string.Compare(key, "ConnectionProfileName", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.ConnectionProfileName = acmsProperty.Value;
            }
            else if (string.Compare(key, "EventProcessBatchSize", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // For example, "50" sets the batch size to 50, while "abc" or an empty string
                // fails the parse and leaves the default from SetDefaults.
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.EventProcessBatchSize = value;
                }
            }
            else if (string.Compare(key, "EventProcessSleepInterval", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.EventProcessSleepInterval = value;
                }
            }
            else if (string.Compare(key, "CardHolderProcessSleepInterval", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // The incoming key is spelled "CardHolderProcessSleepInterval" and is stored in
                // CredHolderProcessSleepInterval, so callers must use the key name, not the
                // property name.
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.CredHolderProcessSleepInterval = value;
                }
            }
            else if (string.Compare(key, "DoEventPropagation", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DoEventPropagation = acmsProperty.Value.ToBool();
            }
            else if (string.Compare(key, "ReaderPollingInterval", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.ReaderPollingInterval = value;
                }
            }
            else if (string.Compare(key, "LivePropertyUpdateInterval", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.LivePropertyUpdateInterval = value;
                }
            }
            else if (string.Compare(key, "DoProcessStateChanges", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DoProcessStateChanges = acmsProperty.Value.ToBool();
            }
            else if (string.Compare(key, "DisableCommands", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                connectParams.DisableCommands = acmsProperty.Value.ToBool();
            }
            else if (string.Compare(key, "EventCommandTimeout", System.StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                if (elrevex.onguard.Utils.strToUint32(acmsProperty.Value, out value))
                {
                    connectParams.EventCommandTimeout = value;
                }
            }
        }

        // The returned object has no PropertyChanged subscribers and is not tied to
        // Settings.Current.
        return connectParams;
    }
   }
}
