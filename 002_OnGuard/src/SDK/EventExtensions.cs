/*
 * Converts access-control data into ACMS types: device State objects become ACMSState records, and
 * batches of LoggedEvent or PropagatedStatusChangeEvent become ACMSEvent lists. A state goes
 * through internalToAcmsState, which resolves an instance id, gets flag-derived state type ids and
 * one icon key per device type from getStateTypeIdsAndIconKey, and appends a mode id for readers.
 * A logged event gets its EventType from a caller's delegate and goes to either an access builder
 * or a generic builder. A status change expands each set flag into an ACMSEventType looked up in a
 * map keyed by type and subtype. Bad items are logged and skipped rather than failing the batch,
 * except for a missing map key, which is rethrown. The only shared state is the logger and one
 * reused lookup key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using elrevex.onguard;
using elrevex.onguard.data;
using elrevex.onguard.eventing;
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using VideoOS.Platform.AccessControl;

namespace OnGuard.SDK
{
    /// <summary>
    /// Holds only static extension and helper methods. Callers use the internal ToAcms* members and
    /// everything else is private. The two static fields are set up once, when the class is first
    /// used, and are shared by every call from any caller.
    /// </summary>
    static class EventExtensions
    {
        #region Internal Class Methods

        /// <summary>
        /// Convert instance of <see cref="List{State}"/> to instance of <see cref="List{ACMSState}"/>.
        /// </summary>
        /// <param name="states">An instance of <see cref="List{State}"/> representing the states to convert.</param>
        /// <returns>An instance of <see cref="List{ACMSState}"/>.</returns>
        internal static List<ACMSState> ToAcmsStates(this List<State> states)
        {
            // The string argument is used only to name the caller in log messages, and false keeps
            // the real flag values. States that fail are dropped, so the result can be shorter
            // than the input. For example, three states where one has no resolvable instance give
            // a list of two.
            return internalToAcmsStates(states, "ToAcmsState( List )", false);
        }

        /// <summary>
        /// Convert instance of <see cref="State"/> to instance of <see cref="ACMSState"/>.
        /// </summary>
        /// <param name="state">An instance of <see cref="State"/> to convert.</param>
        /// <returns>An instance of <see cref="ACMSState"/>.</returns>
        internal static ACMSState ToAcmsState(this State state)
        {
            // Returns null when the state is null, when a server state has a blank InstanceId, or
            // when a non-server state's getInstance yields nothing. Callers must check for null
            // before using the result.
            return internalToAcmsState(state, "ToAcmsState", false);
        }

        /// <summary>
        /// Convert instance of <see cref="State"/> to unknown instance of <see cref="ACMSState"/>.
        /// </summary>
        /// <param name="state">An instance of <see cref="State"/> with which to establish the initial state.</param>
        /// <returns>An instance of <see cref="ACMSState"/> representing an unknown state.</returns>
        internal static ACMSState ToUnknownAcmsState(this State state)
        {
            // Passing true replaces the flag value with Unknown for every device type. The result
            // therefore carries only that type's Unknown state id and Unknown icon. The state's
            // InstanceId string is used directly even for non-server states, so no instance lookup
            // happens and no reader mode id is added.
            return internalToAcmsState(state, "ToUnknownAcmsState", true);
        }

        /// <summary>
        /// Convert instance of <see cref="List{LoggedEvent}"/> to instance of <see cref="List{ACMSEvent}"/>.
        /// </summary>
        /// <param name="events">An instance of <see cref="List{LoggedEvent}"/> to convert.</param>
        /// <param name="getEventTypeDel">A delegate (function) for getting an instance of <see cref="EventType"/> for a corresponding <see cref="LoggedEvent"/>.</param>
        /// <returns>An instance of <see cref="List{ACMSEvent}"/>.</returns>
        internal static List<ACMSEvent> ToAcmsEvents(this List<LoggedEvent> events, GetEventTypeDelegate getEventTypeDel)
        {
            // Null is returned only for missing arguments. An empty input list gives an empty
            // list, so callers can tell bad arguments apart from having nothing to convert.
            if(null == events
            || null == getEventTypeDel)
            {
                Logger.Error("EventExtensions.ToAcmsEvents( LoggedEvent ) - Invalid args.");
                return null;
            }

            // Output order follows input order. A skipped event leaves no placeholder, so
            // positions in the two lists need not match.
            var acmsEvents = new List<ACMSEvent>();
            EventType eventType = null;
            ACMSEvent acmsEvent = null;

            foreach(LoggedEvent e in events)
            {
                if(null == e)
                {
                    Logger.Error("EventExtensions.ToAcmsEvents( LoggedEvent )) - Null event instance.");
                    continue;
                }

                // The delegate is called exactly once for each non-null event. A null answer drops
                // only that event, and the loop goes on with the next one.
                eventType = getEventTypeDel(e);
                if(null == eventType)
                {
                    Logger.Error("EventExtensions.ToAcmsEvents( LoggedEvent )) - Null event type. Will ignore the event.");
                    continue;
                }

                // ToAcmsEvent picks the access or the generic builder. A null result, such as an
                // access event from a device that is neither reader nor door, or a device with a
                // blank id, drops only this event.
                acmsEvent = ToAcmsEvent(e, eventType);
                if(null == acmsEvent)
                {
                    Logger.Error("EventExtensions.ToAcmsEvents( LoggedEvent )) - Failed to convert event to ACMSEvent.");
                    continue;
                }

                acmsEvents.Add(acmsEvent);
            }

            return acmsEvents;
        }

        /// <summary>
        /// Convert instance of <see cref="List{BaseEvent}"/> to instance of <see cref="List{ACMSEvent}"/>.
        /// </summary>
        /// <param name="events">An instance of <see cref="List{BaseEvent}"/> to convert.</param>
        /// <param name="acmsEventTypeMap"> A dictionary mapping from acs event type to instance of <see cref="ACMSEventType"/>.</param>
        /// <returns>An instance of <see cref="List{ACMSEvent}"/>.</returns>
        internal static List<ACMSEvent> ToAcmsEvents(this List<BaseEvent> events, Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap)
        {
            // Same contract as the LoggedEvent overload: null only for null arguments, and an
            // empty list for empty input.
            if(null == events
            || null == acmsEventTypeMap)
            {
                Logger.Error("EventExtensions.ToAcmsEvents( BaseEvent ) - Invalid args.");
                return null;
            }

            List<ACMSEvent> statusChangeEvents = null;
            var acmsEvents = new List<ACMSEvent>();

            foreach(BaseEvent be in events)
            {
                if(null == be)
                {
                    Logger.Error("EventExtensions.ToAcmsEvents( BaseEvent )) - Null event instance.");
                    continue;
                }

                // The is test also accepts types derived from PropagatedStatusChangeEvent. Any
                // other BaseEvent is logged and skipped, so a mixed batch converts only its status
                // changes.
                if(!(be is PropagatedStatusChangeEvent))
                {
                    Logger.Error("EventExtensions.ToAcmsEvent( BaseEvent ) - Unexpected event type = {0}.", be.GetType());
                    continue;
                }

                // The cast follows the type test above. One status change can yield several
                // events, one per set flag, so its results are added with AddRange. An exception
                // from the event type lookup is not caught on this path and ends the whole call.
                statusChangeEvents = ToAcmsEvent((PropagatedStatusChangeEvent)be, acmsEventTypeMap);
                if(null == statusChangeEvents)
                {
                    Logger.Error("EventExtensions.ToAcmsEvents( BaseEvent )) - Failed to convert event to ACMSEvent.");
                    continue;
                }

                // The list may be empty. This happens when every looked-up type was a null map
                // value or the source id was blank. Adding it then changes nothing.
                acmsEvents.AddRange(statusChangeEvents);
            }

            return acmsEvents;
        }

        /// <summary>
        /// Convert instance of <see cref="PropagatedStatusChangeEvent"/> to instances of <see cref="ACMSEvent"/>.
        /// </summary>
        /// <param name="propStatusChangeEvent">An instance of <see cref="PropagatedStatusChangeEvent"/> to convert.</param>
        /// <param name="acmsEventTypeMap">A dictionary mapping from acs event type to instance of <see cref="ACMSEventType"/>.</param>
        /// <returns>An instance of <see cref="List{ACMSEvent}"/>.</returns>
        static List<ACMSEvent> ToAcmsEvent(this PropagatedStatusChangeEvent propStatusChangeEvent, Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap)
        {
            // A state without an instance gives no event, so the rest of the batch is still
            // converted.
            BaseDataObject instance = propStatusChangeEvent.DeviceState.getInstance();
            if(null == instance)
            {
                Logger.Error("EventExtensions.ToAcmsEvent( PropagatedStatusChangeEvent ) - No instance for state with instance id = \"{0}\".", propStatusChangeEvent.DeviceState.InstanceId);
                return null;
            }
            // The source id is the resolved instance's Id, not the state's InstanceId string. The
            // same id is stamped on every event built from this state.
            string sourceId = instance.Id;
            // Returns null for a state type with no case in the flag switch, Server included, so
            // server state changes produce no event. A flag whose type and subtype pair is absent
            // from the map throws out of this call instead of returning.
            var eventTypes = getEventTypeFromState(propStatusChangeEvent.DeviceState, acmsEventTypeMap);

            if(null == eventTypes
            || 0 == eventTypes.Count)
            {
                Logger.Error("EventExtensions.ToAcmsEvent( PropagatedStatusChangeEvent ) - Failed to get event type for instance = \"{0}\" with state.Type = {1} and state.Value = {2}.", propStatusChangeEvent.DeviceState.InstanceId, propStatusChangeEvent.DeviceState.Type, propStatusChangeEvent.DeviceState.Value);
                return null;
            }

            var retEvents = new List<ACMSEvent>();
            ACMSEvent acmsEvent = null;

            // Each looked-up type gets its own event. A null type from the map, or a blank source
            // id, makes the builder return null, and that entry is skipped. The result can be
            // empty, but it is never null at this point.
            foreach(ACMSEventType et in eventTypes)
            {
                acmsEvent = createAcmsEventFromPropagatedStatusChangeEvent(et, sourceId, propStatusChangeEvent);
                if(null != acmsEvent)
                {
                    retEvents.Add(acmsEvent);
                }
            }

            return retEvents;
        }

        /// <summary>
        /// Convert instance of <see cref="LoggedEvent"/> to instance of <see cref="ACMSEvent"/>.
        /// </summary>
        /// <param name="loggedEvent">An instance of <see cref="LoggedEvent"/> to convert.</param>
        /// <param name="eventType">An instance of <see cref="EventType"/> to use in conversion.</param>
        /// <returns>An instance of <see cref="ACMSEvent"/>.</returns>
        static ACMSEvent ToAcmsEvent(this LoggedEvent loggedEvent, EventType eventType)
        {
            // eventType is not checked here. Both builders reject a null type themselves and
            // return null.
            if(null == loggedEvent)
            {
                Logger.Error("EventExtensions.ToAcmsEvent( LoggedEvent ) - Invalid args.");
                return null;
            }

            ACMSEvent acmsEvent = null;

            // Access events (granted and denied) go through the reader/door converter, which
            // attaches the credential holder. All other logged types use the generic converter.
            switch(loggedEvent.Type)
            {
                case LoggedEvent.TEventType.AccessGranted:
                case LoggedEvent.TEventType.AccessDenied:
                    acmsEvent = createAcmsEventFromLoggedEvent_Access(eventType, loggedEvent); break;

                default:
                    acmsEvent = createAcmsEventFromLoggedEvent(eventType, loggedEvent); break;                    
            }

            return acmsEvent;
        }

        #endregion

        #region static Class Methods

        /// <summary>
        /// Each flag is tested by masking state.Value and comparing the result with the flag, so a
        /// flag counts only when all of its bits are set. The order of the tests fixes the order of
        /// the returned types. Server states and any other unlisted type return null after logging.
        /// </summary>
        private static List<ACMSEventType> getEventTypeFromState(State state, Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap)
        {
            if(null == state)
            {
                Logger.Error("EventExtensions.getEventTypeFromState() - Null state instance.");
                return null;
            }

            if(null == acmsEventTypeMap)
            {
                Logger.Error("EventExtensions.getEventTypeFromState() - Null ACMS event type map.");
                return null;
            }

            var eventTypes = new List<ACMSEventType>();

            // Each set flag adds one event type, so a state value with several flags yields
            // several events. For example, a door value with Online and Locked gives the (4,
            // 77) and (19, 35) types, in that order. A value with no matching flags gives an empty
            // list, which the caller treats as a failure.
            switch(state.Type)
            {
                // A panel is tested for six flags, including DownloadFirmware. Door-style bits
                // such as Open or Locked on a panel value are ignored.
                case State.TType.Panel:
                    if(State.TValue.Online == (state.Value & State.TValue.Online)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 77, acmsEventTypeMap)); }
                    if(State.TValue.Offline == (state.Value & State.TValue.Offline)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 76, acmsEventTypeMap)); }
                    if(State.TValue.PowerFailure == (state.Value & State.TValue.PowerFailure)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 20, acmsEventTypeMap)); }
                    if(State.TValue.OptionsMismatch == (state.Value & State.TValue.OptionsMismatch)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 216, acmsEventTypeMap)); }
                    if(State.TValue.Tampered == (state.Value & State.TValue.Tampered)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 18, acmsEventTypeMap)); }
                    if(State.TValue.DownloadFirmware == (state.Value & State.TValue.DownloadFirmware)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 45, acmsEventTypeMap)); }
                    break;

                case State.TType.Door:
                // Readers share the door flag tests.
                case State.TType.Reader:
                    if(State.TValue.Online == (state.Value & State.TValue.Online)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 77, acmsEventTypeMap)); }
                    if(State.TValue.Offline == (state.Value & State.TValue.Offline)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 76, acmsEventTypeMap)); }
                    if(State.TValue.Open == (state.Value & State.TValue.Open)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 554, acmsEventTypeMap)); }
                    if(State.TValue.Closed == (state.Value & State.TValue.Closed)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 555, acmsEventTypeMap)); }
                    // Locked is the only flag in this block that is looked up under the trouble
                    // event type. Every other door and reader flag uses the system event type.
                    if(State.TValue.Locked == (state.Value & State.TValue.Locked)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_TROUBLE, 35, acmsEventTypeMap)); }
                    if(State.TValue.Unlocked == (state.Value & State.TValue.Unlocked)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 473, acmsEventTypeMap)); }
                    if(State.TValue.Forced == (state.Value & State.TValue.Forced)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 8, acmsEventTypeMap)); }
                    if(State.TValue.Held == (state.Value & State.TValue.Held)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 10, acmsEventTypeMap)); }
                    if(State.TValue.Tampered == (state.Value & State.TValue.Tampered)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 18, acmsEventTypeMap)); }
                    if(State.TValue.PowerFailure == (state.Value & State.TValue.PowerFailure)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 20, acmsEventTypeMap)); }
                    break;

                case State.TType.Input:
                // Outputs are tested with the same flags as inputs.
                case State.TType.Output:
                    if(State.TValue.Online == (state.Value & State.TValue.Online)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 77, acmsEventTypeMap)); }
                    if(State.TValue.Offline == (state.Value & State.TValue.Offline)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 76, acmsEventTypeMap)); }
                    // Masked is not tested for inputs, so a masked input produces no event even
                    // though GetInputStateTypeIds reports it as a state id.
                    if(State.TValue.Triggered == (state.Value & State.TValue.Triggered)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 2, acmsEventTypeMap)); }
                    if(State.TValue.Cancelled == (state.Value & State.TValue.Cancelled)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 1, acmsEventTypeMap)); }
                    break;

                // An IO control module uses the same five flags as a panel except
                // DownloadFirmware, with the same type and subtype pairs.
                case State.TType.IoControlModule:
                    if(State.TValue.Online == (state.Value & State.TValue.Online)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 77, acmsEventTypeMap)); }
                    if(State.TValue.Offline == (state.Value & State.TValue.Offline)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 76, acmsEventTypeMap)); }
                    if(State.TValue.Tampered == (state.Value & State.TValue.Tampered)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 18, acmsEventTypeMap)); }
                    if(State.TValue.PowerFailure == (state.Value & State.TValue.PowerFailure)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 20, acmsEventTypeMap)); }
                    if(State.TValue.OptionsMismatch == (state.Value & State.TValue.OptionsMismatch)) { eventTypes.Add(getAcmsEventTypeForTypeSubtype(Constants.EVENTTYPE_SYSTEM, 216, acmsEventTypeMap)); }
                    break;

                // Server falls into this branch, along with any type added to State.TType without
                // a case here.
                default:
                    Logger.Error("EventExtensions.getEventTypeFromState() - Unexpected type = {0}.", state.Type);
                    return null;
            }

            return eventTypes;
        }

        /// <summary>
        /// Return instance of <see cref="ACMSEventType"/> for the given type and sub type.
        /// </summary>
        /// <param name="type">The acs event type.</param>
        /// <param name="subType">The acs event sub type.</param>
        /// <param name="acmsEventTypeMap">A dictionary mapping from acs event type to instance of <see cref="ACMSEventType"/>.</param>
        /// <returns>An instance of <see cref="ACMSEventType"/>.</returns>
        private static ACMSEventType getAcmsEventTypeForTypeSubtype(int type, int subType, Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap)
        {
            // No new key is built for each lookup. The shared m_EventTypeMapKey has its Type and
            // SubType overwritten and is then used as the index, so after each call the field
            // holds the last pair looked up.
            try
            {
                m_EventTypeMapKey.Type = type;
                m_EventTypeMapKey.SubType = subType;
                // The Dictionary indexer throws KeyNotFoundException for a pair that is not in the
                // map. A null value stored for a pair is returned as it is, and the event builder
                // later skips it.
                return acmsEventTypeMap[m_EventTypeMapKey];
            }
            catch(Exception ex)
            {
                // throw; keeps the original stack trace. Nothing in this class catches the
                // exception, so it reaches whoever called ToAcmsEvents with the BaseEvent list.
                Logger.Error(ex, "EventExtensions.getAcmsEventTypeForTypeSubtype() - type = {0}, subtype = {1}.", type, subType);
                throw;
            }
        }

        /// <summary>
        /// Convert instance of <see cref="LoggedEvent"/> to instance of <see cref="ACMSEvent"/>.
        /// </summary>
        /// <param name="eventType">An instance of <see cref="EventType"/> to use in conversion.</param>
        /// <param name="loggedEvent">An instance of <see cref="LoggedEvent"/> to convert.</param>
        /// <returns>An instance of <see cref="ACMSEvent"/>.</returns>
        private static ACMSEvent createAcmsEventFromLoggedEvent_Access(EventType eventType, LoggedEvent loggedEvent)
        {
            // Returns null for a missing type or event, and the list converter then drops the
            // event.
            if(null == eventType
            || null == loggedEvent)
            {
                Logger.Error("EventExtensions.createAcmsEventFromLoggedEvent_Access() - Invalid args.");
                return null;
            }
                
            string sourceId = null;
            // Only reader and door devices are accepted here. An event from any other device type
            // returns null and is dropped by the caller.
            switch(loggedEvent.DeviceType)
            {
                case LoggedEvent.TDeviceType.Reader:
                case LoggedEvent.TDeviceType.Door: sourceId = loggedEvent.Device.Id; break;
                default:
                    Logger.Error("EventExtensions.createAcmsEventFromLoggedEvent_Access() - Unexpected device type = {0}.", loggedEvent.DeviceType);
                    return null;
            }

            // The default is an empty sequence rather than null, so RelatedCredentialHolderIds is
            // always set. A present credential holder adds exactly its one Id.
            var relatedCredentialHolders = Enumerable.Empty<string>();
            if(null != loggedEvent.CredHolder)
            {
                relatedCredentialHolders = (new string[] { loggedEvent.CredHolder.Id });
            }

            var acmsEvent = new ACMSEvent();
            // The id comes from the logged event through toEventId. This differs from the
            // status-change builder, which creates a new GUID on every call.
            acmsEvent.Id = loggedEvent.toEventId();
            // Type id and message come from EventType's MipId and MipDescription. The
            // status-change path instead uses ACMSEventType's Id and Name.
            acmsEvent.EventTypeId = eventType.MipId;
            acmsEvent.Message = eventType.MipDescription;
            acmsEvent.TimeStamp = loggedEvent.TimeOccurred;
            acmsEvent.SourceOperationableInstanceId = sourceId;
            acmsEvent.RelatedCredentialHolderIds = relatedCredentialHolders;
            acmsEvent.RelatedElementIds = Enumerable.Empty<string>();
            // All four values are stored as strings. This access variant carries BadgeId where the
            // generic builder carries the logged event's own Id.
            acmsEvent.Properties = new ACMSProperty[] {
                new ACMSProperty("InternalId",  loggedEvent.InternalId.ToString()),
                new ACMSProperty("PanelId",     loggedEvent.PanelId.ToString()),
                new ACMSProperty("DeviceId",    loggedEvent.DeviceId.ToString()),
                new ACMSProperty("BadgeId",     loggedEvent.BadgeId.ToString())
            };

            return acmsEvent;
        }

        /// <summary>
        /// Convert instance of <see cref="LoggedEvent"/> to instance of <see cref="ACMSEvent"/>.
        /// </summary>
        /// <param name="eventType">An instance of <see cref="EventType"/> to use in conversion.</param>
        /// <param name="loggedEvent">An instance of <see cref="LoggedEvent"/> to convert.</param>
        /// <returns>An instance of <see cref="ACMSEvent"/>.</returns>
        private static ACMSEvent createAcmsEventFromLoggedEvent(EventType eventType, LoggedEvent loggedEvent)
        {
            if(null == eventType
            || null == loggedEvent)
            {
                Logger.Error("EventExtensions.createAcmsEventFromLoggedEvent() - Invalid args.");
                return null;
            }

            // The empty string is only a starting value: every branch below either replaces it or
            // returns null.
            string sourceId = "";
            // There are three outcomes. A device with an id gives that id. A device with a blank
            // id returns null, so the event is dropped. No device at all attributes the event to
            // the server's operationable id, which is read from Plugin.Instance at call time.
            if(null != loggedEvent.Device)
            {
                if(!String.IsNullOrWhiteSpace(loggedEvent.Device.Id))
                {
                    sourceId = loggedEvent.Device.Id;
                }
                else
                {
                    Logger.Error("EventExtensions.createAcmsEventFromLoggedEvent() - No device id.");
                    return null;
                }
            }
            else
            {
                sourceId = Plugin.Instance.AcSystem.ServerOperationableId;
            }

            var acmsEvent = new ACMSEvent();
            acmsEvent.Id = loggedEvent.toEventId();
            acmsEvent.EventTypeId = eventType.MipId;
            acmsEvent.Message = eventType.MipDescription;
            acmsEvent.TimeStamp = loggedEvent.TimeOccurred;
            acmsEvent.SourceOperationableInstanceId = sourceId;
            acmsEvent.RelatedCredentialHolderIds = Enumerable.Empty<string>();
            acmsEvent.RelatedElementIds = Enumerable.Empty<string>();
            // These match the access builder's properties, except that EventId, the logged event's
            // Id, takes the place of BadgeId.
            acmsEvent.Properties = new ACMSProperty[] {
                new ACMSProperty("InternalId",  loggedEvent.InternalId.ToString()),
                new ACMSProperty("PanelId",     loggedEvent.PanelId.ToString()),
                new ACMSProperty("DeviceId",    loggedEvent.DeviceId.ToString()),
                new ACMSProperty("EventId",     loggedEvent.Id.ToString())
            };

            return acmsEvent;
        }

        /// <summary>
        /// Convert instance of <see cref="PropagatedStatusChangeEvent"/> to instance of <see cref="ACMSEvent"/>.
        /// </summary>
        /// <param name="eventType">An instance of <see cref="ACMSEventType"/> to use in conversion.</param>
        /// <param name="sourceOperationalInstanceId">The id of the source for which the state applies.</param>
        /// <param name="propStatusChangeEvent">An instance of <see cref="PropagatedStatusChangeEvent"/> to convert.</param>
        /// <returns>An instance of <see cref="ACMSEvent"/>.</returns>
        private static ACMSEvent createAcmsEventFromPropagatedStatusChangeEvent(ACMSEventType eventType, string sourceOperationalInstanceId, PropagatedStatusChangeEvent propStatusChangeEvent)
        {
            // Because every event built from one state uses the same source id, a blank id here
            // rejects all of that state's events, not just one.
            if(null == eventType
            || String.IsNullOrWhiteSpace(sourceOperationalInstanceId)
            || null == propStatusChangeEvent)
            {
                Logger.Error("EventExtensions.createAcmsEventFromPropagatedStatusChangeEvent() - Invalid args.");
                return null;
            }

            var acmsEvent = new ACMSEvent();
            // A new random GUID is made on each call. Two events from the same status change, or
            // the same change converted twice, therefore never share an id.
            acmsEvent.Id = Guid.NewGuid().ToString();
            acmsEvent.EventTypeId = eventType.Id;
            acmsEvent.Message = eventType.Name;
            // The timestamp comes from the status change itself, so all events expanded from one
            // change carry the same time.
            acmsEvent.TimeStamp = propStatusChangeEvent.TimeOccurred;
            acmsEvent.SourceOperationableInstanceId = sourceOperationalInstanceId;
            acmsEvent.RelatedCredentialHolderIds = Enumerable.Empty<string>();
            acmsEvent.RelatedElementIds = Enumerable.Empty<string>();
            // Only PanelId and DeviceId are attached. There is no credential holder or event id,
            // unlike the logged-event builders.
            acmsEvent.Properties = new ACMSProperty[] {
                new ACMSProperty("PanelId",              propStatusChangeEvent.PanelId.ToString()),
                new ACMSProperty("DeviceId",             propStatusChangeEvent.DeviceId.ToString())
            };

            return acmsEvent;
        }

        #region ServerState icon key and type ids

        /// <summary>
        /// When both Online and Offline are set, the later test wins, so the
        /// disconnected icon takes priority.
        /// </summary>
        private static string GetServerStateIconKey(State.TValue value)
        {
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateServerUnknown.IconKey;
            }

            // Starting from the Unknown icon means a value with neither Online nor Offline set
            // still returns the Unknown icon rather than null.
            string iconKey = AcSystem.StateServerUnknown.IconKey;

            if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateServerConnected.IconKey; }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateServerDisconnected.IconKey; }

            return iconKey;
        }

        /// <summary>
        /// Unlike the icon, every set flag adds its own id, so Online together with Offline yields
        /// both the Connected and the Disconnected ids. If neither flag is set, the Unknown id is
        /// added, so the list is never empty.
        /// </summary>
        private static List<string> GetServerStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateServerUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateServerConnected.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateServerDisconnected.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateServerUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region DoorState icon key and type ids

        /// <summary>
        /// Alarm-like flags are checked first in the order Offline, PowerFailure, Forced, Held,
        /// Tampered, and the first one set wins; open and lock flags are then ignored. For example,
        /// Forced with Held and Closed set gives the Forced icon. Only when none of these is set
        /// are the open, closed, lock and online flags looked at.
        /// </summary>
        private static string GetDoorStateIconKey(State.TValue value)
        {
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateDoorUnknown.IconKey;
            }

            string iconKey = AcSystem.StateDoorUnknown.IconKey;

            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateDoorOffline.IconKey; }
            else if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { iconKey = AcSystem.StateDoorPowerFailure.IconKey; }
            else if(State.TValue.Forced == (State.TValue.Forced & value)) { iconKey = AcSystem.StateDoorForced.IconKey; }
            else if(State.TValue.Held == (State.TValue.Held & value)) { iconKey = AcSystem.StateDoorHeld.IconKey; }
            else if(State.TValue.Tampered == (State.TValue.Tampered & value)) { iconKey = AcSystem.StateDoorTamper.IconKey; }
            else
            {
                // Inside the Open block, Locked is tested before Unlocked, so Unlocked wins when
                // both are set. For example, Open with Locked gives DoorOpenLocked, and Open alone
                // keeps the plain open icon.
                if(State.TValue.Open == (State.TValue.Open & value))
                {
                    // get the door open lock status
                    iconKey = AcSystem.StateDoorOpen.IconKey;
                    if(State.TValue.Locked == (State.TValue.Locked & value)) { iconKey = ACMSBuiltInIconKeys.DoorOpenLocked; }
                    if(State.TValue.Unlocked == (State.TValue.Unlocked & value)) { iconKey = ACMSBuiltInIconKeys.DoorOpenUnlocked; }
                }

                // get the door closed lock status
                if(State.TValue.Closed == (State.TValue.Closed & value))
                {
                    // The Closed block runs after the Open block, so a value with both Open and
                    // Closed set ends with a closed icon. For example, Open with Closed and
                    // Unlocked gives DoorClosedUnlocked.
                    iconKey = AcSystem.StateDoorClosed.IconKey;
                    if(State.TValue.Locked == (State.TValue.Locked & value)) { iconKey = ACMSBuiltInIconKeys.DoorClosedLocked; }
                    if(State.TValue.Unlocked == (State.TValue.Unlocked & value)) { iconKey = ACMSBuiltInIconKeys.DoorClosedUnlocked; }
                }

                // the online icon is only used if none of the above are found
                // so that it doesn't override what we already have
                if(iconKey == AcSystem.StateDoorUnknown.IconKey && State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateDoorOnline.IconKey; }
            }

            return iconKey;
        }

        /// <summary>
        /// Unlike the icon, which picks one flag, this lists every set flag in a fixed order. For
        /// example, Closed with Locked and Online gives the Closed, Locked and Online ids, in that
        /// order.
        /// </summary>
        private static List<string> GetDoorStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateDoorUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Open == (State.TValue.Open & value)) { stateTypeIds.Add(AcSystem.StateDoorOpen.Id); }
            if(State.TValue.Closed == (State.TValue.Closed & value)) { stateTypeIds.Add(AcSystem.StateDoorClosed.Id); }
            if(State.TValue.Locked == (State.TValue.Locked & value)) { stateTypeIds.Add(AcSystem.StateDoorLocked.Id); }
            if(State.TValue.Unlocked == (State.TValue.Unlocked & value)) { stateTypeIds.Add(AcSystem.StateDoorUnlocked.Id); }
            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateDoorOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateDoorOffline.Id); }
            if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { stateTypeIds.Add(AcSystem.StateDoorPowerFailure.Id); }
            if(State.TValue.Forced == (State.TValue.Forced & value)) { stateTypeIds.Add(AcSystem.StateDoorForced.Id); }
            if(State.TValue.Held == (State.TValue.Held & value)) { stateTypeIds.Add(AcSystem.StateDoorHeld.Id); }
            if(State.TValue.Tampered == (State.TValue.Tampered & value)) { stateTypeIds.Add(AcSystem.StateDoorTamper.Id); }

            // An empty list is replaced by the Unknown id, so an ACMSState always carries at least
            // one door state id.
            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateDoorUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region ReaderState icon key and type ids
        /// <summary>
        /// Provides the state service icon key based on the passed in state value.
        /// </summary>
        /// <param name="value">State value for a reader</param>
        /// <returns>ACMS state icon key for the reader state</returns>
        private static string GetReaderStateIconKey(State.TValue value)
        {
            // check for unknown first as it represents no return value from the system
            // we still want to report an state to the system
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateReaderUnknown.IconKey;
            }

            // Compared with doors, readers check PowerFailure after Forced, Held and Tampered.
            // Lock state also outranks open and closed, so Online with Closed and Locked gives
            // "Reader_Locked.png". The two lock keys are literal strings, not AcSystem or
            // ACMSBuiltInIconKeys members.
            string iconKey = AcSystem.StateReaderUnknown.IconKey;

            // these represent edge conditions, which can interupt the normal ship of business without notifcation
            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateReaderOffline.IconKey; }
            else if(State.TValue.Forced == (State.TValue.Forced & value)) { iconKey = AcSystem.StateReaderForced.IconKey; }
            else if(State.TValue.Held == (State.TValue.Held & value)) { iconKey = AcSystem.StateReaderHeld.IconKey; }
            else if(State.TValue.Tampered == (State.TValue.Tampered & value)) { iconKey = AcSystem.StateReaderTamper.IconKey; }
            else if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { iconKey = AcSystem.StateReaderPowerFailure.IconKey; }

            // these are the main lock/open , unlocked/closed indicators
            else if(State.TValue.Locked == (State.TValue.Locked & value)) { iconKey = "Reader_Locked.png"; }
            else if(State.TValue.Unlocked == (State.TValue.Unlocked & value)) { iconKey = "Reader_Unlocked.png"; }
            else if(State.TValue.Open == (State.TValue.Open & value)) { iconKey = AcSystem.StateReaderOpen.IconKey; }
            else if(State.TValue.Closed == (State.TValue.Closed & value)) { iconKey = AcSystem.StateReaderClosed.IconKey; }

            // useing the else if here so that the online icon is only used if none of the above are found
            // if we just used if, then the online icon would override what we already have
            else if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateReaderOnline.IconKey; }

            return iconKey;
        }

        /// <summary>
        /// Only the flag-derived ids are built here. For a reader with a resolved instance,
        /// internalToAcmsState then appends one mode id after them. For example, Online with Locked
        /// and mode CardOnly ends as the Online, Locked and ModeCardOnly ids.
        /// </summary>
        private static List<string> GetReaderStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateReaderUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateReaderOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateReaderOffline.Id); }
            if(State.TValue.Open == (State.TValue.Open & value)) { stateTypeIds.Add(AcSystem.StateReaderOpen.Id); }
            if(State.TValue.Closed == (State.TValue.Closed & value)) { stateTypeIds.Add(AcSystem.StateReaderClosed.Id); }
            if(State.TValue.Locked == (State.TValue.Locked & value)) { stateTypeIds.Add(AcSystem.StateReaderLocked.Id); }
            if(State.TValue.Unlocked == (State.TValue.Unlocked & value)) { stateTypeIds.Add(AcSystem.StateReaderUnlocked.Id); }
            if(State.TValue.Tampered == (State.TValue.Tampered & value)) { stateTypeIds.Add(AcSystem.StateReaderTamper.Id); }
            if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { stateTypeIds.Add(AcSystem.StateReaderPowerFailure.Id); }
            if(State.TValue.Forced == (State.TValue.Forced & value)) { stateTypeIds.Add(AcSystem.StateReaderForced.Id); }
            if(State.TValue.Held == (State.TValue.Held & value)) { stateTypeIds.Add(AcSystem.StateReaderHeld.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateReaderUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region InputState icon key and type ids
        /// <summary>
        /// Provides the state service icon key based on the passed in state value.
        /// </summary>
        /// <param name="value">State value for an input</param>
        /// <returns>ACMS state icon key for the input state</returns>
        private static string GetInputStateIconKey(State.TValue value)
        {
            // check for unknown first as it represents no return value from the system
            // we still want to report an state to the system
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateInputUnknown.IconKey;
            }

            // Masked is tested after Online, so it appears only when Online is clear. For example,
            // Online with Masked gives the Online icon, while Masked alone gives the Masked icon.
            string iconKey = AcSystem.StateInputUnknown.IconKey;

            // these represent edge conditions, which can interupt the normal ship of business without notifcation
            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateInputOffline.IconKey; }
            else if(State.TValue.Triggered == (State.TValue.Triggered & value)) { iconKey = AcSystem.StateInputTriggered.IconKey; }
            else if(State.TValue.Cancelled == (State.TValue.Cancelled & value)) { iconKey = AcSystem.StateInputCancelled.IconKey; }

            // these are the main indicators
            else if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateInputOnline.IconKey; }
            else if(State.TValue.Masked == (State.TValue.Masked & value)) { iconKey = AcSystem.StateInputMasked.IconKey; }

            return iconKey;
        }

        /// <summary>
        /// Masked is included here, so a masked input shows up among the state ids even when its
        /// icon shows Online.
        /// </summary>
        private static List<string> GetInputStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateInputUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateInputOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateInputOffline.Id); }
            if(State.TValue.Triggered == (State.TValue.Triggered & value)) { stateTypeIds.Add(AcSystem.StateInputTriggered.Id); }
            if(State.TValue.Cancelled == (State.TValue.Cancelled & value)) { stateTypeIds.Add(AcSystem.StateInputCancelled.Id); }
            if(State.TValue.Masked == (State.TValue.Masked & value)) { stateTypeIds.Add(AcSystem.StateInputMasked.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateInputUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region OutputState icon key and type ids

        private static string GetOutputStateIconKey(State.TValue value)
        {
            // check for unknown first as it represents no return value from the system
            // we still want to report an state to the system
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateOutputUnknown.IconKey;
            }

            // Outputs have no Masked flag. Offline outranks Triggered, which outranks Cancelled,
            // so Triggered with Cancelled set gives the Triggered icon. Online is used only when
            // none of the three is set.
            string iconKey = AcSystem.StateOutputUnknown.IconKey;

            // these represent edge conditions, which can interupt the normal ship of business without notifcation
            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateOutputOffline.IconKey; }
            else if(State.TValue.Triggered == (State.TValue.Triggered & value)) { iconKey = AcSystem.StateOutputTriggered.IconKey; }
            else if(State.TValue.Cancelled == (State.TValue.Cancelled & value)) { iconKey = AcSystem.StateOutputCancelled.IconKey; }

            // these are the main indicators
            else
            {
                // the online icon is only used if none of the above are found
                // so that it doesn't override what we already have
                if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateOutputOnline.IconKey; }
            }

            return iconKey;
        }

        /// <summary>
        /// Four flags are reported, in the order Online, Offline, Triggered, Cancelled. A value
        /// with none of them set falls back to the Unknown id.
        /// </summary>
        private static List<string> GetOutputStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateOutputUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateOutputOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateOutputOffline.Id); }
            if(State.TValue.Triggered == (State.TValue.Triggered & value)) { stateTypeIds.Add(AcSystem.StateOutputTriggered.Id); }
            if(State.TValue.Cancelled == (State.TValue.Cancelled & value)) { stateTypeIds.Add(AcSystem.StateOutputCancelled.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateOutputUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region IoControlModuleState icon key and type ids

        /// <summary>
        /// IO control modules use the AlarmPanel state set from AcSystem. The priority is Offline,
        /// PowerFailure, OptionsMismatch, Tampered, then Online, so Online with Tampered gives the
        /// tamper icon.
        /// </summary>
        private static string GetIoControlModuleStateIconKey(State.TValue value)
        {
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StateAlarmPanelUnknown.IconKey;
            }

            string iconKey = AcSystem.StateAlarmPanelUnknown.IconKey;

            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StateAlarmPanelOffline.IconKey; }
            else if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { iconKey = AcSystem.StateAlarmPanelPowerFailure.IconKey; }
            else if(State.TValue.OptionsMismatch == (State.TValue.OptionsMismatch & value)) { iconKey = AcSystem.StateAlarmPanelOptionsMismatch.IconKey; }
            else if(State.TValue.Tampered == (State.TValue.Tampered & value)) { iconKey = AcSystem.StateAlarmPanelTamper.IconKey; }
            else if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StateAlarmPanelOnline.IconKey; }

            return iconKey;
        }

        /// <summary>
        /// The ids use the same AlarmPanel state set as the icon. For example, Online with Tampered
        /// yields both the Online and the Tamper ids.
        /// </summary>
        private static List<string> GetIoControlModuleStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StateAlarmPanelUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StateAlarmPanelOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StateAlarmPanelOffline.Id); }
            if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { stateTypeIds.Add(AcSystem.StateAlarmPanelPowerFailure.Id); }
            if(State.TValue.OptionsMismatch == (State.TValue.OptionsMismatch & value)) { stateTypeIds.Add(AcSystem.StateAlarmPanelOptionsMismatch.Id); }
            if(State.TValue.Tampered == (State.TValue.Tampered & value)) { stateTypeIds.Add(AcSystem.StateAlarmPanelTamper.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StateAlarmPanelUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        #region PanelState icon key type ids

        /// <summary>
        /// Tampered maps to the cabinet tamper icon. DownloadFirmware outranks Online, so Online
        /// with DownloadFirmware gives the download firmware icon.
        /// </summary>
        private static string GetPanelStateIconKey(State.TValue value)
        {
            if(value == State.TValue.Unknown)
            {
                return AcSystem.StatePanelUnknown.IconKey;
            }

            string iconKey = AcSystem.StatePanelUnknown.IconKey;

            if(State.TValue.Offline == (State.TValue.Offline & value)) { iconKey = AcSystem.StatePanelOffline.IconKey; }
            else if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { iconKey = AcSystem.StatePanelPowerFailure.IconKey; }
            else if(State.TValue.OptionsMismatch == (State.TValue.OptionsMismatch & value)) { iconKey = AcSystem.StatePanelOptionsMismatch.IconKey; }
            else if(State.TValue.Tampered == (State.TValue.Tampered & value)) { iconKey = AcSystem.StatePanelCabinetTamper.IconKey; }
            else if(State.TValue.DownloadFirmware == (State.TValue.DownloadFirmware & value)) { iconKey = AcSystem.StatePanelDownloadFirmware.IconKey; }
            else if(State.TValue.Online == (State.TValue.Online & value)) { iconKey = AcSystem.StatePanelOnline.IconKey; }

            return iconKey;
        }

        /// <summary>
        /// Six flags are reported, including DownloadFirmware and cabinet tamper. An empty result
        /// falls back to the Unknown id, just like the other device types.
        /// </summary>
        private static List<string> GetPanelStateTypeIds(State.TValue value)
        {
            var stateTypeIds = new List<string>();

            if(value == State.TValue.Unknown)
            {
                stateTypeIds.Add(AcSystem.StatePanelUnknown.Id);
                return stateTypeIds;
            }

            if(State.TValue.Online == (State.TValue.Online & value)) { stateTypeIds.Add(AcSystem.StatePanelOnline.Id); }
            if(State.TValue.Offline == (State.TValue.Offline & value)) { stateTypeIds.Add(AcSystem.StatePanelOffline.Id); }
            if(State.TValue.PowerFailure == (State.TValue.PowerFailure & value)) { stateTypeIds.Add(AcSystem.StatePanelPowerFailure.Id); }
            if(State.TValue.OptionsMismatch == (State.TValue.OptionsMismatch & value)) { stateTypeIds.Add(AcSystem.StatePanelOptionsMismatch.Id); }
            if(State.TValue.Tampered == (State.TValue.Tampered & value)) { stateTypeIds.Add(AcSystem.StatePanelCabinetTamper.Id); }
            if(State.TValue.DownloadFirmware == (State.TValue.DownloadFirmware & value)) { stateTypeIds.Add(AcSystem.StatePanelDownloadFirmware.Id); }

            if(0 == stateTypeIds.Count)
            {
                stateTypeIds.Add(AcSystem.StatePanelUnknown.Id);
            }

            return stateTypeIds;
        }

        #endregion

        /// <summary>
        /// The this modifier makes this an extension method, but it is only called directly. Null
        /// entries and states that fail to convert are logged and dropped, and output order follows
        /// input. Null is returned only for a null list.
        /// </summary>
        private static List<ACMSState> internalToAcmsStates(this List<State> states, string fnName, bool wantUnknown)
        {
            if(null == states)
            {
                Logger.Error("EventExtensions.{0}() - Invalid args.", fnName);
                return null;
            }

            var acmsStates = new List<ACMSState>();
            ACMSState acmsState = null;

            foreach(State s in states)
            {
                // Each item is converted with the same fnName and wantUnknown flag, so a whole
                // list is either real or all Unknown.
                acmsState = internalToAcmsState(s, fnName, wantUnknown);
                if(null == acmsState)
                {
                    Logger.Error("EventExtensions.{0}() - Failed to create ACMSState instance.", fnName);
                    continue;
                }

                acmsStates.Add(acmsState);
            }

            return acmsStates;
        }

        /// <summary>
        /// Server states and unknown states are identified by the state's InstanceId string. All
        /// other types need a resolvable instance object, whose Id is used. The properties array
        /// is always empty.
        /// </summary>
        private static ACMSState internalToAcmsState(State state, string fnName, bool wantUnknown)
        {
            if(null == state)
            {
                Logger.Error("EventExtensions.{0}() - Null state instance.", fnName);
                return null;
            }

            BaseDataObject baseDataObj = null;
            string instanceId = null;

            // With wantUnknown set, every device type takes this branch, so no instance object is
            // looked up. A null or blank InstanceId still fails the state.
            if(State.TType.Server == state.Type || wantUnknown)
            {
                if(String.IsNullOrWhiteSpace(state.InstanceId))
                {
                    Logger.Error("EventExtensions.{0}() - No instance id for server state.", fnName);
                    return null;
                }

                instanceId = state.InstanceId;
            }
            else
            {
                // A non-server state whose getInstance returns null is dropped, and the list
                // converter skips it.
                baseDataObj = state.getInstance();
                if(null == baseDataObj)
                {
                    Logger.Error("EventExtensions.{0}() - No instance for non-server state.", fnName);
                    return null;
                }

                instanceId = baseDataObj.Id;
            }

            List<string> stateIds;
            string iconKey = null;
            // For an unexpected state type this still returns an empty id list and the None icon.
            // The ACMSState is then built anyway, unlike getEventTypeFromState, which returns null
            // for such a type.
            getStateTypeIdsAndIconKey(fnName, state, wantUnknown, out stateIds, out iconKey);

            // The reader mode id is appended after the flag-derived ids. An unknown state has no
            // Reader object, so it gets no mode id.
            if(null != baseDataObj && baseDataObj is Reader)
            {
                augmentReaderStateTypeIdsForMode(fnName, (Reader)baseDataObj, stateIds);
            }

            return new ACMSState(instanceId, stateIds, iconKey, new ACMSProperty[0]);
        }

        /// <summary>
        /// Appends at most one id to the list passed in, changing it in place. The mode is read
        /// from the Reader object at call time, not from the state flags. Null arguments or an
        /// unlisted mode add nothing and only log.
        /// </summary>
        private static void augmentReaderStateTypeIdsForMode(string fnName, Reader reader, List<string> stateTypeIds)
        {
            if(null == reader
            || null == stateTypeIds)
            {
                Logger.Error("EventExtensions.{0}() - Invalid args.", fnName);
                return;
            }

            switch(reader.Mode)
            {
                case Reader.TReaderMode.Locked: stateTypeIds.Add(AcSystem.StateReaderModeLocked.Id); break;
                case Reader.TReaderMode.CardOnly:   stateTypeIds.Add(AcSystem.StateReaderModeCardOnly.Id); break;
                case Reader.TReaderMode.PinOrCard:stateTypeIds.Add(AcSystem.StateReaderModePinOrCard.Id); break;
                case Reader.TReaderMode.PinAndCard: stateTypeIds.Add(AcSystem.StateReaderModeCardAndPin.Id); break;
                case Reader.TReaderMode.Unlocked: stateTypeIds.Add(AcSystem.StateReaderModeUnlocked.Id); break;
                case Reader.TReaderMode.FacCodeOnly: stateTypeIds.Add(AcSystem.StateReaderModeFacilityCodeOnly.Id); break;

                default:
                    Logger.Error("EventExtensions.augmentReaderStateTypeIdsForMode() - Unexpected reader mode = {0}.", reader.Mode);
                    return;
            }
        }

        private static void getStateTypeIdsAndIconKey(string fnName, State state, bool wantUnknown, out List<string> stateTypeIds, out string iconKey)
        {
            // An out parameter must be assigned on every path. Every case below sets both values,
            // so these nulls are only starting values.
            stateTypeIds = null;
            iconKey = null;

            // state is not null-checked here. internalToAcmsState, the only caller, rejects a null
            // state first.
            switch(state.Type)
            {
                case State.TType.Server:
                    // Both helpers get the same substituted value, so the ids and the icon always
                    // describe the same flags. With wantUnknown set, both report the type's
                    // Unknown entry.
                    stateTypeIds = GetServerStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetServerStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.Door:
                    stateTypeIds = GetDoorStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetDoorStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.Panel:
                    stateTypeIds = GetPanelStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetPanelStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.Reader:
                    stateTypeIds = GetReaderStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetReaderStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.Input:
                    stateTypeIds = GetInputStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetInputStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.Output:
                    stateTypeIds = GetOutputStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetOutputStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                case State.TType.IoControlModule:
                    stateTypeIds = GetIoControlModuleStateTypeIds(wantUnknown ? State.TValue.Unknown : state.Value);
                    iconKey = GetIoControlModuleStateIconKey(wantUnknown ? State.TValue.Unknown : state.Value);
                    break;

                // An unexpected type still yields a usable result, an empty list and the None
                // icon, rather than nulls. The caller therefore never sees a null list.
                default:
                    Logger.Error("EventExtensions.{0}() - Unexpected state type = {1}.", fnName, state.Type);
                    stateTypeIds = new List<string>();
                    iconKey = ACMSBuiltInIconKeys.None;
                    break;
            }
        }

        #endregion

        #region Class Property

        /// <summary>
        /// One logger is shared by every method, and each message names its method, or the caller's
        /// fnName, for tracing.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger(typeof(EventExtensions));
        /// <summary>
        /// The one key instance reused by getAcmsEventTypeForTypeSubtype. Its Type and SubType are
        /// rewritten on every lookup, so its contents reflect only the most recent call.
        /// </summary>
        private static EventTypeMapKey m_EventTypeMapKey = new EventTypeMapKey();

        #endregion
    }
}
