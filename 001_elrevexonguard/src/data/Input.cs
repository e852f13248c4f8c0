/*
 * Input is a BaseInputOutput that can be masked or unmasked through the DataConduit singleton. It
 * is filled either from a reader's WMI instance through a shared Utils helper, or from a WMI alarm
 * input.
 */
using System;
using System.Management;
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;

namespace elrevex.onguard.data
{
    public class Input : BaseInputOutput
    {
        public Input()
            : base()
        {
        }

        public Input(Input src)
            : base(src)
        {
            if (null == src)
            {
                Logger.Error("Input.Input() - Null source instance.");
                throw new ArgumentException("Null source instance");
            }

            this.InputId = src.InputId;
        }

        public int InputId { get; internal set; }

        /// <summary>
        /// Asks the DataConduit to mask this input and only logs a failure; unmask below makes the
        /// same call with false.
        /// </summary>
        internal void mask()
        {
            if (!((DataConduit)ElrevexOnGuardFactory.instance).maskInput(this, true))
            {
                Logger.Error("Input.mask() - Failed to mask the input.");
            }
        }

        internal void unmask()
        {
            if (!((DataConduit)ElrevexOnGuardFactory.instance).maskInput(this, false))
            {
                Logger.Error("Input.unmask() - Failed to unmask the input.");
            }
        }

        internal bool fromWmiReaderInput(string readerName, ManagementObject wmiInstance)
        {
            return Utils.fromWmiReaderInputOutput((DataConduit)ElrevexOnGuardFactory.instance, readerName, this, wmiInstance);
        }

        /// <summary>
        /// Fills the shared fields using the prefix "Input|", then requires a non-blank Name and an
        /// Id property, which becomes WmiId; AlarmPanelId and InputId are optional. These checks
        /// run after InstanceId and the live status are already set, so a false result can leave
        /// the object partly filled.
        /// </summary>
        internal bool fromWmiAlarm(ManagementObject wmiAlarmInput)
        {
            if (null == wmiAlarmInput)
            {
                Logger.Error("Input.fromWmiAlarm() - Invalid args.");
                return false;
            }

            if (!this.fromWmiInstance(wmiAlarmInput, "Input|"))
            {
                Logger.Error("Input.fromWmiAlarm() - base.fromWmiInstance() failed.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(this.Name))
            {
                Logger.Error("Input.fromWmiAlarm() - Null/blank name.");
                return false;
            }

            object val = wmiAlarmInput.getProperty("Id");
            if (null == val)
            {
                Logger.Error("Input.fromWmiAlarm() - Null \"{0}\" key property value.", "Id");
                return false;
            }
            this.WmiId = (int)val;

            val = wmiAlarmInput.getProperty("AlarmPanelId");
            if (null != val)
            {
                this.ParentId = (int)val;
            }

            val = wmiAlarmInput.getProperty("InputId");
            if (null != val)
            {
                this.InputId = (int)val;
            }

            return true;
        }

        internal const string NAME_DEFAULT = "AuxInput";
    } // Input
}
