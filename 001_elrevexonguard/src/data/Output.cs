/*
 * Represents one output that can be switched on, off or pulsed, loaded from either a reader output
 * or an alarm output WMI instance. The switching methods and both loaders go through the
 * DataConduit from ElrevexOnGuardFactory.instance. The switching methods only log a failure and
 * return nothing, so callers can't tell whether the command took effect.
 */
using Milestone.DotNet.Logging;
using System;
using System.Management;

namespace elrevex.onguard.data
{
    public class Output : BaseInputOutput
    {
        internal const string NAME_DEFAULT = "AuxOutput";

        /// <summary>
        /// Duration starts at 5 and keeps that value unless a WMI load or a copy overwrites it.
        /// </summary>
        public Output()
            : base()
        {
            Duration = 5;
        }

        public Output(Output src)
            : base(src)
        {
            if (null == src) {
                Logger.Error("Output.Output() - Null source instance.");
                throw new System.ArgumentException("Null source instance");
            }

            OutputId = src.OutputId;
            Duration = src.Duration;
        }

        public int OutputId
        {
            get;
            internal set;
        }

        public int Duration
        {
            get;
            internal set;
        }

        /// <summary>
        /// Casting the factory instance to DataConduit throws InvalidCastException if the factory
        /// holds a different type; the same cast is used by deactivate, pulse and both loaders.
        /// </summary>
        public void activate()
        {
            if (!((DataConduit)ElrevexOnGuardFactory.instance).activateOutput(this, true)) {
                Logger.Error("Output.activate() - Failed to activate output.");
            }
        }

        public void deactivate()
        {
            if (!((DataConduit)ElrevexOnGuardFactory.instance).activateOutput(this, false)) {
                Logger.Error("Output.activate() - Failed to deactivate output.");
            }
        }

        public void pulse()
        {
            if (!((DataConduit)ElrevexOnGuardFactory.instance).pulseOutput(this)) {
                Logger.Error("Output.activate() - Failed to pulse output.");
            }
        }

        internal bool fromWmiReaderOutput(string readerName, ManagementObject wmiInstance)
        {
            return Utils.fromWmiReaderInputOutput((DataConduit)ElrevexOnGuardFactory.instance, readerName, this, wmiInstance);
        }

        /// <summary>
        /// fromWmiInstance runs first with the Output| prefix. Name must then be non-blank and Id
        /// present. AlarmPanelId, OutputId and Duration are optional and keep their prior values
        /// when absent, e.g. Duration stays 5 on a new object.
        /// </summary>
        internal bool fromWmiAlarm(ManagementObject wmiAlarmOutput)
        {
            if (null == wmiAlarmOutput) {
                Logger.Error("Output.fromWmiAlarm() - Invalid args.");
                return false;
            }

            if (!fromWmiInstance(wmiAlarmOutput, "Output|")) {
                Logger.Error("Output.fromWmiAlarm() - base.fromWmiInstance() failed.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(Name)) {
                Logger.Error("Output.fromWmiAlarm() - Null/blank name.");
                return false;
            }

            object propVal = Milestone.DotNet.Wmi.WmiUtils.getProperty(wmiAlarmOutput, "Id");
            if (null == propVal) {
                Logger.Error("Output.fromWmiAlarm() - Null \"{0}\" key property value.", "Id");
                return false;
            }
            WmiId = (int)propVal;

            // The alarm panel id is stored in the inherited ParentId property.
            propVal = Milestone.DotNet.Wmi.WmiUtils.getProperty(wmiAlarmOutput, "AlarmPanelId");
            if (null != propVal) {
                ParentId = (int)propVal;
            }

            propVal = Milestone.DotNet.Wmi.WmiUtils.getProperty(wmiAlarmOutput, "OutputId");
            if (null != propVal) {
                OutputId = (int)propVal;
            }
            propVal = Milestone.DotNet.Wmi.WmiUtils.getProperty(wmiAlarmOutput, "Duration");
            if (null != propVal) {
                Duration = (int)propVal;
            }

            return true;
        }
    }
}
