/*
 * Base class for events built from WMI event objects. fromWmiEvent copies the event's description
 * and parsed time into properties that only this assembly can set, and ToString renders both for
 * logging.
 */
using System;
using System.Management;
using System.Text;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
namespace elrevex.onguard.eventing {
    public class BaseEvent {
        public BaseEvent(){}
        public DateTime TimeOccurred { get; internal set; }
        public string Description { get; internal set; }
        /// <summary>
        /// Any formatting exception is logged and turned into an empty string, so callers writing
        /// logs don't see it.
        /// </summary>
        public override string ToString() {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("Properties = {");
                sb.Append(string.Format("Description = {0}, ", Description));
                sb.Append(string.Format("TimeOccurred = {0}, ", TimeOccurred));
                sb.Append("}");
                return sb.ToString();
            }
            catch(Exception e) {
                Logger.Error(e, "BaseEvent.ToString() - Unexpected exception.");
                return "";
            }
        }

        /// <summary>
        /// Returns true whenever wmiEvent is non-null, even if the time can't be parsed. In that
        /// case TimeOccurred keeps its earlier value, which is default(DateTime) on a new event.
        /// </summary>
        internal bool fromWmiEvent(ManagementBaseObject wmiEvent) {
            if(wmiEvent == null) {
                Logger.Error("BaseEvent.fromWmiEvent() - Invalid args.");
                return false;
            }
            Description = (string)WmiUtils.getProperty(wmiEvent, "Description");
            DateTime dateTime;
            if(WmiUtils.fromDateTimeStr((string)WmiUtils.getProperty(wmiEvent, "Time"), out dateTime)) {
                TimeOccurred = dateTime;
            }
            return true;
        }

        protected static ILog Logger = LogManager.GetLogger(typeof(BaseEvent));

    } // class BaseEvent.
} // namespace elrevex.onguard.eventing.
