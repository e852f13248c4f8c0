/*
 * Defines two key classes that compare and hash by value, one on a type/subtype pair and one on a
 * panel id/serial number pair, plus extension methods that turn WMI events into one-line text.
 * hwEventToString reads the Time and Description properties of a ManagementObject. argsToString
 * asks an EventHandler whether the event is a hardware event, pulls its attributes through
 * getEventArgAttributes, and formats either a hardware description or a database-change
 * description. Both use propertiesToStr to render the property list. Failures are logged, and the
 * methods return null or an empty string instead of throwing.
 */
using AutoMapper;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System;
using System.Management;
using System.Runtime.CompilerServices;

namespace elrevex.onguard.eventing
{
    /// <summary>
    /// Equality and hashing depend only on Type and SubType, so two separate instances with the
    /// same pair find the same dictionary entry. The properties are settable, so a key must not be
    /// changed while it sits in a hash-based collection, or its hash no longer matches its bucket.
    /// </summary>
    public class EventTypeMapKey
    {
        public EventTypeMapKey() { }

        public EventTypeMapKey(int type, int subType)
        {
            Type = type;
            SubType = subType;
        }

        public int Type { get; set; }

        public int SubType { get; set; }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            // The is test also rejects null, and it accepts derived types, which are then compared
            // on the same two fields.
            if (!(other is EventTypeMapKey))
            {
                return false;
            }

            // We know it is the right class type now.
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            EventTypeMapKey otherKey = (EventTypeMapKey)other;

            return
                this.Type == otherKey.Type &&
                this.SubType == otherKey.SubType;
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            int prime1 = 17;
            int prime2 = 29;

            // Allow overflow.
            unchecked
            {
                // The seed is 17 * 29 = 493, and int.GetHashCode returns the value itself. For
                // Type 1 and SubType 2, the steps give 493 * 29 + 1 = 14298, then 14298 * 29 + 2 =
                // 414644. With large inputs the products wrap instead of throwing, even under
                // checked builds.
                hashCode = prime1 * prime2;
                hashCode = (hashCode * prime2) + this.Type.GetHashCode();
                hashCode = (hashCode * prime2) + this.SubType.GetHashCode();
            }

            return hashCode;
        }
    }

    /// <summary>
    /// Uses the same equality and hashing pattern as EventTypeMapKey, applied to the panel id and
    /// serial number.
    /// </summary>
    public class PanelIdSerialNumMapKey
    {
        public PanelIdSerialNumMapKey() { }

        public PanelIdSerialNumMapKey(int panelId, int serialNum)
        {
            PanelId = panelId;
            SerialNum = serialNum;
        }

        public int PanelId { get; set; }

        public int SerialNum { get; set; }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (!(other is PanelIdSerialNumMapKey))
            {
                return false;
            }

            // We know it is the right class type now.
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            PanelIdSerialNumMapKey otherKey = (PanelIdSerialNumMapKey)other;

            return
                this.PanelId == otherKey.PanelId &&
                this.SerialNum == otherKey.SerialNum;
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            int prime1 = 17;
            int prime2 = 29;

            // Allow overflow.
            unchecked
            {
                hashCode = prime1 * prime2;
                hashCode = (hashCode * prime2) + this.PanelId.GetHashCode();
                hashCode = (hashCode * prime2) + this.SerialNum.GetHashCode();
            }

            return hashCode;
        } 
    }
    public static class EventExtensions
    {
        private static ILog Logger = LogManager.GetLogger(typeof(EventExtensions));

        private const string FMT_PROP_NAME_VALUE = "{0} = {1}";
        private const string FMT_HEADER = "{0}; {1}";
        private const string FMT_HEADER_2 = "{0}, {1}";
        /// <summary>
        /// The doubled braces produce literal braces, so the property list is shown as Properties =
        /// {...}.
        /// </summary>
        private const string FMT_PROP_STR = "{0}; {1}; Properties = {{{2}}}";
        private const string FMT_PROP_STR_2 = "{0}, {1}; Properties = {{{2}}}";

        /// <summary>
        /// Builds a string representation of an event from an object of type ManagementObject.
        /// </summary>
        /// <param name="hwEvent"></param>
        /// <returns></returns>
        public static string hwEventToString(this ManagementObject hwEvent)
        {
            // A null event returns null here, while argsToString returns an empty string for a bad
            // input.
            if (hwEvent == null)
            {
                Logger.Error("EventExtensions.hwEventToString() - Invalid args.");
                return null;
            }

            DateTime eventTime;
            // If Time is missing or cannot be parsed, DateTime.MinValue is used, so a string is
            // still produced.
            if (!WmiUtils.fromDateTimeStr((string)WmiUtils.getProperty(hwEvent, "Time"), out eventTime))
            {
                Logger.Error("EventExtensions.hwEventToString() - Failed to get event time from event.");
                eventTime = DateTime.MinValue;
            }

            var propStr = propertiesToStr(hwEvent.Properties);
            var descrStr = (string)WmiUtils.getProperty(hwEvent, "Description");

            // FFFFFF drops trailing zero fractions, and zzz appends the UTC offset such as +02:00.
            // A missing Description falls back to the generic text.
            return string.Format(FMT_PROP_STR_2, descrStr != null ? descrStr : "Hardware event", eventTime.ToString("yyyyMMddHHmmss.FFFFFFzzz"), propStr);
        }

        /// <summary>
        /// Produces comma-separated Name = Value pairs. For props A=1 and B=null, the result is "A
        /// = 1, B = null". Null entries are skipped. An empty collection returns null, which
        /// string.Format renders as nothing, giving Properties = {}.
        /// </summary>
        public static string propertiesToStr(PropertyDataCollection props)
        {
            string str = null;
            string propStr = null;

            foreach (PropertyData propData in props)
            {
                if (propData == null)
                {
                    continue;
                }

                propStr = string.Format(FMT_PROP_NAME_VALUE, propData.Name, propData.Value != null ? propData.Value.ToString() : "null");
                if (str == null)
                {
                    str = propStr;
                }
                else
                {
                    str = str + ", " + propStr;
                }
            }

            return str;
        }
        /// <summary>
        /// Returns an empty string on every failure path, including exceptions, so callers can log
        /// the result directly.
        /// </summary>
        internal static string argsToString(this EventArrivedEventArgs eventArgs, EventHandler eventHandler)
        {
            if (eventHandler == null)
            {
                Logger.Error("EventExtensions.argsToString() - Null event handler.");
                return "";
            }

            if (eventArgs == null)
            {
                Logger.Error("EventExtensions.argsToString() - Null event args.");
                return "";
            }

            try
            {
                // This flag decides two things: whether getEventArgAttributes is told the event is
                // a database event, and which property set gets listed.
                bool isHardwareEvent = eventHandler.determineIfHardwareEvent(eventArgs);

                string eventClass = null;
                ManagementBaseObject targetInstance = null;
                ManagementBaseObject previousInstance = null;
                DateTime eventTime = DateTime.MinValue;

                // These initial values are overwritten by getEventArgAttributes.
                InstanceOperationEvent.TOperation operationType = InstanceOperationEvent.TOperation.Add;
                InstanceOperationEvent.TInstanceType instanceType = InstanceOperationEvent.TInstanceType.CardHolder;

                bool retVal = eventHandler.getEventArgAttributes("EventExtensions.argsToString",
                    !isHardwareEvent, eventArgs,
                    out eventClass, out targetInstance, out eventTime, out previousInstance, out operationType, out instanceType);

                if (!retVal)
                {
                    Logger.Error("EventExtensions.argsToString() - Failed to get event arg attributes.");
                    return "";
                }

                // A successful attribute read can still leave these null, and both are
                // dereferenced below.
                if (eventClass == null || targetInstance == null)
                {
                    Logger.Error("EventExtensions.argsToString() - Failed to get event class and/or target instance.");
                    return "";
                }

                // Use this to display the extra props on raw hw events.
                string propStr = propertiesToStr(isHardwareEvent ? eventArgs.NewEvent.Properties : targetInstance.Properties);

                string descrStr = null;
                if (isHardwareEvent)
                {
                    // Hardware Event; Use object description.
                    descrStr = (string)WmiUtils.getProperty(targetInstance, "Description");

                    return string.Format(FMT_PROP_STR, descrStr != null ? descrStr : "Hardware event", eventClass, propStr);
                }
                
                // Database Change Event; Use Operation Type and Instance Type.
                descrStr = eventHandler.getEventDescrFromOperationAndInstanceType(operationType, instanceType);
                // Database changes show the target instance's class path in the second slot, where
                // hardware events show eventClass.
                return string.Format(FMT_PROP_STR, descrStr, targetInstance.ClassPath.Path, propStr);
            }
            catch (Exception e)
            {
                // The catch covers failures from the handler calls and from property access, for
                // example a null property collection.
                Logger.Error(e, "EventExtensions.argsToString() - Unexpected exception.");
                return "";
            }
        }
    }
}
