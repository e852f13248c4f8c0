/*
 * Models one I/O control module read from a WMI instance, with deep-copied lists of its inputs and
 * outputs. fromWmiIoControlModule fills identity fields from WMI properties, fetches the live
 * hardware status through the base class helper and records when it did so. It then asks the
 * DataConduit from ElrevexOnGuardFactory.instance for the module's inputs and outputs.
 * shouldUpdateLiveProperties compares that recorded time against a caller's interval to decide
 * when the status is stale.
 */
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System;
using System.Collections.Generic;
using System.Management;

namespace elrevex.onguard.data
{
    public class IoControlModule : BaseDataObject
    {
        /// <summary>
        /// Values may combine, e.g. Online | CabinetTamper = 0x5; Offline has a high bit of its own
        /// rather than zero, so a value of 0 matches no named member.
        /// </summary>
        [Flags]
            public enum THardwareStatus
            {
                Online = 0x1,
                OptionsMismatch = 0x2,
                CabinetTamper = 0x4,
                PowerFailure = 0x8,
                Offline = 0x10000000
            }

        /// <summary>
        /// Handed to the base getHardwareStatusLive helper together with a context label.
        /// </summary>
        private const THardwareStatus DEFAULT_HW_STATUS = THardwareStatus.Offline;

        public IoControlModule()
            : base()
        {}

        /// <summary>
        /// Deep copy: scalar properties are assigned, and each Input and Output is cloned through
        /// its own copy constructor into new lists, so edits to the copy's elements don't reach
        /// src. A null list on src leaves the copy's list null.
        /// </summary>
        public IoControlModule(IoControlModule src)
            : base(src)
        {
            if (null == src) {
                Logger.Error("IoControlModule.IoControlModule() - Null source instance.");
                throw new System.ArgumentException("Null source instance");
            }

            WmiId = src.WmiId;
            PanelId = src.PanelId;
            Name = src.Name;
            ControlType = src.ControlType;
            HardwareStatus = src.HardwareStatus;
            HardwareStatusLastModified = src.HardwareStatusLastModified;
            if (null != src.Inputs) {
                Inputs = new List<Input>();
                foreach (Input input in src.Inputs) {
                    Inputs.Add(new Input(input));
                }
            }
            if (null != src.Outputs) {
                Outputs = new List<Output>();
                foreach (Output output in src.Outputs) {
                    Outputs.Add(new Output(output));
                }
            }
        }

        public int WmiId
        {
            get;
            internal set;
        }

        public int PanelId
        {
            get;
            internal set;
        }

        public string Name
        {
            get;
            internal set;
        }

        public int ControlType
        {
            get;
            internal set;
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

        /// <summary>
        /// Computed from ControlType on each read and left out of JSON; true only when ControlType
        /// equals 0x81.
        /// </summary>
        [JsonIgnore]
        public bool IsInputModule
        {
            get
            {
                return ControlType == 0x81;
            }
        }

        public List<Input> Inputs
        {
            get;
            set;
        }

        public List<Output> Outputs
        {
            get;
            set;
        }

        /// <summary>
        /// Measures the seconds since the last live status fetch, e.g. interval 30 with a fetch 45
        /// s ago gives 45 &gt;= 30, so true. A module that was never loaded still has
        /// DateTime.MinValue and returns true.
        /// </summary>
        public override bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
        {
            return DateTime.Now.Subtract(HardwareStatusLastModified).TotalSeconds >= livePropertyUpdateIntervalInSec;
        }

        /// <summary>
        /// Returns false on any missing required value, but properties assigned before that point
        /// keep their new values, so a false result can leave the object partly filled.
        /// </summary>
        internal bool fromWmiIoControlModule(ManagementObject wmiIoControlModule)
        {
            if (null == wmiIoControlModule) {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Invalid args.");
                return false;
            }

            string instanceId = WmiUtils.getInstanceId(wmiIoControlModule);
            if (null == instanceId) {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Null instance id.");
                return false;
            }

            InstanceId = "IoControlModule|" + instanceId;

            Name = (string)WmiUtils.getProperty(wmiIoControlModule, "Name");
            if (string.IsNullOrWhiteSpace(Name)) {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Null/blank module name.");
                return false;
            }

            object propVal = WmiUtils.getProperty(wmiIoControlModule, "Id");
            if (null == propVal) {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Null \"{0}\" key property value.", "Id");
                return false;
            }
            // The cast needs a boxed int; any other boxed type raises InvalidCastException.
            WmiId = (int)propVal;

            propVal = WmiUtils.getProperty(wmiIoControlModule, "PanelId");
            if (null == propVal) {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Null \"{0}\" key property value.", "PanelId");
                return false;
            }
            PanelId = (int)propVal;

            // Optional: when absent, ControlType keeps its prior value (0 on a new instance), so
            // IsInputModule stays false.
            propVal = WmiUtils.getProperty(wmiIoControlModule, "ControlType");
            if (null != propVal) {
                ControlType = (int)propVal;
            }

            // Status and timestamp are set together so shouldUpdateLiveProperties measures age
            // from this fetch.
            HardwareStatus = getHardwareStatusLive();
            HardwareStatusLastModified = DateTime.Now;

            List<Input> inputs;
            List<Output> outputs;
            // The conduit gets this module after Name, WmiId and PanelId are set. The returned
            // lists are copied into new List instances that share the same element objects.
            if (((DataConduit)ElrevexOnGuardFactory.instance).getInputsOutputsForIoControlModule("IoControlModule.fromWmiIoControlModule", this, out inputs, out outputs)) {
                Inputs = new List<Input>();
                Inputs.AddRange(inputs);
                Outputs = new List<Output>();
                Outputs.AddRange(outputs);
            }
            else {
                Logger.Error("IoControlModule.fromWmiIoControlModule() - Failed to get inputs/outputs.");
                return false;
            }

            return true;
        }

        private THardwareStatus getHardwareStatusLive()
        {
            return getHardwareStatusLive<THardwareStatus>("IoControlModule.getHardwareStatusLive", DEFAULT_HW_STATUS);
        }
    }
}
