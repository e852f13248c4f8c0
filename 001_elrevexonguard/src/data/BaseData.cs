/*
 * Defines the data objects built from WMI instances (cardholders, badges, pictures, inputs and
 * outputs, and the combined credential holder), each derived from BaseDataObject. BaseDataObject
 * owns identity: setting InstanceId normalizes the raw WMI path and rejoins its parts with "|".
 * Normalizing splits off a host prefix, splits the parts, swaps each part's WMI namespace for one
 * of two constants and quotes numeric key values; the prefix is then put back and an MD5 hex
 * digest is stored as Id. Equality and hashing rest on InstanceId alone, ignoring case. Each
 * fromWmi* method sets InstanceId first and then maps properties from a ManagementObject.
 * BaseInputOutput also asks the DataConduit singleton for live hardware status, so
 * ElrevexOnGuardFactory.instance must already be a DataConduit when these types are first used.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace elrevex.onguard.data
{
    #region Base Classes and Interfaces

    /// <summary>
    /// Base of every data class here; it holds the normalized InstanceId and the Id digest derived
    /// from it, and defines equality on InstanceId.
    /// </summary>
    public class BaseDataObject
    {
        #region Constructors and Destructors

        public BaseDataObject()
        {

        }

        /// <summary>
        /// Copies identity by assigning src.InstanceId through the setter, so the id is normalized
        /// again and Id is recomputed rather than copied; a null source throws ArgumentException.
        /// </summary>
        public BaseDataObject(BaseDataObject src)
        {
            if (null == src)
            {
                Logger.Error("BaseDataObject.BaseDataObject() - Null source instance.");
                throw new ArgumentException("Null source instance");
            }

            InstanceId = src.InstanceId;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Uppercase 32-character hex MD5 digest of InstanceId; only the InstanceId setter assigns
        /// it, and the private setter rejects null or blank values.
        /// </summary>
        public string Id
        {
            get
            {
                return m_Id;
            }

            private set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentNullException("The id cannot be null or blank.");
                }

                m_Id = value;
            }
        }

        public string InstanceId
        {
            get
            {
                return m_InstanceId;
            }

            // Rejects blank input, then rebuilds the id step by step; each assignment also
            // recomputes Id, so the two never go out of step.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentNullException("The instance id cannot be null or blank.");
                }

                // Strip the host prefix, if any, from the instance id.
                string hostPrefix = null;
                // hostPrefix stays null when the value starts with a backslash or contains none.
                string instanceId = stripPrefixOffId(value, out hostPrefix);

                // Parse the id.
                string[] instanceIds = parseId(instanceId);
                // Each split part is normalized on its own; blank parts skip normalization but are
                // still kept, so their position survives the join.
                List<string> newInstanceIds = new List<string>();
                foreach (string id in instanceIds)
                {
                    instanceId = id;
                    if (!string.IsNullOrWhiteSpace(instanceId))
                    {
                        instanceId = WmiUtils.stripNamespace(instanceId);
                        // Which namespace constant is prepended is fixed once per process by the
                        // static constructor.
                        if (m_IsUsingNewIds)
                        {
                            instanceId = Constants.WMI_NS_DATA_CONDUIT_MACHINE_NAME_2_0 + instanceId;
                        }
                        else
                        {
                            instanceId = Constants.WMI_NS_DATA_CONDUIT_MACHINE_NAME_1_0 + instanceId;
                        }

                        // Quotes bare numeric key values, e.g. Id=12 becomes Id="12"; an already
                        // quoted Id="12" doesn't match, because a digit must follow the '='
                        // directly.
                        instanceId = Regex.Replace(instanceId, "=([0-9]+)", "=\"$1\"");
                        Logger.Trace("BaseDataObject.InstanceId - Original instance id = \"{0}\" changed to \"{1}\".", id, instanceId);
                    }

                    // This adds the new instanceId OR the Base class already has an instanceId that
                    //   it got as instanceIds[0].
                    newInstanceIds.Add(instanceId);
                }

                // Concatenate all ids.
                if (newInstanceIds.Count > 1)
                {
                    // A single part is used as it is; several are rejoined with "|" by concatId,
                    // which drops leading blank parts and keeps later ones as empty segments.
                    instanceId = this.createConcatenatedId(newInstanceIds);
                }

                // Add back prefix to the concatenated id.
                if (null != hostPrefix)
                {
                    // The prefix is rejoined with "|", not with the backslash it was split at.
                    instanceId = hostPrefix + "|" + instanceId;
                }

                m_InstanceId = instanceId;

                // Generate a hash of the instance id.
                this.Id = hashInstanceId(m_InstanceId);
            }
        }

        /// <summary>
        /// This is overriden by derived classes if they need to periodically get live properties.
        /// </summary>
        public virtual bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
        {
            // Plain objects always report live properties as due; BaseInputOutput overrides this
            // with an elapsed-time check and Door asks its readers.
            return true;
        }

        // System.Object overrides

        public override bool Equals(object other)
        {
            // Equality uses InstanceId alone, compared ignoring case under the current culture;
            // every other field may differ.
            if (null == other)
            {
                return false;
            }

            if (!(other is BaseDataObject))
            {
                return false;
            }

            // other is typed object here, so this == is a reference comparison, not the overloaded
            // operator.
            if (this == other)
            {
                return true;
            }

            BaseDataObject otherBaseData = (BaseDataObject)other;
            return 0 == string.Compare(this.InstanceId, otherBaseData.InstanceId, true); // ignoreCase = true
        }

        public override int GetHashCode()
        {
            // Hashes InstanceId ignoring case in the same culture as Equals, so ids differing only
            // in case are equal and hash alike.
            return unchecked(17 * 29) + (null != InstanceId ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(InstanceId) : 0);
        }

        /// <summary>
        /// The casts to object keep the null checks from calling this operator again; null equals
        /// only null, otherwise Equals decides, and it returns false for a null rhs.
        /// </summary>
        public static bool operator ==(BaseDataObject lhs, BaseDataObject rhs)
        {
            if (null == (object)lhs)
            {
                if (null == (object)rhs)
                {
                    return true;
                }

                return false;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(BaseDataObject lhs, BaseDataObject rhs)
        {
            return !(lhs == rhs);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Joins the InstanceId of each instance with "|" through concatId, in argument order, with
        /// a null instance counting as a blank id. Returns null for a null or empty array, and a
        /// null or empty string when no part has an id.
        /// </summary>
        protected string createConcatenatedId(params BaseDataObject[] instances)
        {
            if (null == instances || instances.Length == 0)
            {
                return null;
            }

            string id = "";
            BaseDataObject instance = null;
            for (int i = 0; i < instances.Length; i++)
            {
                instance = instances[i];
                id = concatId(id, (null != instance ? instance.InstanceId : null));
            }

            return id;
        }

        /// <summary>
        /// Asks the DataConduit singleton for this object's live status; on failure it logs fnName
        /// and returns defaultValue. The cast throws InvalidCastException if the factory instance
        /// is not a DataConduit.
        /// </summary>
        protected T getHardwareStatusLive<T>(string fnName, T defaultValue)
        {
            T hwStatus = defaultValue;
            if (((DataConduit)ElrevexOnGuardFactory.instance).getHardwareStatus(this, defaultValue, out hwStatus))
            {
                return hwStatus;
            }

            Logger.Error("{0}() - Failed to get reader status. Will default to {1}.", fnName, defaultValue);
            return defaultValue;
        }

        #endregion // Protected methods

        #region Internal methods

        /// <summary>
        /// Trims the id, drops any host prefix and splits on CONCAT_ID_SEP_ARRAY, keeping empty
        /// entries; a blank id gives null.
        /// </summary>
        internal static string[] parseId(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                Logger.Error("BaseDataObject.parseId() - Invalid args.");
                return null;
            }

            instanceId = BaseDataObject.stripPrefixOffId(instanceId.Trim());

            return instanceId.Split(Constants.CONCAT_ID_SEP_ARRAY, StringSplitOptions.None);
        }

        /// <summary>
        /// Overload that discards the prefix.
        /// </summary>
        internal static string stripPrefixOffId(string instanceId)
        {
            string hostPrefix = null;
            return stripPrefixOffId(instanceId, out hostPrefix);
        }

        #endregion // Internal methods

        #region Private methods

        /// <summary>
        /// Blank input gives null; otherwise the UTF-8 bytes are hashed with MD5 and written as two
        /// uppercase hex digits per byte, so a result is always 32 characters.
        /// </summary>
        private string hashInstanceId(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return null;
            }

            byte[] instanceIdBytes = Encoding.UTF8.GetBytes(instanceId);
            if (null == instanceIdBytes)
            {
                // Should never happen.
                Logger.Error("BaseDataObject.hashInstanceId() - Failed to convert \"{0}\" to a byte array.", instanceId);
                return null;
            }

            // Take the MD5 hash of the instance id.
            using (MD5 md5 = MD5.Create())
            {
                byte[] instanceIdHashBytes = md5.ComputeHash(instanceIdBytes);

                StringBuilder s = new StringBuilder();
                for (int i = 0; i < instanceIdHashBytes.Length; i++)
                {
                    s.Append(instanceIdHashBytes[i].ToString("X2"));
                }

                // Return the hex string version of the hash.
                return s.ToString();
            }
        }

        /// <summary>
        /// An id that starts with a backslash has no prefix and comes back unchanged, as does an id
        /// with no backslash at all. Otherwise the returned id begins at the first backslash, and
        /// prefix is cut from the text ahead of it.
        /// </summary>
        private static string stripPrefixOffId(string instanceId, out string prefix)
        {
            // Strip the prefix, such as the host name, off a given instanceId.
            prefix = null;
            if (!instanceId.StartsWith("\\"))
            {
                // The instance id is prefixed with something such as the host name.
                // Strip the prefix off the instance id.
                int backSlashIdx = instanceId.IndexOf("\\");
                if (-1 == backSlashIdx)
                {
                    Logger.Debug("BaseDataObject.stripPrefixOffId() - No back slash in instance id = \"{0}\".", instanceId);
                    return instanceId;
                }

                // First part is the host name.
                prefix = instanceId.Substring(0, backSlashIdx - 1);
                // Strip off the host name.
                return instanceId.Substring(backSlashIdx, instanceId.Length - backSlashIdx);
            }

            // There's no prefix.
            return instanceId;
        }

        /// <summary>
        /// List overload used by the InstanceId setter; it follows the same joining rules as the
        /// array overload.
        /// </summary>
        private string createConcatenatedId(List<string> instanceIds)
        {
            if (null == instanceIds || instanceIds.Count == 0)
            {
                return null;
            }

            string id = "";
            string instanceId = null;
            for (int i = 0; i < instanceIds.Count; i++)
            {
                instanceId = instanceIds[i];
                id = concatId(id, instanceId);
            }

            return id;
        }

        /// <summary>
        /// A blank baseId returns id as it is, so leading blank ids vanish; after that each id
        /// appends "|" plus itself, or "|" alone when blank. Trace for "A", null, "B": "A", then
        /// "A|", then "A||B".
        /// </summary>
        private string concatId(string baseId, string id)
        {
            return string.IsNullOrWhiteSpace(baseId) ? id : string.Concat(baseId + "|", (string.IsNullOrWhiteSpace(id) ? "" : id));
        }

        #endregion // Private methods

        /// <summary>
        /// Runs before the first BaseDataObject-derived object is created and reads isUsingNewIds
        /// once, so the factory instance must already be a DataConduit, and later changes to that
        /// flag are not seen. Static field initializers run before this body, so the value read
        /// here replaces the false set below.
        /// </summary>
        static BaseDataObject()
        {
            Logger = Milestone.DotNet.Logging.LogManager.GetLogger(typeof(BaseDataObject));

            m_IsUsingNewIds = ((DataConduit)ElrevexOnGuardFactory.instance).isUsingNewIds;
        }

        protected static ILog Logger;
        private static bool m_IsUsingNewIds = false;

        private string m_Id;
        private string m_InstanceId;
    }

    /// <summary>
    /// Abstract base for groups; it adds a numeric GroupId and a Name to the inherited identity.
    /// </summary>
    public abstract class BaseGroup : BaseDataObject
    {
        protected BaseGroup()
            : base()
        {
        }

        public int GroupId { get; internal set; }

        public string Name { get; internal set; }
    } // BaseGroup

    /// <summary>
    /// Common base for inputs and outputs: identity and panel fields filled from WMI, plus a
    /// hardware status read live through the DataConduit and stamped with the time it was read.
    /// </summary>
    abstract public class BaseInputOutput : BaseDataObject
    {
        /// <summary>
        /// Status used whenever the live query fails.
        /// </summary>
        private const THardwareStatus DEFAULT_HW_STATUS = THardwareStatus.Offline;

        public BaseInputOutput()
            : base()
        {
        }

        /// <summary>
        /// Copies the WMI and panel fields but not HardwareStatus or its timestamp, so a copy
        /// starts at Secure (value 0) with DateTime.MinValue and shouldUpdateLiveProperties reports
        /// it due at once.
        /// </summary>
        public BaseInputOutput(BaseInputOutput src)
            : base(src)
        {
            if (null == src)
            {
                Logger.Error("BaseInputOutput.BaseInputOutput() - Null source instance.");
                throw new ArgumentException("Null source instance");
            }

            WmiId = src.WmiId;
            PanelId = src.PanelId;
            ParentId = src.ParentId;
            Name = src.Name;
            HostName = src.HostName;
        }

        /// <summary>
        /// Due once at least the given number of seconds has passed since the status was read: with
        /// an interval of 30, a read 45 s ago gives true and one 10 s ago gives false. An object
        /// never read has DateTime.MinValue and is always due.
        /// </summary>
        public override bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
        {
            TimeSpan span = DateTime.Now.Subtract(HardwareStatusLastModified);
            return span.TotalSeconds >= livePropertyUpdateIntervalInSec;
        }

        public int WmiId { get; internal set; }

        public int PanelId { get; internal set; }

        public int ParentId { get; internal set; }

        public string Name { get; internal set; }

        public string HostName { get; internal set; }

        public THardwareStatus HardwareStatus { get; private set; }

        public DateTime HardwareStatusLastModified { get; private set; }

        public enum THardwareStatus
        {
            Secure = 0x0000,
            Active = 0x0001,
            GroundFault = 0x0002,
            ShortFault = 0x0003,
            OpenFault = 0x0004,
            GeneralFault = 0x0005,
            Masked = 0x0100,
            Offline = 0x9999,
        }

        /// <summary>
        /// Requires a non-blank prefix, which is put before the WMI instance id before it goes
        /// through the InstanceId setter. Name and HostName become null when the WMI value is not a
        /// string; PanelId must be a boxed int or the cast throws, and it is left unchanged when
        /// absent. The status read and time stamp come last, and the method returns true even when
        /// that read falls back to Offline.
        /// </summary>
        internal bool fromWmiInstance(ManagementObject wmiInstance, string instanceIdPrefix)
        {
            if (null == wmiInstance || string.IsNullOrWhiteSpace(instanceIdPrefix))
            {
                Logger.Error("BaseInputOutput.fromWmiInstance() - Invalid args.");
                return false;
            }

            string instanceId = wmiInstance.getInstanceId();
            if (null == instanceId)
            {
                Logger.Error("BaseInputOutput.fromWmiInstance() - Null instance id.");
                return false;
            }

            this.InstanceId = instanceIdPrefix + instanceId;

            this.Name = wmiInstance.getProperty("Name") as string;
            this.HostName = wmiInstance.getProperty("HostName") as string;

            object val = wmiInstance.getProperty("PanelId");
            if (null != val)
            {
                this.PanelId = (int)val;
            }

            this.HardwareStatus = this.getHardwareStatusLive();
            this.HardwareStatusLastModified = DateTime.Now;
            return true;
        }

        private THardwareStatus getHardwareStatusLive()
        {
            return base.getHardwareStatusLive("BaseInputOutput.getHardwareStatusLive", DEFAULT_HW_STATUS);
        }
    } // BaseInputOutput

    #endregion // Base Classes and Interfaces

    #region Specific Data Classes

    /// <summary>
    /// Person record built from a WMI cardholder instance, with named fields plus every raw WMI
    /// property as text.
    /// </summary>
    public class CardHolder : BaseDataObject
    {
        public CardHolder()
            : base()
        {
        }

        public string FirstName { get; set; }

        public string LastName { get; internal set; }

        public string MiddleName { get; internal set; }

        public DateTime LastModified { get; internal set; }

        public string IdentificationNumber { get; internal set; }

        public bool AllowedVisitors { get; internal set; }

        [JsonIgnore]
        public string FullName
        {
            get
            {
                // First and last name joined by one space; a null part leaves an empty slot, so
                // only LastName "Doe" gives " Doe".
                return string.Format("{0} {1}", this.FirstName, this.LastName);
            }
        }

        /// <summary>
        /// Keys ignore case, so property names that differ only in case share one entry.
        /// </summary>
        public Dictionary<string, string> Properties { get; internal set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sets InstanceId first, then maps the known fields, with SSNO feeding
        /// IdentificationNumber and MidName feeding MiddleName. LastModified keeps its previous
        /// value when LastChanged is missing or fails to parse.
        /// </summary>
        internal bool fromWmiCardHolder(ManagementObject wmiCardHolder)
        {
            if (null == wmiCardHolder)
            {
                Logger.Error("CardHolder.fromWmiCardHolder() - Invalid args.");
                return false;
            }

            string instanceId = wmiCardHolder.getInstanceId();
            if (null == instanceId)
            {
                Logger.Error("CardHolder.fromWmiCardHolder() - Null instance id.");
                return false;
            }
            this.InstanceId = instanceId;

            this.FirstName = wmiCardHolder.getProperty("FirstName") as string;
            this.LastName = wmiCardHolder.getProperty("LastName") as string;
            this.MiddleName = wmiCardHolder.getProperty("MidName") as string;
            this.IdentificationNumber = wmiCardHolder.getProperty("SSNO") as string;

            DateTime lastModified;
            if (WmiUtils.fromDateTimeStr((string)wmiCardHolder.getProperty("LastChanged"), out lastModified))
            {
                this.LastModified = lastModified;
            }

            object val = wmiCardHolder.getProperty("AllowedVisitors");
            // Defaults to false when absent; a present value must be a boxed bool.
            this.AllowedVisitors = null != val ? (bool)val : false;

            if (null != wmiCardHolder.Properties)
            {
                // Copies every WMI property, including those mapped above, as ToString() text,
                // with null kept as null; a repeated name overwrites the earlier entry, and blank
                // names are skipped.
                foreach (PropertyData propData in wmiCardHolder.Properties)
                {
                    if (string.IsNullOrWhiteSpace(propData.Name))
                    {
                        Logger.Error("CardHolder.fromWmiCardHolder() - Null/blank property name. Will skip this property.");
                        continue;
                    }

                    Properties[propData.Name] = null != propData.Value ? propData.Value.ToString() : null;
                }
            }

            return true;
        }
    } // CardHolder

    /// <summary>
    /// Badge record built from a WMI badge instance; status, type and access flags are converted
    /// from their WMI forms.
    /// </summary>
    public class Badge : BaseDataObject
    {
        /// <summary>
        /// Only Active is named; any other WMI status value makes the badge inactive.
        /// </summary>
        public enum TStatus
        {
            Active = 1
        }

        public Badge()
            : base()
        {
        }

        public long BadgeNum { get; internal set; }

        /// <summary>
        /// Defaults to construction time and is replaced only when a WMI Activate value parses.
        /// </summary>
        public DateTime Activate { get; internal set; } = DateTime.Now;

        public DateTime Deactivate { get; internal set; }

        public bool DeadboltOverride { get; internal set; }

        public bool DestinationExempt { get; internal set; }

        public bool ExtendedStrikeHeldTimes { get; internal set; }

        public DateTime LastChanged { get; internal set; }

        public DateTime LastPrinted { get; internal set; }

        public bool IsPassageMode { get; internal set; }

        public int NumTimesPrinted { get; internal set; }

        public bool IsDisposable { get; private set; }

        public string BadgeTypeName { get; private set; }

        /// <summary>
        /// Setting it also sets BadgeTypeName to the same value, which is the only way
        /// BadgeTypeName changes.
        /// </summary>
        public string BadgeTypeClass {
            get
            {
                return m_BadgeTypeClass;
            }

            internal set
            {
                this.m_BadgeTypeClass = value;
                this.BadgeTypeName = this.m_BadgeTypeClass;
            }
        }

        public bool Active { get; internal set; }

        /// <summary>
        /// The casts need exact boxed types (Prints, Type and Status as int, Id as long), or they
        /// throw InvalidCastException; a missing value leaves its field unchanged. The badge type
        /// text comes from the factory's getBadgeType for the numeric Type.
        /// </summary>
        internal bool fromWmiBadge(ManagementObject wmiBadge)
        {
            if (null == wmiBadge)
            {
                Logger.Error("Badge.fromWmiBadge() - Invalid args.");
                return false;
            }

            string instanceId = wmiBadge.getInstanceId();
            if (null == instanceId)
            {
                Logger.Error("Badge.fromWmiBadge() - Null instance id.");
                return false;
            }
            this.InstanceId = instanceId;

            object val = wmiBadge.getProperty("Prints");
            if (null != val)
            {
                this.NumTimesPrinted = (int)val;
            }

            val = wmiBadge.getProperty("Id");
            if (null != val)
            {
                this.BadgeNum = (long)val;
            }

            val = wmiBadge.getProperty("Type");
            if (null != val)
            {
                this.BadgeTypeClass = ElrevexOnGuardFactory.instance.getBadgeType((int)val);
            }

            DateTime dt;
            if (WmiUtils.fromDateTimeStr((string)wmiBadge.getProperty("Activate"), out dt))
            {
                this.Activate = dt;
            }

            if (WmiUtils.fromDateTimeStr((string)wmiBadge.getProperty("Deactivate"), out dt))
            {
                this.Deactivate = dt;
            }

            if (WmiUtils.fromDateTimeStr((string)wmiBadge.getProperty("LastChanged"), out dt))
            {
                this.LastChanged = dt;
            }

            if (WmiUtils.fromDateTimeStr((string)wmiBadge.getProperty("LastPrint"), out dt))
            {
                this.LastPrinted = dt;
            }

            val = wmiBadge.getProperty("Status");
            if (null != val)
            {
                // True only when Status equals 1 (TStatus.Active); left unchanged when Status is
                // missing.
                this.Active = (int)TStatus.Active == (int)val;
            }

            val = wmiBadge.getProperty("Deadbolt_Override");
            this.DeadboltOverride = null != val ? (bool)val : false;

            val = wmiBadge.getProperty("Dest_Exempt");
            // Read as an int, with any non-zero value meaning true, unlike the bool flags around
            // it.
            this.DestinationExempt = null != val && 0 != (int)val;

            val = wmiBadge.getProperty("Extend_Strike_Held");
            this.ExtendedStrikeHeldTimes = null != val ? (bool)val : false;

            val = wmiBadge.getProperty("Passage_Mode");
            this.IsPassageMode = null != val ? (bool)val : false;
            return true;
        }

        private string m_BadgeTypeClass = null;
    } // Badge

    /// <summary>
    /// Holder photo data.
    /// </summary>
    public class Picture : BaseDataObject
    {
        public Picture()
            : base()
        {
        }

        public enum TPictureType
        {
            Normal = 0,
            ChromaKey = 0x0001,
        }

        public TPictureType Type { get; internal set; }

        public byte[] Bytes { get; internal set; }

        /// <summary>
        /// Bytes is null when the WMI Data property is absent; DataType is cast straight to
        /// TPictureType, so values other than 0 and 1 are kept without error.
        /// </summary>
        internal bool fromWmiPicture(ManagementObject wmiPicture)
        {
            if (null == wmiPicture)
            {
                Logger.Error("Picture.fromWmiPicture() - Invalid args.");
                return false;
            }

            string instanceId = wmiPicture.getInstanceId();
            if (null == instanceId)
            {
                Logger.Error("Picture.fromWmiPicture() - Null instance id.");
                return false;
            }
            this.InstanceId = instanceId;

            this.Bytes = (byte[])wmiPicture.getProperty("Data");

            object val = wmiPicture.getProperty("DataType");
            if (null != val)
            {
                this.Type = (TPictureType)((int)val);
            }

            return true;
        }
    }

    /// <summary>
    /// Combines one cardholder, its badges and its picture into a single object whose InstanceId is
    /// built from theirs.
    /// </summary>
    public class CredentialHolder : BaseDataObject
    {
        /// <summary>
        /// Shared placeholder returned by getCredHoldersUpdatingInstance, created on the first
        /// call.
        /// </summary>
        static private CredentialHolder m_CredHoldersUpdatingInstance = null;

        /// <summary>
        /// Ids are joined in the order cardholder, picture, badges. With cardholder id C and no
        /// picture, null badges add a null placeholder and give C|| before the setter runs, an
        /// empty badge list gives C|, and badges B1 and B2 give C||B1|B2. If no part has an id, the
        /// joined value is blank and the InstanceId setter throws.
        /// </summary>
        public CredentialHolder(CardHolder cardHolder, List<Badge> badges, Picture picture)
        {
            List<BaseDataObject> objs = new List<BaseDataObject>();
            objs.Add(cardHolder);
            objs.Add(picture);
            if (null != badges)
            {
                objs.AddRange(badges);
            }
            else
            {
                objs.Add(null); // add a dummy badge
            }

            this.InstanceId = this.createConcatenatedId(objs.ToArray());

            this.CardHolder = cardHolder;
            this.Badges = badges;
            this.Picture = picture;
        }

        public CardHolder CardHolder { get; internal set; }

        /// <summary>
        /// A cardholder can have one or more badges.
        /// </summary>
        public List<Badge> Badges { get; internal set; }

        public Picture Picture { get; internal set; }

        /// <summary>
        /// Computed on every read from the current badge list by Utils.containsActiveBadge; nothing
        /// is cached.
        /// </summary>
        public bool Active
        {
            get
            {
                return Utils.containsActiveBadge(this.Badges);
            }
        }

        /// <summary>
        /// Creates the placeholder on first call: a cardholder with a fixed instance id and a
        /// progress message as FirstName, with no badges or picture, so its id takes the null-badge
        /// form above. Later calls return the same object.
        /// </summary>
        public static CredentialHolder getCredHoldersUpdatingInstance()
        {
            if (null == CredentialHolder.m_CredHoldersUpdatingInstance)
            {
                CardHolder loadingCardHolder = new CardHolder()
                {
                    InstanceId = "StaticCredHolderLoadingInstanceId",
                    FirstName = "Cardholder updating in progress...",
                };
                CredentialHolder.m_CredHoldersUpdatingInstance = new CredentialHolder(loadingCardHolder, null, null);
            }

            return CredentialHolder.m_CredHoldersUpdatingInstance;
        }

        private CredentialHolder()
        {
        }
    } // CredentialHolder
    #endregion // Specific Data Classes
}
