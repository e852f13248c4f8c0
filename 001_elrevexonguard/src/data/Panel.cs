/*
 * Models one panel read from WMI: its identity, descriptive strings and two separate online
 * indications. fromWmiPanel requires only the instance id and Id. It fetches the live hardware
 * status through the base class helper and records the fetch time, which
 * shouldUpdateLiveProperties uses to judge staleness. IsOnline is derived from that live status,
 * while IsOnlineInSysAdminApp is the WMI IsOnline property as read at load time.
 */
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System;
using System.Management;

namespace elrevex.onguard.data
{
    public class Panel : BaseDataObject
    {
        /// <summary>
        /// Offline is 0 and Unknown is an alias of it, so any nonzero combination counts as online
        /// in IsOnline, e.g. CabinetTamper alone (0x4).
        /// </summary>
        [Flags]
            public enum THardwareStatus
            {
                Offline = 0,
                Online = 0x1,
                OptionsMismatch = 0x2,
                CabinetTamper = 0x4,
                PowerFailure = 0x8,
                DownloadFirmware = 0x10,
                Unknown = Offline
            }

        private const THardwareStatus DEFAULT_HW_STATUS = THardwareStatus.Offline;

        public Panel()
            : base()
        { }

        /// <summary>
        /// HardwareStatus and HardwareStatusLastModified are not copied. A copy therefore reads as
        /// Offline with DateTime.MinValue, and shouldUpdateLiveProperties returns true for it until
        /// a fetch sets them.
        /// </summary>
        public Panel(Panel src)
            : base(src)
        {
            if (null == src) {
                Logger.Error("Panel.Panel() - Null source instance.");
                throw new System.ArgumentException("Null source instance");
            }

            PanelId = src.PanelId;
            DisplayName = src.DisplayName;
            PanelType = src.PanelType;
            WorkStation = src.WorkStation;
            SegmentId = src.SegmentId;
            IsOnlineInSysAdminApp = src.IsOnlineInSysAdminApp;
        }

        public int PanelId
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string PanelType
        {
            get;
            private set;
        }

        public string WorkStation
        {
            get;
            private set;
        }

        public int SegmentId
        {
            get;
            private set;
        }

        public THardwareStatus HardwareStatus
        {
            get;
            private set;
        }

        public DateTime HardwareStatusLastModified
        {
            get;
            private set;
        }

        public bool IsOnlineInSysAdminApp
        {
            get;
            private set;
        }

        [JsonIgnore]
        public bool IsOnline
        {
            get
            {
                return THardwareStatus.Offline != HardwareStatus;
            }
        }

        /// <summary>
        /// True once the seconds since the last fetch reach the interval, e.g. interval 60 with a
        /// fetch 59 s ago gives false; an interval of 0 gives true unless the clock has moved back.
        /// </summary>
        public override bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
        {
            return DateTime.Now.Subtract(HardwareStatusLastModified).TotalSeconds >= livePropertyUpdateIntervalInSec;
        }

        internal bool fromWmiPanel(ManagementObject wmiPanel)
        {
            if (null == wmiPanel) {
                Logger.Error("Panel.fromWmiPanel() - Invalid args.");
                return false;
            }

            string instanceId = WmiUtils.getInstanceId(wmiPanel);
            if (null == instanceId) {
                Logger.Error("Panel.fromWmiPanel() - Null instance id.");
                return false;
            }

            InstanceId = "Panel|" + instanceId;

            object propVal = WmiUtils.getProperty(wmiPanel, "Id");
            if (null == propVal) {
                Logger.Error("Panel.fromWmiPanel() - Null \"{0}\" key property value.", "Id");
                return false;
            }
            PanelId = (int)propVal;

            // These three are optional: a null property value stores null, while a non-string
            // value raises InvalidCastException.
            DisplayName = (string)WmiUtils.getProperty(wmiPanel, "Name");
            PanelType = (string)WmiUtils.getProperty(wmiPanel, "PanelType");
            WorkStation = (string)WmiUtils.getProperty(wmiPanel, "WorkStation");

            HardwareStatus = getHardwareStatusLive();
            HardwareStatusLastModified = DateTime.Now;

            propVal = WmiUtils.getProperty(wmiPanel, "SegmentId");
            if (null != propVal) {
                SegmentId = (int)propVal;
            }

            propVal = WmiUtils.getProperty(wmiPanel, "IsOnline");
            // A missing value counts as false rather than failing the load.
            IsOnlineInSysAdminApp = (null != propVal) && (bool)propVal;

            return true;
        }

        private THardwareStatus getHardwareStatusLive()
        {
            return getHardwareStatusLive<THardwareStatus>("Panel.getHardwareStatusLive", DEFAULT_HW_STATUS);
        }
    }
}
