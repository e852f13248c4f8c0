/*
 * Models access-control events and the catalogue of event types that describe them. A LoggedEvent
 * holds one event's ids, its type and subtype, and its linked device. Assigning its Device sets
 * DeviceType, and getDeviceState uses DeviceType to choose a per-device mapper that turns (Type,
 * SubType) into a State, either built locally or fetched live through the factory's DataConduit.
 * toEventId and parseEventId write and read a five-part pipe-delimited key.
 * PropagatedStatusChangeEvent and InstanceOperationEvent are plain carriers with ToString.
 * EventType holds one catalogue entry, round-trips it through a seven-field comma line, and keeps
 * a hardware bit mask that appliesTo tests against device kinds.
 */
using Milestone.DotNet.Logging;
using System;
using System.Text;

namespace elrevex.onguard.eventing
{
    using System.Threading;

    using elrevex.onguard.data;

    /// <summary>
    /// One event read from the panel stream. Every instance, however it is filled, draws a
    /// process-wide InternalId from a static counter shared by all LoggedEvent objects. The Device
    /// setter keeps DeviceType in step with the assigned object, and the state mappers below read
    /// Device, DeviceType, Type and SubType together, so set Type and SubType before calling
    /// getDeviceState.
    /// </summary>
    public class LoggedEvent : BaseEvent
    {

        /// <summary>
        /// The id comes from nextInternalId under a lock, so two events built on different threads
        /// do not get the same number. The property's zero initializer runs first and is then
        /// overwritten here.
        /// </summary>
        public LoggedEvent()
        {
            InternalId = nextInternalId();
        }
        #region "Public Properties"

        /// <summary>
        /// Unique id that is always assigned irrespective of logged event data.
        /// Use event id instead whenever possible as integer internal is id is assigned incrementally and randomly assigned to events processed. There is no guarantee that this id will be unique in its various usages (there's no guarantee that strings derived from it will be unique either).
        /// </summary>
        public int InternalId { get; private set; } = 0;

        /// <summary>
        /// Note public properties should be declared in the base class as virtual read-only, here we
        /// simply re-declare it as is, although other implementations can make it read-write, for example.
        /// </summary>
        public int Id { get; internal set; } = 0;

        /// <summary>
        /// The device instance id is the GUI of the object instance involved.
        /// This field has to be in the base class because the instance tree monitor logic depends,
        /// for example, in the device instance id being in the base class.
        /// </summary>
        public int DeviceId { get; internal set; }

        /// <summary>
        /// The id of the onguard panel (unique within onguard) where the event
        /// occurred. For example, retrieve Access Control > Terminals > Panel Configuration.
        /// </summary>
        public int PanelId { get; internal set; }

        /// <summary>
        /// Id of the input that caused this alarm event.
        /// </summary>
        public int InputDeviceId { get; internal set; }

        /// <summary>
        /// Type of event.
        /// </summary>
        public TEventType Type { get; internal set; } = 0;

        /// <summary>
        /// Sub-type of event.
        /// </summary>
        public int SubType { get; internal set; } = 0;

        /// <summary>
        /// Onguard type description (good only for display purposes).
        /// </summary>
        public string EventTypeDescription { get; internal set; }

        /// <summary>
        /// The badge id that was read, if applicable.
        /// </summary>
        public long BadgeId { get; internal set; } = 0;

        /// <summary>
        /// This is an internal OnGuard id that can be used in a web link or the CC tool to
        /// display an image associated with an alarm.
        /// </summary>
        public int AlarmId { get; internal set; }

        /// <summary>
        /// Non-Event field. Set via the Device property.
        /// Use the Info.DeviceId to get the device's instance id.
        /// </summary>
        public TDeviceType DeviceType { get; private set; } = TDeviceType.None;

        /// <summary>
        /// The principal associated with this event.
        /// </summary>
        public CredentialHolder CredHolder { get; internal set; } = null;

        /// <summary>
        /// The door associated with this event.
        /// </summary>
        public elrevex.onguard.data.Door Door { get; internal set; }

        /// <summary>
        /// Public getter. Protected setter. Derived classes should use the derived class' public 'Device' property.
        /// </summary>
        public BaseDataObject Device
        {
            // Returns the stored object as is; the concrete kind is reported separately through
            // DeviceType.
            get { return m_Device; }
            // The value is stored before it is classified, and DeviceType is set to the first kind
            // the object casts to. If an object matches none of the listed kinds, it stays in
            // m_Device but DeviceType keeps whatever it held before, and the setter then throws.
            internal set
            {
                m_Device = value;

                // Clearing the device also resets DeviceType to None, so getDeviceState will then
                // return null.
                if (null == m_Device)
                {
                    DeviceType = TDeviceType.None;
                    return;
                }

                // Set the device type and slide message accordingly.
                if (m_Device as Panel != null)
                {
                    DeviceType = TDeviceType.Panel;
                }
                else if (m_Device as Reader != null)
                {
                    DeviceType = TDeviceType.Reader;
                }
                else if (m_Device as Input != null)
                {
                    DeviceType = TDeviceType.Input;
                }
                else if (m_Device as Output != null)
                {
                    DeviceType = TDeviceType.Output;
                }
                else if (m_Device as IoControlModule != null)
                {
                    DeviceType = TDeviceType.IoControlModule;
                }
                else if (m_Device as MaskGroup != null)
                {
                    DeviceType = TDeviceType.MaskGroup;
                }
                else if (m_Device as elrevex.onguard.data.Door != null)
                {
                    DeviceType = TDeviceType.Door;
                }
                else
                {
                    // The message includes the runtime type name so the log shows which class
                    // reached this branch.
                    string msg = string.Format("Unexpected device type = {0}.", m_Device.GetType().ToString());

                    BaseEvent.Logger.Error("LoggedEvent.Device - {0}", msg);
                    throw new ArgumentException(msg);
                }
            }
        }

        /// <summary>
        /// Unique event indentifier.
        /// </summary>
        /// <returns>
        /// A string.
        /// </returns>
        public string toEventId()
        {
            // The event type is written as its integer value. For example, Id 12, PanelId 3, Type
            // AccessDenied and AlarmId 0 give "12|3|1|0|" followed by TimeOccurred in the default
            // DateTime text form.
            return string.Format("{0}|{1}|{2}|{3}|{4}", Id, PanelId, (int)Type, AlarmId, TimeOccurred);
        }

        /// <summary>
        /// Reverses toEventId and returns false at the first field that cannot be read, logging
        /// which field failed. Output values set before that point keep their parsed values, and
        /// later outputs keep the defaults set here.
        /// </summary>
        public static bool parseEventId(string eventId, out int id, out int panelId, out TEventType eventType, out int alarmId, out DateTime timeStamp)
        {
            // Defaults that every out parameter holds if parsing stops early. The event type
            // defaults to AccessGranted because it is the zero member.
            id = -1;
            panelId = -1;
            eventType = TEventType.AccessGranted;
            alarmId = -1;
            timeStamp = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(eventId))
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Null/empty event id.");
                return false;
            }

            // Exactly five parts are required, which is the count toEventId writes. Empty parts
            // are kept (StringSplitOptions.None), so "1||2|3|t" still has five parts but fails on
            // the blank panel id.
            string[] eventIdParts = eventId.Split(Constants.CONCAT_ID_SEP_ARRAY, StringSplitOptions.None);
            if (5 != eventIdParts.Length)
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Incorrect number of parts in event id = \"{0}\".", eventId);
                return false;
            }

            if (!Utils.strToInt32(eventIdParts[0], out id))
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Failed to get id in event id = \"{0}\".", eventId);
                return false;
            }

            if (!Utils.strToInt32(eventIdParts[1], out panelId))
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Failed to get panel id from event id = \"{0}\".", eventId);
                return false;
            }

            int evTypeId = -1;
            // Any integer is accepted and cast without a range check. For example, "14" gives
            // (TEventType)14, a value with no named member.
            if (Utils.strToInt32(eventIdParts[2], out evTypeId))
            {
                eventType = (TEventType)evTypeId;
            }
            else
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Failed to get event type from event id = \"{0}\".", eventId);
                return false;
            }

            if (!Utils.strToInt32(eventIdParts[3], out alarmId))
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Failed to get alarm id from event id = \"{0}\".", eventId);
                return false;
            }

            if (!Utils.strToDateTime(eventIdParts[4], null, out timeStamp))
            {
                BaseEvent.Logger.Error("LoggedEvent.parseEventId() - Failed to get timestamp from event id = \"{0}\".", eventId);
                return false;
            }
            else
            {
                // The timestamp is normalised to UTC. A value whose Kind is Local or Unspecified
                // is shifted from local time, and one already marked Utc is left unchanged.
                timeStamp = timeStamp.ToUniversalTime();
            }

            return true;
        }

        /// <summary>
        /// Chooses the mapper for the kind recorded in DeviceType. Each mapper returns null when
        /// the event's type and subtype say nothing about that device's state. When
        /// getCurrentStateIfGood is true, "restored" or "back online" events fetch the device's
        /// live state instead of assuming a good value.
        /// </summary>
        public State getDeviceState(bool getCurrentStateIfGood = true)
        {
            State state = null;
            switch (DeviceType)
            {
                case TDeviceType.Panel:
                    state = internalGetPanelState(getCurrentStateIfGood);
                    break;

                case TDeviceType.Door:
                    state = internalGetDoorState(getCurrentStateIfGood);
                    break;

                case TDeviceType.Reader:
                    state = internalGetReaderState(getCurrentStateIfGood);
                    break;

                case TDeviceType.Input:
                    state = internalGetInputState(getCurrentStateIfGood);
                    break;

                case TDeviceType.Output:
                    state = internalGetOutputState(getCurrentStateIfGood);
                    break;

                case TDeviceType.IoControlModule:
                    state = internalGetIoControlModuleState(getCurrentStateIfGood);
                    break;

                // None, MaskGroup and any unnamed DeviceType value have no mapper and yield null.
                default:
                case TDeviceType.MaskGroup:
                    return null;
            }

            return state;
        }
        #endregion

        #region "Private attributes"
        /// <summary>
        /// A single static lock and counter shared by all instances, used only by nextInternalId.
        /// </summary>
        private static object m_InternalIdLock = new object();
        private static int m_InternalIdValue = 0;
        /// <summary>
        /// Backing field for Device. Write it only through the Device setter so that DeviceType
        /// stays consistent with it.
        /// </summary>
        private BaseDataObject m_Device = null;
        #endregion

        #region "Public Constants"

        /// <summary>
        /// The kind of object linked to an event. Apart from None, each member has a matching
        /// THardwareType bit that EventType.appliesTo maps it to.
        /// </summary>
        public enum TDeviceType
        {
            None = 0,
            Panel,
            Door,
            Reader,
            Input,
            Output,
            IoControlModule,
            MaskGroup
        }

        /// <summary>
        /// Event types.
        /// </summary>
        public enum TEventType
        {
            AccessGranted = 0,
            AccessDenied = 1,
            Duress = 2,
            AreaAPB = 3,
            System = 4,
            Asset = 5,
            HostMessages = 6,
            Fire = 7,
            Fire8 = 8,
            Fire9 = 9,
            Intercom = 10,
            Video = 11,
            Transmitter = 12,
            Biometric = 13,
            /// <summary>
            /// Values 14 to 18 have no member, so parseEventId or a cast can still produce them as
            /// unnamed values.
            /// </summary>
            Trouble = 19,
            Digitize = 20,
            Burglary = 21,
            Temperature = 22,
            Gas = 23,
            Relay_Sounder = 24,
            Medical = 25,
            Water = 26,
            C900 = 27,
            Open_Close = 28,
            Muster = 29,
            Generic = 30,
            PointOfSale = 31,
            PortableProgrammer = 32
        }

        #endregion

        #region "Public static methods"

        /// <summary>
        /// Display string for an event type.
        /// </summary>
        /// <param name="eventType"></param>
        /// <returns></returns>
        public static string eventTypeToStr(TEventType eventType)
        {
            // HostMessages, Fire8, Fire9 and Biometric have no case here, so they fall to the
            // default: an error is logged and "Generic" is returned.
            switch (eventType)
            {
                default:
                    Logger.Error($"LoggedEvent.eventTypeToStr() - Unexpected event type = {eventType}. Will use \"generic\".");
                    return "Generic";
                case TEventType.AccessGranted:
                    return "Access Granted";
                case TEventType.AccessDenied:
                    return "Access Denied";
                case TEventType.Duress:
                    return "Duress ";
                case TEventType.AreaAPB:
                    return "AreaAPB";
                case TEventType.System:
                    return "System";
                case TEventType.Asset:
                    return "Asset";
                case TEventType.Fire:
                    return "Fire";
                case TEventType.Intercom:
                    return "Intercom";
                case TEventType.Video:
                    return "Video";
                case TEventType.Transmitter:
                    return "Transmitter";
                case TEventType.Trouble:
                    return "Trouble";
                case TEventType.Digitize:
                    return "Digitize";
                case TEventType.Burglary:
                    return "Burglary";
                case TEventType.Temperature:
                    return "Temperature";
                case TEventType.Gas:
                    return "Gas";
                case TEventType.Relay_Sounder:
                    return "Relay/Sounder";
                case TEventType.Medical:
                    return "Medical";
                case TEventType.Water:
                    return "Water";
                case TEventType.C900:
                    return "C900";
                case TEventType.Open_Close:
                    return "Open/Close";
                case TEventType.Muster:
                    return "Muster";
                case TEventType.Generic:
                    return "Generic";
                case TEventType.PointOfSale:
                    return "Point of Sale";
                case TEventType.PortableProgrammer:
                    return "Portable Programmer";
            }
        }

        #endregion

        #region "Public overrides"

        /// <summary>
        /// Builds a one-line summary that starts with Id and Description. Any exception while
        /// formatting is logged, and an empty string is returned instead of being thrown.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder(Id.ToString());
                sb.Append("; " + Description);
                sb.Append("; Properties = {");
                sb.Append(string.Format("Internal id = {0}, ", InternalId));
                sb.Append(string.Format("TimeOccurred = {0}, ", TimeOccurred));
                sb.Append(string.Format("Description = {0}, ", Description));
                sb.Append(string.Format("EventTypeDescription = {0}, ", EventTypeDescription));
                sb.Append(string.Format("PanelId = {0}, ", PanelId.ToString()));
                sb.Append(string.Format("DeviceId = {0}, ", DeviceId.ToString()));
                sb.Append(string.Format("InputDeviceId = {0}, ", InputDeviceId.ToString()));
                sb.Append(string.Format("Type = {0}, ", (int)Type));
                sb.Append(string.Format("SubType = {0}, ", SubType));
                sb.Append(string.Format("DeviceType = {0}, ", DeviceType));
                // An empty string stands in for a missing device or card holder, so a partly
                // filled event still prints.
                sb.Append(string.Format("Device instance id = {0}, ", Device != null ? Device.InstanceId : ""));
                sb.Append(string.Format("CredHolder id = {0}", CredHolder != null ? CredHolder.InstanceId : ""));
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                BaseEvent.Logger.Error(ex, "LoggedEvent.ToString() - Unexpected exception.");
            }

            return "";
        }
        #endregion

        #region "Private methods"

        /// <summary>
        /// Pre-increment under the lock means the first event gets 1, then 2, and so on for the
        /// life of the process.
        /// </summary>
        private static int nextInternalId()
        {
            lock (m_InternalIdLock)
            {
                return ++m_InternalIdValue;
            }
        }

        /// <summary>
        /// Shared by the door and reader mappers. It returns false only for a blank instance id.
        /// Otherwise it returns true and gives the caller a fixed flag value, a live State, or
        /// neither. Unlisted subtypes and event types other than System and Trouble leave value at
        /// Unknown and state at null.
        /// </summary>
        private bool internalGetDoorReaderState(string instanceId, bool getCurrentStateIfGood, out State.TValue value, out State state)
        {
            value = State.TValue.Unknown;
            state = null;

            if (string.IsNullOrWhiteSpace(instanceId))
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetDoorReaderState() - Invalid args.");
                return false;
            }

            // Only System and Trouble events are mapped. Any other Type leaves both outputs at
            // their defaults.
            switch (Type)
            {
                case TEventType.System:
                    {
                        switch (SubType)
                        {
                            // Return Badge Forced Entry
                            case 8:
                                // State values are combined as flags, so one event can report both
                                // an open door and a forced entry.
                                value = State.TValue.Open | State.TValue.Forced;
                                break;

                            // Return Unlocked - Extended
                            case 10:
                                value = State.TValue.Open | State.TValue.Held;
                                break;

                            // Return Enter Passcode On Lock
                            case 473:
                                value = State.TValue.Unlocked;
                                break;

                            // Return Held open
                            case 554:
                                value = State.TValue.Open;
                                break;

                            // Return Tampered
                            case 14:
                            case 16:
                            case 18:
                            case 631:
                            case 719:
                                value = State.TValue.Tampered;
                                break;

                            // Return Main Power Failure.
                            case 20:
                                value = State.TValue.PowerFailure;
                                break;

                            // Return Panel Offine.
                            case 76:
                            case 556:
                            case 580:
                                value = State.TValue.Offline;
                                break;

                            // Return Alarm or Alarm Restored Events on Reader
                            case 9:
                            case 11:
                            case 15:
                            case 17:
                            case 19:
                            case 555:
                            case 632:
                            case 720:
                                {
                                    // For alarm and alarm-restored subtypes the event cannot say
                                    // on its own whether the condition is still active. With
                                    // getCurrentStateIfGood the live state is fetched; otherwise
                                    // Closed is assumed.
                                    if (getCurrentStateIfGood)
                                    {
                                        state = getCurrentState(instanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Closed;
                                    }
                                }
                                break;

                            // Return: Supervisory Restored, Panel Online, Secondary Power Okay, Main Power Restored
                            case 21:
                            case 77:
                            case 557:
                            case 581:
                                {
                                    if (getCurrentStateIfGood)
                                    {
                                        state = getCurrentState(instanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Online;
                                    }
                                }
                                break;

                            // Return Invalid Offline Access
                            case 201:
                                value = State.TValue.Unlocked;
                                break;

                            // Return Door Closed and Locked
                            case 202:
                                value = State.TValue.Closed | State.TValue.Locked;
                                break;

                            // Return: shunt masked or input offline or online.
                            case 198:
                            case 199:
                            case 214:
                            case 215:
                                {
                                    if (getCurrentStateIfGood)
                                    {
                                        state = getCurrentState(instanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Online;
                                    }
                                }
                                break;
                        }
                    }
                    break;

                case TEventType.Trouble:
                    {
                        // Trouble Reset/Automatically Locked (Reader and Door)
                        if (35 == SubType)
                        {
                            value = State.TValue.Closed | State.TValue.Locked;
                        }
                    }
                    break;
            }

            // Reaching this point counts as success even when nothing matched. The caller tells
            // "no information" apart by finding state null and value Unknown together.
            return true;
        }

        /// <summary>
        /// Checks that Device really is a door, then turns the shared mapper's outputs into a
        /// result: nothing known gives null, a flag value alone is wrapped in a new State, and a
        /// fetched State is returned unchanged.
        /// </summary>
        private State internalGetDoorState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.Door != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetDoorState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State state = null;
            State.TValue value = State.TValue.Unknown;

            if (internalGetDoorReaderState(Device.InstanceId, getCurrentStateIfGood, out value, out state))
            {
                // This also covers a live lookup that found nothing, because getCurrentState then
                // leaves state null while value is still Unknown.
                if (null == state && State.TValue.Unknown == value)
                {
                    return null;
                }
                else if (null == state)
                {
                    return new State(Device.InstanceId, Device as elrevex.onguard.data.Door, value);
                }
                else
                {
                    return state;
                }
            }
            else
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetDoorState() - Failed to get door state.");
                return null;
            }
        }

        /// <summary>
        /// Same resolution as the door mapper, using the same subtype table, but the new State is
        /// built with the device cast to Reader.
        /// </summary>
        private State internalGetReaderState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.Reader != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetReaderState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State state = null;
            State.TValue value = State.TValue.Unknown;

            if (internalGetDoorReaderState(Device.InstanceId, getCurrentStateIfGood, out value, out state))
            {
                if (null == state && State.TValue.Unknown == value)
                {
                    return null;
                }
                else if (null == state)
                {
                    return new State(Device.InstanceId, Device as elrevex.onguard.data.Reader, value);
                }
                else
                {
                    return state;
                }
            }
            else
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetReaderState() - Failed to get reader state.");
                return null;
            }
        }

        /// <summary>
        /// Panels use their own subtype table. For example, 656 means offline here but is not
        /// mapped for doors, while 580 is mapped for doors but not here. Subtype 45 (firmware
        /// download) and 216 (options mismatch) apply only to panels and I/O modules.
        /// </summary>
        private State internalGetPanelState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.Panel != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetPanelState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State state = null;
            State.TValue value = State.TValue.Unknown;

            switch (Type)
            {
                case TEventType.System:
                    {
                        switch (SubType)
                        {
                            // Panel Enclosure Tamper On
                            case 18:
                            case 631:
                            case 719:
                                value = State.TValue.Tampered;
                                break;

                            // Main Power Failure.
                            case 20:
                                value = State.TValue.PowerFailure;
                                break;

                            // "Download Firmware to Panel
                            case 45:
                                value = State.TValue.DownloadFirmware;
                                break;

                            // "Panel Firmware and Database Options Mismatch
                            case 216:
                                value = State.TValue.OptionsMismatch;
                                break;

                            // Panel Offine.
                            case 76:
                            case 556:
                            case 656:
                                value = State.TValue.Offline;
                                break;

                            // Panel Enclosure Tamper Off
                            case 19:
                            case 21:
                            case 48:
                            case 77:
                            case 557:
                            case 632:
                            case 720:
                                {
                                    if (getCurrentStateIfGood)
                                    {
                                        // The cast cannot fail, because the guard above already
                                        // checked that DeviceType is Panel, and the Device setter
                                        // only sets that value for a Panel object.
                                        state = getCurrentState(((Panel)Device).InstanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Online;
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }

            // The same three-way resolution as the door mapper: nothing known gives null, a fixed
            // value gives a new State, and a fetched state is returned as is.
            if (null == state && State.TValue.Unknown == value)
            {
                return null;
            }
            else if (null == state)
            {
                return new State(Device.InstanceId, Device as Panel, value);
            }
            else
            {
                return state;
            }
        }

        /// <summary>
        /// Maps input arm, disarm and mask events. Only "unmasked" (209) can trigger a live lookup;
        /// the other three listed subtypes give fixed values.
        /// </summary>
        private State internalGetInputState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.Input != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetInputState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State state = null;
            State.TValue value = State.TValue.Unknown;

            switch (Type)
            {
                case TEventType.System:
                    {
                        switch (SubType)
                        {
                            // Disarmed
                            case 1:
                                value = State.TValue.Cancelled;
                                break;

                            // Armed
                            case 2:
                                // An armed input is reported as Triggered and a disarmed one
                                // (subtype 1) as Cancelled, so these two flags carry the armed
                                // status for inputs.
                                value = State.TValue.Triggered;
                                break;

                            // Input Device Masked
                            case 208:
                                value = State.TValue.Masked;
                                break;

                            // Input Device Unmasked
                            case 209:
                                {
                                    if (getCurrentStateIfGood)
                                    {
                                        state = getCurrentState(((Input)Device).InstanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Cancelled;
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }

            if (null == state && State.TValue.Unknown == value)
            {
                return null;
            }
            else if (null == state)
            {
                return new State(Device.InstanceId, Device as Input, value);
            }
            else
            {
                return state;
            }
        }

        /// <summary>
        /// Only subtypes 53 and 54 are mapped, and always to a fixed value. No live lookup is made
        /// for outputs, so the result is either null or a newly built State.
        /// </summary>
        private State internalGetOutputState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.Output != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetOutputState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State.TValue value = State.TValue.Unknown;

            switch (Type)
            {
                case TEventType.System:
                    {
                        switch (SubType)
                        {
                            // Activated
                            case 53:
                                value = State.TValue.Triggered;
                                break;

                            // Deactivated
                            case 54:
                                value = State.TValue.Cancelled;
                                break;
                        }
                    }
                    break;
            }

            if (State.TValue.Unknown == value)
            {
                return null;
            }
            else
            {
                return new State(Device.InstanceId, Device as Output, value);
            }
        }

        /// <summary>
        /// Uses the panel's subtype table without the firmware-download (45) and restored-48
        /// entries. Its "restored" subtypes fetch the live state when getCurrentStateIfGood is
        /// true.
        /// </summary>
        private State internalGetIoControlModuleState(bool getCurrentStateIfGood = true)
        {
            if (null == Device || TDeviceType.IoControlModule != DeviceType)
            {
                BaseEvent.Logger.Error("LoggedEvent.internalGetIoControlModuleState() - Invalid event data: Device = \"{0}\", DeviceType = {1}.", Device, DeviceType);
                return null;
            }

            State state = null;
            State.TValue value = State.TValue.Unknown;

            switch (Type)
            {
                case TEventType.System:
                    {
                        switch (SubType)
                        {
                            // Header Tamper On
                            // Panel Enclosure Tamper On
                            // Expansion Board Tamper On
                            case 18:
                            case 631:
                            case 719:
                                value = State.TValue.Tampered;
                                break;

                            // Main Power Failure.
                            case 20:
                                value = State.TValue.PowerFailure;
                                break;

                            // "Panel Firmware and Database Options Mismatch
                            case 216:
                                value = State.TValue.OptionsMismatch;
                                break;

                            // Panel Offine.
                            case 76:
                            case 556:
                            case 656:
                                value = State.TValue.Offline;
                                break;

                            // Header Tamper Off
                            // Panel Enclosure Tamper Off
                            // Expansion Board Tamper Off
                            case 19:
                            case 21:
                            case 77:
                            case 557:
                            case 632:
                            case 720:
                                {
                                    if (getCurrentStateIfGood)
                                    {
                                        state = getCurrentState(((IoControlModule)Device).InstanceId);
                                    }
                                    else
                                    {
                                        value = State.TValue.Online;
                                    }
                                }
                                break;
                        }
                    }
                    break;
            }

            if (null == state && State.TValue.Unknown == value)
            {
                return null;
            }
            else if (null == state)
            {
                return new State(Device.InstanceId, Device as IoControlModule, value);
            }
            else
            {
                return state;
            }
        }

        /// <summary>
        /// Asks the data layer for the states of a one-item id list and picks out this id. A blank
        /// id or an id missing from the returned dictionary gives null, which the callers treat as
        /// "no information".
        /// </summary>
        private State getCurrentState(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return null;
            }

            System.Collections.Generic.List<string> instanceIds = new System.Collections.Generic.List<string>();
            instanceIds.Add(instanceId);
            // The factory instance is cast to DataConduit to reach getStates. This needs the
            // factory to have been set up before any live-state lookup.
            System.Collections.Generic.Dictionary<string, State> states = ((DataConduit)ElrevexOnGuardFactory.instance).getStates(instanceIds);

            State state = null;
            if (!states.TryGetValue(instanceId, out state))
            {
                return null;
            }

            return state;
        }
        #endregion
    }
    /// <summary>
    /// Carries a device and its State together with where the change happened. Unlike LoggedEvent,
    /// no type classification or id assignment is done; callers set each property directly.
    /// </summary>
    public class PropagatedStatusChangeEvent : BaseEvent
    {

        public PropagatedStatusChangeEvent()
        {
        }
        #region "Public properties"

        public BaseDataObject Device { get; internal set; } = null;

        /// <summary>
        /// The state of '<see cref="Device"/>.
        /// </summary>
        public elrevex.onguard.data.State DeviceState { get; internal set; } = null;

        /// <summary>
        /// The id of the onguard panel (unique within onguard) where the event
        /// occurred. For example, retrieve Access Control > Terminals > Panel Configuration.
        /// </summary>
        public int PanelId { get; internal set; }

        /// <summary>
        /// The instance id of the '<see cref="Device"/>
        /// </summary>
        public int DeviceId { get; internal set; }
        #endregion

        #region "Public overrides"

        /// <summary>
        /// The State is formatted through its own ToString. Any exception while formatting is
        /// logged and an empty string is returned.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Properties = {");
                sb.Append(string.Format("Description = {0}, ", Description));
                sb.Append(string.Format("TimeOccurred = {0}, ", TimeOccurred));
                sb.Append(string.Format("PanelId = {0}, ", PanelId.ToString()));
                sb.Append(string.Format("DeviceId = {0}, ", DeviceId.ToString()));
                sb.Append(string.Format("DeviceState = {0}, ", DeviceState));
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                BaseEvent.Logger.Error(ex, "PropagatedStatusChangeEvent.ToString() - Unexpected exception.");
            }

            return "";
        }

        #endregion
    }
    /// <summary>
    /// Reports that a card holder, badge or reader record was added, modified or deleted. The
    /// defaults (CardHolder, Add, no instance) apply until the creator sets the properties.
    /// </summary>
    public class InstanceOperationEvent : BaseEvent
    {
        #region "Public constants"
        public enum TInstanceType
        {
            CardHolder = 0,
            Badge,
            Reader
        }

        public enum TOperation
        {
            Add = 0,
            Modify,
            Delete
        }
        #endregion
        public InstanceOperationEvent()
        {
        }
        #region "Public properties"

        public TInstanceType InstanceType { get; internal set; } = TInstanceType.CardHolder;

        public TOperation Operation { get; internal set; } = TOperation.Add;

        public BaseDataObject Instance { get; internal set; } = null;
        #endregion

        #region "Public overrides"

        /// <summary>
        /// Builds a multi-line, tab-indented text block. Unlike the other ToString overrides here,
        /// it has no try/catch.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\nInstance operation event occurred:\n");
            sb.Append(string.Format("\tTime occurred = {0}\n", TimeOccurred));
            sb.Append(string.Format("\tDescription = {0}\n", Description));
            sb.Append(string.Format("\tInstanceType = {0}\n", InstanceType));
            sb.Append(string.Format("\tOperation = {0}\n", Operation));
            // An empty string is printed when there is no instance.
            sb.Append(string.Format("\tInstance = {0}\n", Instance != null ? Instance.InstanceId : ""));
            return sb.ToString();
        }

        #endregion
    }
    /// <summary>
    /// One catalogue entry: numeric id, type and subtype codes, display text, and a bit mask of the
    /// hardware kinds it applies to. Name and Description each also keep a derived string that is
    /// updated in their setters.
    /// </summary>
    public class EventType
    {
        #region "Public constants"

        /// <summary>
        /// Each member is a single bit, so a mask can name any mix of kinds. All is 0xFF (255), the
        /// value setHardwareType treats specially.
        /// </summary>
        [Flags]
        public enum THardwareType
        {
            Unknown = 0,
            Server = 1,
            Panel = 2,
            Reader = 4,
            Input = 8,
            Output = 16,
            IoControlModule = 32,
            Door = 64,
            MaskGroup = 128,

            All = Server | Panel | Reader | Input | Output | IoControlModule | Door | MaskGroup
        }
        #endregion

        #region "Private attributes"
        /// <summary>
        /// Static, so it is shared by every EventType, including the static fromSerializationStr.
        /// </summary>
        protected static ILog Logger = LogManager.GetLogger(typeof(EventType));

        private string m_Name;
        private string m_Description;
        /// <summary>
        /// Derived values kept in step by the Description and Name setters. Do not assign them
        /// elsewhere, or they will drift from their source.
        /// </summary>
        private string m_MipDescr;
        private string m_MipId;
        #endregion
        /// <summary>
        /// Rejects negative numbers and blank text; zero is allowed for id, type and subtype. Line
        /// breaks are stripped from the text, and the hardware mask starts at All.
        /// </summary>
        public EventType(int id, int type, int subtype, string descr, string name, bool allowDoorAnimation)
        {
            if (id < 0 || type < 0 || subtype < 0 || string.IsNullOrWhiteSpace(descr) || string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Invalid args.");
            }

            Id = id;
            Type = type;
            SubType = subtype;
            AllowDoorAnimation = allowDoorAnimation;
            // Every run of CR and LF characters is removed without leaving a space, so
            // "Door\r\nForced" becomes "DoorForced". This keeps one entry on one serialized line.
            Description = System.Text.RegularExpressions.Regex.Replace( descr , "[\\r\\n]+" , "" );
            Name = System.Text.RegularExpressions.Regex.Replace( name , "[\\r\\n]+" , "" );

            // A newly constructed entry applies to every hardware kind until HardwareType is
            // changed, as fromSerializationStr does right after construction.
            linkToHardware();
        }
        #region "Public properties"
        public int Id { get; internal set; } = -1;
        public int Type { get; internal set; } = -1;
        public int SubType { get; internal set; } = -1;
        public bool AllowDoorAnimation { get; internal set; } = false;
        public string Description
        {
            get { return m_Description; }
            // This public setter updates the display-prefixed MipDescription but, unlike the
            // constructor, does not strip line breaks.
            set
            {
                m_Description = value;
                m_MipDescr = "OnGuard " + m_Description;
            }
        }

        public string Name
        {
            get { return m_Name; }
            // Rebuilds MipId from a fixed prefix and the name, so any rename changes MipId as
            // well.
            internal set
            {
                m_Name = value;
                m_MipId = string.Format("OnGuard_{0}", m_Name);
            }
        }
        public string MipId { get { return m_MipId; } }
        public string MipDescription { get { return m_MipDescr; } }
        /// <summary>
        /// Publicly settable, so a caller can narrow the All mask that the constructor sets.
        /// </summary>
        public THardwareType HardwareType { get; set; } = THardwareType.Unknown;

        #endregion

        #region "Public methods"

        /// <summary>
        /// Not all attributes are serialized so deserialization in
        /// general does not provide a 100% copy of the object.
        /// </summary>
        /// <returns></returns>
        public string toSerializationStr()
        {
            // Commas in the text are turned into pipes so the line keeps seven fields. The enum
            // "X" format pads to the int's width: Panel|Door (66) is written as "0x00000042", and
            // the bool is written as True or False.
            return string.Format("{0},{1},{2},{3},{4},0x{5:X},{6}", Id, Type, SubType, Description.Replace(",", "|"), Name.Replace(",", "|"), HardwareType, AllowDoorAnimation);
        }

        /// <summary>
        /// Rebuilds an entry from a toSerializationStr line. A blank line, a wrong field count, a
        /// bad number or bool, or text that the constructor rejects all give null with a logged
        /// error, never an exception.
        /// </summary>
        public static EventType fromSerializationStr(string serializationStr)
        {
            if (string.IsNullOrWhiteSpace(serializationStr))
            {
                EventType.Logger.Error("EventType.fromSerializationStr() - Null or blank serialization string.");
                return null;
            }

            try
            {
                string[] vals = serializationStr.Split(Constants.COMMA_SEP_ARRAY, StringSplitOptions.None);

                // The count is stable only because serialization replaced commas in the text with
                // pipes.
                if (7 != vals.Length)
                {
                    EventType.Logger.Error("EventType.fromSerializationStr() - Incorrect number of parts in line \"{0}\".", serializationStr);
                    return null;
                }

                int id = Convert.ToInt32(vals[0]);
                int type = Convert.ToInt32(vals[1]);
                int subType = Convert.ToInt32(vals[2]);
                string descr = vals[3];
                string name = vals[4];
                // Convert.ToInt32 with base 16 accepts the leading "0x" that serialization writes,
                // so "0x00000042" reads back as 66.
                int hardwareType = Convert.ToInt32(vals[5], 16);
                bool allowDoorAnimation = Convert.ToBoolean(vals[6]);

                // Pipes are turned back into commas. A pipe that was in the original text also
                // comes back as a comma.
                descr = descr.Replace("|", ",");
                name = name.Replace("|", ",");

                EventType eventType = new EventType(id, type, subType, descr, name, allowDoorAnimation);
                // Replaces the All mask set by the constructor with the stored one.
                eventType.setHardwareType(hardwareType);
                return eventType;
            }
            catch (Exception ex)
            {
                EventType.Logger.Error(ex, "EventType.fromSerializationStr() - Failed to deserialize \"{0}\".", serializationStr);
                return null;
            }
        }

        /// <summary>
        /// Whether this alarm event applies to the given LDC hardware.
        /// </summary>
        /// <param name="hardwareType"></param>
        /// <returns></returns>
        public bool appliesTo(THardwareType hardwareType)
        {
            // True if the two masks share any bit. Unknown (0) never applies, and Panel|Door
            // applies to Door but not to Reader.
            return 0 != ( hardwareType & HardwareType );
        }

        /// <summary>
        /// Whether this alarm event applies to the given Milestone device.
        /// </summary>
        /// <param name="deviceType"></param>
        /// <returns></returns>
        public bool appliesTo(LoggedEvent.TDeviceType deviceType)
        {
            // Turns a device kind into its single hardware bit and then uses the mask test.
            EventType.THardwareType hardwareType = EventType.THardwareType.Unknown;

            switch (deviceType)
            {
                // None maps to Unknown, so the mask test below always returns false for it.
                case LoggedEvent.TDeviceType.None:
                    hardwareType = THardwareType.Unknown;
                    break;
                case LoggedEvent.TDeviceType.Panel:
                    hardwareType = THardwareType.Panel;
                    break;
                case LoggedEvent.TDeviceType.Door:
                    hardwareType = THardwareType.Door;
                    break;
                case LoggedEvent.TDeviceType.Reader:
                    hardwareType = THardwareType.Reader;
                    break;
                case LoggedEvent.TDeviceType.Input:
                    hardwareType = THardwareType.Input;
                    break;
                case LoggedEvent.TDeviceType.Output:
                    hardwareType = THardwareType.Output;
                    break;
                case LoggedEvent.TDeviceType.IoControlModule:
                    hardwareType = THardwareType.IoControlModule;
                    break;
                case LoggedEvent.TDeviceType.MaskGroup:
                    hardwareType = THardwareType.MaskGroup;
                    break;
                // Only unnamed TDeviceType values reach this branch. They are logged and treated
                // as not applying.
                default:
                    Logger.Error("EventType.appliesTo( TDeviceType ) - Unexpected device type = {0}.", deviceType);
                    return false;
            }

            return appliesTo(hardwareType);
        }
        #endregion

        #region "Private methods"

        /// <summary>
        /// Widens the mask to every kind. The constructor calls it, so new entries are unrestricted
        /// by default.
        /// </summary>
        void linkToHardware()
        {
            HardwareType = THardwareType.All;
        }

        /// <summary>
        /// Rebuilds HardwareType from the stored integer bit by bit. 0 gives Unknown and 0xFF gives
        /// All. Any other value sets only the bits 0x01 to 0x80, so 0x42 gives Panel|Door and
        /// higher bits are ignored.
        /// </summary>
        private void setHardwareType(int hardwareType)
        {
            HardwareType = THardwareType.Unknown;
            if (0 == hardwareType)
            {
                HardwareType = THardwareType.Unknown;
                return;
            }
            else if (0xFF == hardwareType)
            {
                HardwareType = THardwareType.All;
                return;
            }

            // Each check adds one kind onto the Unknown start value; the checks can run in any
            // order.
            if (0 != (hardwareType & 0x1))
            {
                HardwareType |= THardwareType.Server;
            }

            if (0 != (hardwareType & 0x2))
            {
                HardwareType |= THardwareType.Panel;
            }

            if (0 != (hardwareType & 0x4))
            {
                HardwareType |= THardwareType.Reader;
            }

            if (0 != (hardwareType & 0x8))
            {
                HardwareType |= THardwareType.Input;
            }

            if (0 != (hardwareType & 0x10))
            {
                HardwareType |= THardwareType.Output;
            }

            if (0 != (hardwareType & 0x20))
            {
                HardwareType |= THardwareType.IoControlModule;
            }

            if (0 != (hardwareType & 0x40))
            {
                HardwareType |= THardwareType.Door;
            }

            if (0 != (hardwareType & 0x80))
            {
                HardwareType |= THardwareType.MaskGroup;
            }
        }
        #endregion
    }

}
