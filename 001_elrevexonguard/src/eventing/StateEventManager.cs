/*
 * Turns batches of logged access-control events into device state changes and passes them to an
 * EventsToMipManager. A caller starts the manager with its handlers and a batch size, then
 * enqueues lists of LoggedEvent. A QueueManager worker thread delivers each batch to
 * loggedEventHandler, which drops events without hardware, refreshes live properties for affected
 * devices whose interval has elapsed, refreshes each event's device, derives State values and
 * fires them. State changes also spread through related devices: a panel to its doors and IO
 * modules, a reader to its door and aux inputs and outputs, and a door to its readers.
 * Access-granted events show the door as open, then a background task shows it closed after the
 * strike time.
 */
using Milestone.DotNet.Logging;
using System;
using System.Collections.Generic;
using elrevex.onguard.data;
using System.Threading.Tasks;
using VideoOS.Helpers.Plugins;
using System.Threading;

namespace elrevex.onguard.eventing
{
    /// <summary>
    /// Call start before enqueue or fireAll, and stop to flush and end processing. The static lists
    /// are scratch buffers that each batch clears and refills, and every instance shares them.
    /// </summary>
    public class StateEventManager
    {
        /* Private Data */
        private QueueHandle m_hQueue;
        /// <summary>
        /// Name given to the QueueManager worker thread that calls loggedEventHandler.
        /// </summary>
        private const String EVENT_QUEUE_HANDLER_THREAD_NAME = "StateEventHandlerThread";
        /// <summary>
        /// Used only to look up the EventType of an access-granted event, which decides whether the
        /// door open and close is shown.
        /// </summary>
        private EventHandler m_EventHandler;
        /// <summary>
        /// Receives every fired State and propagated event. Its handlingEvents and
        /// handlingStateChanges flags decide which of the two kinds are built and sent at all.
        /// </summary>
        private EventsToMipManager m_EventsToMipManager;
        /// <summary>
        /// When false, propagateStateChanges and the door, reader and IO module propagation methods
        /// return early. Only the event's own state and states added before those checks are
        /// produced.
        /// </summary>
        private bool m_DoPropagateEvents = true;
        /// <summary>
        /// Passed to each device's shouldUpdateLiveProperties to decide whether that device joins
        /// the live-property refresh for a batch.
        /// </summary>
        private uint m_LivePropertyUpdateIntervalInSec = Constants.LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT;
        /// <summary>
        /// Factory singleton cast once at construction. It serves door lookups, panel device lists,
        /// instance refreshes, state lookups and credential holder lookups.
        /// </summary>
        private DataConduit m_DataConduit = (DataConduit)ElrevexOnGuardFactory.instance;
        /// <summary>
        /// Owns the batching queue and its worker thread. Started reads its state.
        /// </summary>
        private QueueManager m_QueueManager = new QueueManager();

        private static ILog Logger = Milestone.DotNet.Logging.LogManager.GetLogger(typeof(StateEventManager));
        /// <summary>
        /// Devices whose live properties are refreshed this batch. As a set, it keeps one entry per
        /// device when several events name the same device, by BaseDataObject's equality.
        /// </summary>
        private static HashSet<BaseDataObject> m_InstanceSet = new HashSet<BaseDataObject>();
        /// <summary>
        /// Scratch list used first by processLiveProperties and then by refreshLoggedEventDevices.
        /// The second use reads entries back by index after refreshInstances.
        /// </summary>
        private static List<BaseDataObject> m_Instances = new List<BaseDataObject>();
        /// <summary>
        /// Propagated status-change events for the current batch. They are cleared in
        /// processEventsForStateChanges and sent by fireStateEvents.
        /// </summary>
        private static List<BaseEvent> m_PropagatedStateChangeEvents = new List<BaseEvent>();
        /// <summary>
        /// State values for the current batch, cleared and filled the same way as the propagated
        /// events list.
        /// </summary>
        private static List<State> m_StateChangeEvents = new List<State>();
        /// <summary>
        /// States propagated from a single logged event. They are copied into the batch lists and
        /// also wrapped as events.
        /// </summary>
        private static List<State> m_PropagateStateChanges = new List<State>();
        /// <summary>
        /// Ids of the door and reader whose current states are looked up for an access-denied
        /// event.
        /// </summary>
        private static List<String> m_InstanceIdList = new List<String>();

        /* Public Methods */
        public StateEventManager()
        {
        }

        /// <summary>
        /// True only while the queue manager is running, that is, after a successful start and
        /// before stop.
        /// </summary>
        public bool Started
        {
            get
            {
                return (null != m_QueueManager && m_QueueManager.Started);
            }
        }

        /// <summary>
        /// Checks, in order, for an earlier start, a null event handler, a null MIP manager and a
        /// zero batch size, and returns false without changing anything when one applies. The
        /// settings are stored before the queues are created, so they stay stored even if
        /// initQueues fails. livePropertyUpdateInterval is not range-checked, so zero is passed
        /// through to the devices as is.
        /// </summary>
        public bool start(EventHandler eventHandler,
            EventsToMipManager eventsToMipManager,
            uint eventProcessBatchSize,
            uint livePropertyUpdateInterval,
            bool doPropagateEvents)
        {
            if (Started)
            {
                Logger.Warn("StateEventManager.start() - Already started.");
                return false;
            }

            if (null == eventHandler)
            {
                Logger.Error("StateEventManager.start() - Null event handler.");
                return false;
            }

            if (null == eventsToMipManager)
            {
                Logger.Error("StateEventManager.start() - Null MIP events manager.");
                return false;
            }

            // The batch size is handed to createQueue as the number of items per delivered batch,
            // so zero is refused here.
            if (0 == eventProcessBatchSize)
            {
                Logger.Error("StateEventManager.start() - The batch size must be greater than zero.");
                return false;
            }

            this.m_EventHandler = eventHandler;
            this.m_EventsToMipManager = eventsToMipManager;
            this.m_DoPropagateEvents = doPropagateEvents;
            this.m_LivePropertyUpdateIntervalInSec = livePropertyUpdateInterval;

            // Creates the queue and starts the worker thread. Only after this does Started become
            // true and enqueue accept events.
            if (false == initQueues(eventProcessBatchSize))
            {
                Logger.Error("StateEventManager.start() - Failed to init the queues.");
                return false;
            }

            Logger.Info("StateEventManager.start() - Event batch size = {0}, do propagate events = {1}, live property update interval = {2} seconds.",
                eventProcessBatchSize,
                this.m_DoPropagateEvents,
                this.m_LivePropertyUpdateIntervalInSec);

            return true;
        }

        /// <summary>
        /// Flushes and stops the queues only when started. A second call does nothing. Failures are
        /// only logged and the result is always true.
        /// </summary>
        public bool stop()
        {
            if (Started)
            {
                // deinitQueues waits for pending events to be handled before the worker stops.
                if (false == deinitQueues())
                {
                    Logger.Error("StateEventManager.start() - Failed to deinit the queues.");
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false only when not started or when the queue refuses the items. A null or empty
        /// list counts as success with nothing queued.
        /// </summary>
        public bool enqueue(List<LoggedEvent> loggedEvents)
        {
            if (false == this.Started)
            {
                Logger.Error("StateEventManager.enqueue() - Not started yet.");
                return false;
            }

            if (null == loggedEvents || 0 == loggedEvents.Count)
            {
                return true;
            }

            // The queue takes a List<object>, so the event references are copied into a new list.
            // The caller's list object is not kept.
            List<object> items = new List<object>(loggedEvents);
            if (false == m_QueueManager.enqueue(this.m_hQueue, items))
            {
                Logger.Error("StateEventManager.enqueue() - Failed to queue events.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes the queue deliver pending items now instead of waiting for a full batch. With wait
        /// set, it blocks up to waitTimeoutInMs for AllItemsFiredEvent. A timeout is only logged,
        /// and the method returns either way.
        /// </summary>
        public void fireAll(bool wait = false, int waitTimeoutInMs = Constants.FIRE_ALL_TIMEOUT)
        {
            if (false == this.Started)
            {
                Logger.Error("StateEventManager.fireAll() - Not started yet.");
                return;
            }

            // Nothing is delivered and no wait happens when not started; the early return above
            // covers that.
            m_QueueManager.fireAll();

            if (wait)
            {
                // WaitOne returns false when the timeout passes before the event is set.
                if (false == m_QueueManager.AllItemsFiredEvent.WaitOne(waitTimeoutInMs))
                {
                    Logger.Error("StateEventManager.fireAll() - Wait failed.");
                }
            }
        }

        /* Private Methods */
        private bool initQueues(uint eventProcessBatchSize)
        {
            // The queue must exist before the manager starts, because the handler it registers is
            // called with this handle.
            m_hQueue = m_QueueManager.createQueue(eventProcessBatchSize);
            if (null == m_hQueue)
            {
                Logger.Error("StateEventManager.initQueues() - Failed to create the logged event queue.");
                return false;
            }

            // loggedEventHandler becomes the callback that receives each batch on the named worker
            // thread.
            if (false == m_QueueManager.start(
                    EVENT_QUEUE_HANDLER_THREAD_NAME,
                    this.loggedEventHandler,
                    2000))
            {
                Logger.Error("StateEventManager.initQueues() - Failed to start the queue manager.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fires all pending items and waits up to FIRE_ALL_TIMEOUT before stopping the manager, so
        /// events already queued are still turned into state changes. Failures are logged and the
        /// result is always true.
        /// </summary>
        private bool deinitQueues()
        {
            if (null != m_QueueManager)
            {
                m_QueueManager.fireAll();
                if (false == m_QueueManager.AllItemsFiredEvent.WaitOne(Constants.FIRE_ALL_TIMEOUT))
                {
                    Logger.Error("StateEventManager.deinitQueues() - Timed out waiting for all queued events to be fired.");
                }
            }

            // Runs even after a timed-out wait, so events still pending at that point are not
            // waited for.
            if (false == m_QueueManager.stop())
            {
                Logger.Error("StateEventManager.deinitQueues() - Failed to stop the queue manager.");
            }

            return true;
        }

        /// <summary>
        /// Runs on the queue worker thread for each delivered batch. The order matters: filtering
        /// comes first so every remaining item is a LoggedEvent with a device; live properties are
        /// refreshed before event devices; state changes are derived from the refreshed devices and
        /// then fired.
        /// </summary>
        private void loggedEventHandler(QueueHandle hQueue, List<object> items)
        {
            if (null == items || 0 == items.Count)
            {
                return;
            }

            if (null == hQueue)
            {
                Logger.Error("StateEventManager.loggedEventHandler() - Null queue handle.");
                return;
            }

            // Removes items in place, so the steps below see only LoggedEvent objects that have a
            // device and a device type.
            stripOutEventsWithNoHardware(items);
            if (0 == items.Count)
            {
                return;
            }

            Logger.Debug(
                "StateEventManager.loggedEventHandler() - Processing {0} logged events.",
                items.Count);

            DateTime startTime = DateTime.Now;

            // A failure here is only logged. Processing continues with whatever devices were added
            // to the set before the failure.
            if (false == distillListToUniqueDevices(items, m_InstanceSet))
            {
                Logger.Error("StateEventManager.loggedEventHandler() - Failed to distill list of instance ids.");
            }

            // Update live properties if necessary:
            if (0 < m_InstanceSet.Count)
            {
                // Event devices are refreshed only after the live refresh succeeds. If that second
                // refresh fails, the whole batch is dropped. When no device is due for a live
                // refresh, neither refresh runs and the events keep the devices they arrived with.
                if (processLiveProperties(m_InstanceSet))
                {
                    // Update logged event devices:
                    if (false == refreshLoggedEventDevices(items))
                    {
                        Logger.Error("StateEventManager.loggedEventHandler() - Failed to refresh logged event devices. This is a fatal error that stops processing of the current batch of events.");
                        return;
                    }
                }
                else
                {
                    // After a failed live refresh, states are still derived from the devices as
                    // they are.
                    Logger.Error("StateEventManager.loggedEventHandler() - Failed to process live properties. State events could be fired with incorrect device states.");
                }
            }

            // Process events for state changes:
            processEventsForStateChanges(items, m_StateChangeEvents, m_PropagatedStateChangeEvents);
            // Both lists were cleared and refilled by the previous call, so only this batch's
            // states and events are fired.
            fireStateEvents(m_StateChangeEvents, m_PropagatedStateChangeEvents);

            DateTime endTime = DateTime.Now;
            // The count includes both lists after firing.
            Logger.Info("StateEventManager.loggedEventHandler() - Time to process {0} state change events = {1} (ms).",
                m_StateChangeEvents.Count + m_PropagatedStateChangeEvents.Count,
                endTime.Subtract(startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift items that are still to be visited. For
        /// example, with [A without device, B], index 1 keeps B and index 0 removes A.
        /// </summary>
        private void stripOutEventsWithNoHardware(List<object> items)
        {
            if (null == items)
            {
                Logger.Error("StateEventManager.stripOutEventsWithNoHardware() - Invalid args.");
                return;
            }

            LoggedEvent loggedEvent = null;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                loggedEvent = items[i] as LoggedEvent;
                if (null == loggedEvent)
                {
                    Logger.Error(
                        "StateEventManager.stripOutEventsWithNoHardware() - Unexpected type of object = {0}",
                        null == items[i] ? "null" : items[i].GetType().ToString());
                    items.RemoveAt(i);
                    continue;
                }

                // An event is also dropped when Device is set but its DeviceType is None.
                if (null == loggedEvent.Device || LoggedEvent.TDeviceType.None == loggedEvent.DeviceType)
                {
                    Logger.Trace(
                        "StateEventManager.stripOutEventsWithNoHardware() - Will not process event as a state-change event because there's no associated hardware. Event = {0}",
                        loggedEvent);
                    items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Clears the set first so that devices from the previous batch are not carried over. Only
        /// devices due for a live refresh are added, with panels and readers expanded by
        /// distillDevice. Any exception stops the loop and returns false, leaving a partly filled
        /// set.
        /// </summary>
        private bool distillListToUniqueDevices(
            List<object> items,
            HashSet<BaseDataObject> instances)
        {
            if (null == instances)
            {
                Logger.Error("StateEventManager.distillListToUniqueDevices() - Null instance id list.");
                return false;
            }

            instances.Clear();
            if (null == items || 0 == items.Count)
            {
                return true;
            }

            try
            {
                // The foreach casts each item to LoggedEvent. A non-LoggedEvent item would throw
                // InvalidCastException, which the catch below handles.
                foreach (LoggedEvent loggedEvent in items)
                {
                    if (null == loggedEvent)
                    {
                        Logger.Error("StateEventManager.distillListToUniqueDevices() - Null event.");
                        continue;
                    }

                    if (null == loggedEvent.Device)
                    {
                        Logger.Error(
                            "StateEventManager.distillListToUniqueDevices() - Null device in logged event = {0}",
                            loggedEvent.ToString());
                        continue;
                    }

                    // Devices whose update interval has not elapsed are left out, so their live
                    // properties are not refreshed this batch.
                    if (shouldUpdateDeviceLiveProperties(loggedEvent.Device))
                    {
                        if(false == distillDevice(loggedEvent.Device, instances))
                        {
                            Logger.Error(
                                "StateEventManager.distillListToUniqueDevices() - Failed to distill device = {0}",
                                loggedEvent.Device.InstanceId);
                            continue;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "StateEventManager.distillListToUniqueDevices()");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null gives false. Otherwise the device itself decides, based on the configured interval
        /// in seconds.
        /// </summary>
        private bool shouldUpdateDeviceLiveProperties(BaseDataObject device)
        {
            if (null == device)
            {
                return false;
            }

            // Return true if it is time to update the live properties:
            bool isTimeToUpdate = device.shouldUpdateLiveProperties(this.m_LivePropertyUpdateIntervalInSec);
            Logger.Trace(
                "StateEventManager.shouldUpdateDeviceLiveProperties() - It is {0}time to update live properties for device = {1}",
                isTimeToUpdate ? "" : "not yet ",
                device.InstanceId);

            return isTimeToUpdate;
        }

        /// <summary>
        /// Returns false only for a null device. A panel is expanded into itself and its children.
        /// A reader is replaced by its door when one is found, otherwise it is added itself. Any
        /// other device is added as is.
        /// </summary>
        private bool distillDevice(
            BaseDataObject device,
            HashSet<BaseDataObject> instances)
        {
            if (null == device)
            {
                Logger.Error("StateEventManager.distillDevice() - Null device.");
                return false;
            }

            if (device is Panel)
            {
                return distillPanel(device as Panel, instances);
            }

            if (device is Reader) // For readers, use the door instead:
            {
                Reader reader = (Reader)device;
                Door door = null;
                Reader _unused;
                // The door is found by panel id and reader id. The second out value is not used.
                if (m_DataConduit.getDoorForReader(reader.PanelId, reader.ReaderId, out door, out _unused) && null != door)
                {
                    instances.Add(door);
                }
                else
                {
                    Logger.Error(
                        "StateEventManager.distillDevice() - Failed to get the door for reader = \"{0}\". Will add the reader by itself.",
                        reader.InstanceId);
                    instances.Add(reader);
                }
            }
            else
            {
                instances.Add(device);
            }

            return true;
        }

        /// <summary>
        /// Adds the panel and then sends each child through distillDevice. Input and output
        /// children are skipped, and a reader child adds its door. It returns true for any non-null
        /// panel, even when some children fail.
        /// </summary>
        private bool distillPanel(
            Panel panel,
            HashSet<BaseDataObject> instances)
        {
            if (null == panel)
            {
                Logger.Error("StateEventManager.distillPanel() - Null panel.");
                return false;
            }

            instances.Add(panel);

            List<BaseDataObject> children = m_DataConduit.getPanelDevices(panel.PanelId);
            foreach (BaseDataObject childDevice in children)
            {
                if(childDevice is Input || childDevice is Output)
                {
                    continue;
                }

                if (false == distillDevice(childDevice, instances))
                {
                    Logger.Error(
                        "StateEventManager.distillPanel() - Failed to distill child device = {0}.",
                        childDevice.InstanceId);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the set into a list because refreshInstances takes a List. It passes true here,
        /// whereas refreshLoggedEventDevices passes false. An empty or null set counts as success
        /// without a call.
        /// </summary>
        private bool processLiveProperties(HashSet<BaseDataObject> instances )
        {
            if (null == instances || 0 == instances.Count)
            {
                return true;
            }

            m_Instances.Clear();
            m_Instances.AddRange(instances);

            bool success = m_DataConduit.refreshInstances(m_Instances, true);
            if (false == success)
            {
                Logger.Error("StateEventManager.processLiveProperties() - Failed to refresh instances.");
            }

            return success;
        }

        /// <summary>
        /// Builds one list entry per event, in item order and with duplicates kept, then refreshes
        /// the list. Each refreshed entry is written back to the event at the same index. For
        /// example, with three events where two name the same door, the list has three entries and
        /// event i receives m_Instances[i]. Any null event or device makes the whole step return
        /// false.
        /// </summary>
        private bool refreshLoggedEventDevices(List<object> items)
        {
            try
            {
                m_Instances.Clear();
                foreach (LoggedEvent loggedEvent in items)
                {
                    if (null == loggedEvent)
                    {
                        Logger.Error("StateEventManager.refreshLoggedEventDevices() - Null event.");
                        return false;
                    }

                    if (null == loggedEvent.Device)
                    {
                        Logger.Error(
                            "StateEventManager.refreshLoggedEventDevices() - Null device in logged event = {0}",
                            loggedEvent.ToString());
                        return false;
                    }

                    m_Instances.Add(loggedEvent.Device);
                }

                if (false == m_DataConduit.refreshInstances(m_Instances, false))
                {
                    Logger.Error("StateEventManager.refreshLoggedEventDevices() - Failed to refresh event devices.");
                    return false;
                }

                // The write-back below pairs entries by index, which only holds when
                // refreshInstances left the list length unchanged.
                if (m_Instances.Count != items.Count)
                {
                    Logger.Error("StateEventManager.refreshLoggedEventDevices() - Incorrect instance count returned from DataConduit.refreshInstances().");
                    return false;
                }

                for(int i = 0; i < items.Count; i++)
                {
                    LoggedEvent loggedEvent = (LoggedEvent)items[i];
                    loggedEvent.Device = m_Instances[i];                    
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "StateEventManager.refreshLoggedEventDevices()");
                return false;
            }
        }

        /// <summary>
        /// Clears both output lists so that each batch fires only its own results. Access-granted
        /// and access-denied events add only State values. Every other type can add both states and
        /// propagated events. An exception stops the loop but keeps what was collected, and the
        /// caller still fires it.
        /// </summary>
        private void processEventsForStateChanges(
            List<Object> items,
            List<State> stateChangeEvents,
            List<BaseEvent> propagatedStateChangeEvents)
        {
            if (null == items || 0 == items.Count)
            {
                return;
            }

            if (null == stateChangeEvents || null == propagatedStateChangeEvents)
            {
                Logger.Error("StateEventManager.processEventsForStateChanges() - Invalid args.");
                return;
            }

            stateChangeEvents.Clear();
            propagatedStateChangeEvents.Clear();

            try
            {
                foreach (LoggedEvent loggedEvent in items)
                {
                    if (null == loggedEvent)
                    {
                        Logger.Error("StateEventManager.processEventsForStateChanges() - Null logged event.");
                        continue;
                    }

                    if (null == loggedEvent.Device)
                    {
                        // Events without a device add nothing here.
                        continue;
                    }

                    switch (loggedEvent.Type)
                    {
                        case LoggedEvent.TEventType.AccessGranted:
                        case LoggedEvent.TEventType.AccessDenied:
                            {
                                handleAccessEventStateChanges(loggedEvent, stateChangeEvents);
                                break;
                            }
                        default:
                            {
                                handleLoggedEventStateChanges(loggedEvent, stateChangeEvents, propagatedStateChangeEvents);
                                break;
                            }
                    }                    
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "StateEventManager.processEventsForStateChanges()");
            }
        }

        /// <summary>
        /// Sends propagated events and states as separate batches, each only when the MIP manager
        /// handles that kind and the list is not empty. Only the events are sorted; the states keep
        /// the order they were added in.
        /// </summary>
        private void fireStateEvents(List<State> stateChangeEvents, List<BaseEvent> propagatedStateChangeEvents)
        {
            if (null == stateChangeEvents || null == propagatedStateChangeEvents)
            {
                Logger.Error("StateEventManager.fireStateEvents() - Invalid args.");
                return;
            }

            if (m_EventsToMipManager.handlingEvents && propagatedStateChangeEvents != null && 0 < propagatedStateChangeEvents.Count)
            {
                // Sorts by TimeOccurred, so propagated events from different logged events are
                // interleaved by time. The 1 ms steps added in handleLoggedEventStateChanges keep
                // each event's own chain in order. List.Sort is not stable, so events with equal
                // timestamps may change order.
                propagatedStateChangeEvents.Sort((BaseEvent x, BaseEvent y) => { return x.TimeOccurred.CompareTo(y.TimeOccurred); });
                PrintUtils.dumpEvents("StateEventManager.fireStateEvents", "Processing", true, propagatedStateChangeEvents);
                m_EventsToMipManager.enqueue(propagatedStateChangeEvents);
            }

            if (m_EventsToMipManager.handlingStateChanges && stateChangeEvents != null && 0 < stateChangeEvents.Count)
            {
                PrintUtils.dumpStates("StateEventManager.fireStateEvents", "Processing", stateChangeEvents);
                m_EventsToMipManager.enqueue(stateChangeEvents);
            }
        }

        /// <summary>
        /// Needs the event's Device to be a Reader and its Door to be set. A granted event shows
        /// the door opening and closing unless its event type forbids door animation. A denied
        /// event adds the current states of the door and the reader, as looked up from the data
        /// conduit.
        /// </summary>
        private void handleAccessEventStateChanges(
            LoggedEvent loggedEvent,
            List<State> states)
        {
            if (null == states)
            {
                Logger.Error("fireStateEvents.handleAccessEventStateChanges() - Invalid args.");
                return;
            }

            if (false == m_EventsToMipManager.handlingStateChanges)
            {
                return;
            }

            Reader reader = loggedEvent.Device as Reader;
            Door door = loggedEvent.Door;
            if (null == reader || null == door)
            {
                Logger.Error("fireStateEvents.handleAccessEventStateChanges() - Null reader and/or door in access-related logged event.");
                return;
            }

            if (LoggedEvent.TEventType.AccessGranted == loggedEvent.Type)
            {
                // The first argument is a caller label passed along with the event.
                EventType eventType = m_EventHandler.getEventTypeForLoggedEvent("handleAccessEventStateChanges", loggedEvent);
                if (null == eventType)
                {
                    Logger.Debug("StateEventManager.handleAccessEventStateChanges() - Failed to get event type for logged event. Will assume that door animation applies.");
                }

                // A missing event type is treated the same as one that allows door animation.
                if (null == eventType || eventType.AllowDoorAnimation)
                {
                    fakeDoorOpenClose(door, reader, loggedEvent, states);
                }
                else
                {
                    Logger.Debug("StateEventManager.handleAccessEventStateChanges() - Event type \"{0}\" does not allow door animation.", eventType.Description);
                }
            }
            else // Alarm
            {
                // Reused list, cleared so that ids from an earlier event are not looked up again.
                // Door and reader are both non-null here, so both ids are requested.
                m_InstanceIdList.Clear();
                if (null != door)
                {
                    m_InstanceIdList.Add(door.Id);
                }
                if (null != reader)
                {
                    m_InstanceIdList.Add(reader.Id);
                }

                // States come back keyed by id. An id with no entry adds nothing for that device
                // and is only logged.
                Dictionary<String, State> _states = m_DataConduit.getStates(m_InstanceIdList);

                State state = null;
                if (null != door)
                {
                    if (_states.TryGetValue(door.Id, out state))
                    {
                        states.Add(state);
                    }
                    else
                    {
                        Logger.Error("StateEventManager.handleAccessEventStateChanges() - Failed to get state for door with id = \"{0}\".", door.Id);
                    }
                }

                if (null != reader)
                {
                    if (_states.TryGetValue(reader.Id, out state))
                    {
                        states.Add(state);
                    }
                    else
                    {
                        Logger.Error("StateEventManager.handleAccessEventStateChanges() - Failed to get state for reader with id = \"{0}\".", reader.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Adds an Open|Unlocked door state and its propagated states to the caller's list, so they
        /// are fired with the batch. A task then waits out the strike time and enqueues
        /// Closed|Locked plus propagation straight to the MIP manager. With a null loggedEvent, no
        /// batch fires the open states, so they are enqueued here.
        /// </summary>
        private void fakeDoorOpenClose(Door door, Reader reader, LoggedEvent loggedEvent, List<State> states)
        {
            if (null == door || null == reader)
            {
                Logger.Error("StateEventManager.fakeDoorOpenClose() - Invalid args.");
                return;
            }

            if (false == m_EventsToMipManager.handlingStateChanges)
            {
                Logger.Debug("StateEventManager.fakeDoorOpenClose() - Null state change delegate. Will not fire any state changes.");
                return;
            }

            // Taken before any work, so time already spent in this batch is subtracted from the
            // strike wait below.
            DateTime startTime = DateTime.Now;
            State doorState = new State(door.InstanceId, door, State.TValue.Open | State.TValue.Unlocked);
            states.Add(doorState);

            // Propagation goes from the door to its readers, adding each reader's state with the
            // same Open|Unlocked value.
            propagateStateChanges(door, doorState.Value, states);

            // There's no logged event in this case, we explicitly fired open state:
            if (null == loggedEvent)
            {
                if (states.Count > 0)
                {
                    m_EventsToMipManager.enqueue(states);
                }
            }

            // The close runs on a separate task, so the worker thread goes on to the next event
            // without waiting for the strike time.
            Task.Factory.StartNew(() =>
            {
                // Wait for strike time to elapse:
                if (null != reader)
                {
                    // Truncated to whole seconds, so anything under one second counts as zero.
                    int elapsedSeconds = (int)(DateTime.Now.Subtract(startTime).TotalSeconds);

                    // With an event, the time comes from getStrikeTime, which may be the extended
                    // strike time. Once at least one whole second has passed, the remaining time
                    // is taken from reader.StrikeTime instead. For example, with StrikeTime 5:
                    // elapsed 0 keeps the chosen value, elapsed 2 gives 3, and elapsed 7 gives 0.
                    int strikeTime = null != loggedEvent ? getStrikeTime(loggedEvent) : reader.StrikeTime;
                    if (elapsedSeconds > 0)
                    {
                        strikeTime = elapsedSeconds < reader.StrikeTime ? reader.StrikeTime - elapsedSeconds : 0;
                    }

                    // Thread.Sleep takes milliseconds, so the seconds are converted first.
                    Thread.Sleep(strikeTime * Constants.SECS_TO_MILLISECS);
                }

                // A new list is used because the caller's list is cleared and reused by the next
                // batch while this task may still be waiting.
                List<State> _states = new List<State>();
                State _doorState = new State(door.InstanceId, door, State.TValue.Closed | State.TValue.Locked);
                _states.Add(_doorState);

                propagateStateChanges(door, _doorState.Value, _states);

                if (0 < _states.Count)
                {
                    m_EventsToMipManager.enqueue(_states);
                }
            });
        }

        /// <summary>
        /// Adds the event device's own state, then any states propagated from it. Each propagated
        /// state is also wrapped as a PropagatedStatusChangeEvent. These events are built even when
        /// the MIP manager handles only one of the two kinds; fireStateEvents decides what is
        /// actually sent.
        /// </summary>
        private void handleLoggedEventStateChanges(
            LoggedEvent loggedEvent,
            List<State> states,
            List<BaseEvent> propagatedStateChanges)
        {
            if (null == states || null == propagatedStateChanges)
            {
                Logger.Error("StateEventManager.handleLoggedEventStateChanges() - Invalid args.");
                return;
            }

            // Nothing is built when the MIP manager takes neither state changes nor events.
            if (false == m_EventsToMipManager.handlingStateChanges && false == m_EventsToMipManager.handlingEvents)
            {
                return;
            }

            if (null == loggedEvent.Device)
            {
                Logger.Debug(
                    "StateEventManager.handleLoggedEventStateChanges() - Logged event \"{0}\" with null device.Will not fire state changes or events.",
                    loggedEvent.Description);
                return;
            }

            // Returns null when the event maps to no state for its device. The event is then
            // skipped apart from the reader-to-door retry below.
            State state = loggedEvent.getDeviceState(false);
            // If a reader event has no state of its own and has a door, the door's state is tried
            // instead. This also changes the event's Device to the door, so propagation below
            // starts from the door.
            if (null == state && LoggedEvent.TDeviceType.Reader == loggedEvent.DeviceType && null != loggedEvent.Door)
            {
                loggedEvent.Device = loggedEvent.Door; // Try to get a state for the Door:                
                state = loggedEvent.getDeviceState(false);
            }

            if (null == state)
            {
                Logger.Debug(
                    "StateEventManager.handleLoggedEventStateChanges() - Failed to get state for logged event \"{0}\" for Device = \"{1}\", event type = {2}, event subtype = {3}. Will not fire state changes or events.",
                    loggedEvent.Description,
                    loggedEvent.Device.InstanceId,
                    loggedEvent.Type,
                    loggedEvent.SubType);
                return;
            }

            // The device's own state goes in first, so it comes before its propagated states in
            // the batch.
            states.Add(state);

            // Try to propagate state changes to related devices:
            m_PropagateStateChanges.Clear();
            // Starts from loggedEvent.Device, which the retry above may have switched to the door.
            propagateStateChanges(loggedEvent.Device, state.Value, m_PropagateStateChanges);

            // Fire state changes, if any, to upper layer:
            if (m_PropagateStateChanges.Count > 0)
            {
                // State changes:
                states.AddRange(m_PropagateStateChanges);

                // As events: This is essentially just updating the time of the state change to the time of the original
                //            state change.
                PropagatedStatusChangeEvent evt = null;
                double i = 1.0; // Used to increment time stamp (in ms) to preserve state change order
                foreach (State _state in m_PropagateStateChanges)
                {
                    // Each propagated state gets the event time plus 1, 2, 3 ms and so on. For
                    // example, three propagated states from an event at time T are stamped T+1,
                    // T+2 and T+3 ms.
                    evt = new PropagatedStatusChangeEvent();
                    evt.TimeOccurred = loggedEvent.TimeOccurred.AddMilliseconds(i++); // Push time out to preserve order.
                    // Device, panel id and device id are all taken from the propagated state's
                    // instance.
                    evt.Device = _state.getInstance();
                    evt.DeviceState = _state;
                    evt.PanelId = _state.getInstancePanelId();
                    evt.DeviceId = _state.getInstanceDeviceId();
                    propagatedStateChanges.Add(evt);
                }
            }
        }

        /// <summary>
        /// Dispatches on the concrete device type. Door and reader calls pass false for adding
        /// their own state, because the caller has already added it. They pass true for spreading
        /// to the related reader or door. Other types are logged and nothing is added. When
        /// propagation is disabled, nothing is added.
        /// </summary>
        private void propagateStateChanges(
            BaseDataObject dataObj,
            State.TValue stateValue,
            List<State> states)
        {
            if (false == m_DoPropagateEvents)
            {
                return;
            }

            if (dataObj is Panel)
            {
                propagatePanelStateChange(m_DataConduit, (Panel)dataObj, stateValue, states);
            }
            else if (dataObj is Reader)
            {
                propagateReaderStateChange(m_DataConduit, (Reader)dataObj, stateValue, false, true, states);
            }
            else if (dataObj is Door)
            {
                propagateDoorStateChange(m_DataConduit, (Door)dataObj, stateValue, false, true, states);
            }
            else if (dataObj is IoControlModule)
            {
                propagateIoControlModuleStateChange(m_DataConduit, (IoControlModule)dataObj, stateValue, false, states);
            }
            else if (dataObj is Input)
            {
                propagateInputStateChange(m_DataConduit,(Input)dataObj, stateValue, false, states);
            }
            else if (dataObj is Output)
            {
                propagateOutputStateChange(m_DataConduit, (Output)dataObj, stateValue, false, states);
            }
            else
            {
                Logger.Error(
                    "StateEventManager.propagateStateChanges() - Unexpected object type = \"{0}\".",
                    dataObj);
            }
        }

        /// <summary>
        /// Lists all devices on the panel. Online adds their current states. Offline or
        /// PowerFailure marks each door and IO module Offline, together with their dependents;
        /// readers are reached through each door's Readers. Any other value adds nothing.
        /// </summary>
        private void propagatePanelStateChange(
            DataConduit dataConduit,
            Panel panel,
            State.TValue panelStateValue,
            List<State> states)
        {
            if (null == panel || null == states)
            {
                Logger.Error("StateEventManager.propagatePanelStateChange() - Invalid args.");
                return;
            }

            List<BaseDataObject> dataObjects = dataConduit.getPanelDevices(panel.PanelId); // Get all devices: readers, IO module, etc.
            if (null == dataObjects || 0 == dataObjects.Count)
            {
                return;
            }

            // Online is tested first, so a value that has both Online and Offline bits takes the
            // online branch.
            if (0 != (panelStateValue & State.TValue.Online))
            {
                states.AddRange(getStatesForDevices(dataConduit, dataObjects));
            }
            else if (0 != (panelStateValue & State.TValue.Offline) ||
                     0 != (panelStateValue & State.TValue.PowerFailure))
            {
                foreach (BaseDataObject dataObj in dataObjects)
                {
                    if (dataObj is Door)
                    {
                        propagateDoorStateChange(dataConduit, (Door)dataObj, State.TValue.Offline, true, true, states);
                    }
                    else if (dataObj is IoControlModule)
                    {
                        propagateIoControlModuleStateChange(dataConduit, (IoControlModule)dataObj, State.TValue.Offline, true, states);
                    }
                }
            }
        }

        /// <summary>
        /// Optionally adds the door's own state, then gives each of the door's readers the same
        /// value. Readers are called with propagateToDoor false, so they do not come back to this
        /// door and recurse without end.
        /// </summary>
        private void propagateDoorStateChange(
            DataConduit dataConduit,
            Door door,
            State.TValue doorStateValue,
            bool addDoorState,
            bool propagateToReaders,
            List<State> states)
        {
            if (null == door || null == states)
            {
                Logger.Error("StateEventManager.propagateDoorStateChange() - Invalid args.");
                return;
            }

            if (addDoorState)
            {
                states.Add(new State(door.InstanceId, door, doorStateValue));
            }

            if (false == m_DoPropagateEvents)
            {
                return;
            }

            if (true == propagateToReaders)
            {
                // For example, a door marked Offline gives each reader an Offline state, and then
                // each reader's aux inputs and outputs an Offline state too.
                foreach (Reader reader in door.Readers) // Handle requests-to-exit and other aux inputs for other readers:
                {
                    propagateReaderStateChange(dataConduit, reader, doorStateValue, true, false, states);
                }
            }
        }

        /// <summary>
        /// Online adds the current states of the aux inputs, aux outputs and door. Offline or
        /// PowerFailure sets the door Locked or Unlocked from the reader's offline mode and marks
        /// the aux I/O Offline. Any other value is copied to the door. The door is involved only
        /// when propagateToDoor is set and the door is found.
        /// </summary>
        private void propagateReaderStateChange(
            DataConduit dataConduit,
            Reader reader,
            State.TValue readerStateValue,
            bool addReaderState,
            bool propagateToDoor,
            List<State> states)
        {
            if (null == reader || null == states)
            {
                Logger.Error("StateEventManager.propagateReaderStateChange() - Invalid args.");
                return;
            }

            if (addReaderState)
            {
                states.Add(new State(reader.InstanceId, reader, readerStateValue));
            }

            if (false == m_DoPropagateEvents)
            {
                return;
            }

            Door door = null;
            if (propagateToDoor)
            {
                Reader _unused;
                // A failed lookup is only logged. The door stays null, so the door steps below are
                // skipped and aux I/O is still handled.
                if (false == dataConduit.getDoorForReader(reader.PanelId, reader.ReaderId, out door, out _unused) || null == door)
                {
                    Logger.Error(
                        "StateEventManager.propagateReaderStateChange() - Failed to get door for reader with panelId = {0}, readerId = {1}.",
                        reader.PanelId,
                        reader.ReaderId);
                }
            }

            if ((readerStateValue & State.TValue.Online) != 0)
            {
                // Get states for all aux inputs and outputs:
                List<BaseDataObject> devices = new List<BaseDataObject>(reader.AuxInputs); // Handle requests-to-exit and other aux inputs for other readers:
                devices.AddRange(reader.AuxOutputs);
                if (propagateToDoor && null != door)
                {
                    devices.Add(door);
                }
                states.AddRange(getStatesForDevices(dataConduit, devices));
            }
            else if ((readerStateValue & State.TValue.Offline) != 0 ||
                     (readerStateValue & State.TValue.PowerFailure) != 0)
            {
                if (propagateToDoor && null != door)
                {
                    // A reader whose offline mode is Unlocked leaves its door Unlocked. Every
                    // other mode gives Locked.
                    Reader.TReaderMode offlineMode = reader.OfflineMode;
                    if (Reader.TReaderMode.Unlocked == offlineMode)
                    {
                        states.Add(new State(door.InstanceId, door, State.TValue.Unlocked));
                    }
                    else
                    {
                        states.Add(new State(door.InstanceId, door, State.TValue.Locked));
                    }
                }

                foreach (Input auxInput in reader.AuxInputs)
                {
                    propagateInputStateChange(dataConduit, auxInput, State.TValue.Offline, true, states);
                }
                foreach (Output auxOutput in reader.AuxOutputs)
                {
                    propagateOutputStateChange(dataConduit, auxOutput, State.TValue.Offline, true, states);
                }
            }
            else
            {
                // Propagate state to door:
                if (propagateToDoor && null != door)
                {
                    // propagateToReaders is false, so the door does not pass the value back to its
                    // readers.
                    propagateDoorStateChange(dataConduit, door, readerStateValue, true, false, states);
                }
            }
        }

        /// <summary>
        /// Adds the input's state when asked. Inputs do not spread state any further.
        /// </summary>
        private void propagateInputStateChange(
            DataConduit dataConduit,
            Input input,
            State.TValue inputStateValue,
            bool addInputState,
            List<State> states)
        {
            if (null == input || null == states)
            {
                Logger.Error("StateEventManager.propagateInputStateChange() - Invalid args.");
                return;
            }

            if (addInputState)
            {
                states.Add(new State(input.InstanceId, input, inputStateValue));
            }
        }

        /// <summary>
        /// Adds the output's state when asked. Outputs do not spread state any further.
        /// </summary>
        private void propagateOutputStateChange(
            DataConduit dataConduit,
            Output output,
            State.TValue outputStateValue,
            bool addOutputState,
            List<State> states)
        {
            if (null == output || null == states)
            {
                Logger.Error("StateEventManager.propagateOutputStateChange() - Invalid args.");
                return;
            }

            if (addOutputState)
            {
                states.Add(new State(output.InstanceId, output, outputStateValue));
            }
        }

        /// <summary>
        /// Follows the reader's pattern without a door. Online adds the current states of the
        /// module's inputs and outputs. Offline or PowerFailure marks each of them Offline. Other
        /// values add only the module's own state, if requested.
        /// </summary>
        private void propagateIoControlModuleStateChange(
           DataConduit dataConduit,
           IoControlModule ioControlModule,
           State.TValue ioControlModuleStateValue,
           bool addIoControlModuleState,
           List<State> states)
        {
            if (null == ioControlModule || null == states)
            {
                Logger.Error("StateEventManager.propagateIoControlModuleStateChange() - Invalid args.");
                return;
            }

            if (addIoControlModuleState)
            {
                states.Add(new State(ioControlModule.InstanceId, ioControlModule, ioControlModuleStateValue));
            }

            if (false == m_DoPropagateEvents)
            {
                return;
            }

            // Online is tested before Offline and PowerFailure, so it wins when several bits are
            // set.
            if ((ioControlModuleStateValue & State.TValue.Online) != 0)
            {
                List<BaseDataObject> devices = new List<BaseDataObject>(ioControlModule.Inputs);
                devices.AddRange(ioControlModule.Outputs);
                
                states.AddRange(getStatesForDevices(dataConduit, devices));
            }
            else if ((ioControlModuleStateValue & State.TValue.Offline) != 0 ||
                     (ioControlModuleStateValue & State.TValue.PowerFailure) != 0)
            {
                foreach (Input input in ioControlModule.Inputs)
                {
                    propagateInputStateChange(dataConduit, input, State.TValue.Offline, true, states);
                }
                foreach (Output output in ioControlModule.Outputs)
                {
                    propagateOutputStateChange(dataConduit, output, State.TValue.Offline, true, states);
                }
            }

        }

        /// <summary>
        /// Returns 0 unless the event is a reader event with a Reader device. With a positive
        /// BadgeId, it finds the holder's badge whose BadgeNum matches. That badge's
        /// ExtendedStrikeHeldTimes picks ExtendedStrikeTime, otherwise StrikeTime. A missing holder
        /// or badge falls back to StrikeTime.
        /// </summary>
        private int getStrikeTime(LoggedEvent loggedEvent)
        {
            if (null == loggedEvent)
            {
                Logger.Error("StateEventManager.getStrikeTime() - Null event.");
                return 0;
            }

            // Sanity check:
            if (LoggedEvent.TDeviceType.Reader != loggedEvent.DeviceType || null == loggedEvent.Device || false == (loggedEvent.Device is Reader))
            {
                Logger.Error("StateEventManager.getStrikeTime() - No reader.");
                return 0;
            }

            Reader reader = (Reader)loggedEvent.Device;
            if (loggedEvent.BadgeId > 0)
            {
                Badge badge = null;
                // The first argument is a caller label. A null holder or an empty badge list
                // leaves badge null.
                CredentialHolder credentialHolder = m_DataConduit.getCredentialHolderForCardNumber("getStrikeTime", loggedEvent.BadgeId);
                if (null != credentialHolder && null != credentialHolder.Badges && 0 != credentialHolder.Badges.Count)
                {
                    foreach (Badge _badge in credentialHolder.Badges)
                    {
                        if (null == _badge)
                        {
                            Logger.Error("StateEventManager.getStrikeTime() - Null badge. Will continue processing other badges.");
                            continue;
                        }

                        if (_badge.BadgeNum == loggedEvent.BadgeId)
                        {
                            badge = _badge;
                            // Stops at the first matching badge, so later badges with the same
                            // number are ignored.
                            break;
                        }
                    }
                }

                if (null == badge)
                {
                    if (null != credentialHolder)
                    {
                        Logger.Error(
                            "StateEventManager.getStrikeTime() - Did not find badge with card number = {0} for credential holder = \"{1}\".",
                            loggedEvent.BadgeId,
                            credentialHolder.InstanceId);
                    }

                    return reader.StrikeTime;
                }

                if (false == badge.ExtendedStrikeHeldTimes)
                {
                    return reader.StrikeTime;
                }

                return reader.ExtendedStrikeTime;
            }

            return reader.StrikeTime;
        }

        /// <summary>
        /// All or nothing: returns the looked-up states only when one came back for every device,
        /// and otherwise an empty list. For example, with 3 devices and 2 states found, nothing is
        /// added. The result follows the dictionary's value order, not the device order.
        /// </summary>
        private List<State> getStatesForDevices(
            DataConduit dataConduit,
            List<BaseDataObject> devices)
        {
            if (null == devices || 0 == devices.Count)
            {
                return new List<State>();
            }

            List<string> instanceIds = new List<string>();
            foreach (BaseDataObject device in devices)
            {
                instanceIds.Add(device.InstanceId);
            }
            Dictionary<string, State> _states = dataConduit.getStates(instanceIds);
            if (null != _states && _states.Count == devices.Count)
            {
                return new List<State>(_states.Values);
            }
            Logger.Error("StateEventManager.getStatesForDevices() - Failed to get all device states.");
            return new List<State>();
        }
    }
}
