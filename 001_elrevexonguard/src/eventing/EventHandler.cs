/*
 * Bridges two sources of access-control activity into the two managers that pass events on. WMI
 * instance operation events for card holder and badge objects arrive on a callback thread and are
 * queued under a lock with a manual reset event. A background queue thread drains them in batches,
 * builds InstanceOperationEvent objects through DataConduit and enqueues them on the
 * EventsToMipManager. A second background thread keeps polling DataConduit for hardware logged
 * events after a moving timestamp, drops repeats and events whose type does not apply to the
 * device, and hands the rest to EventsToMipManager and StateEventManager. start builds all of
 * this, and stop undoes it in reverse: WMI first, then the threads, then the managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Management;
using Milestone.DotNet.Wmi;
using Milestone.DotNet.Logging;
using elrevex.onguard.data;

namespace elrevex.onguard.eventing
{
    public class EventHandler
    {
        /// <summary>
        /// Only the queue, its lock and the signal are created here; the managers, threads and WMI
        /// watcher are made in start, which is why stop checks those fields for null.
        /// </summary>
        public EventHandler()
        {
            m_ElrevexEventQueue = new Queue<EventArrivedEventArgs>();
            m_ElrevexEventQueueLock = new System.Object();
            // Starts unsignalled, so the queue thread blocks in WaitOne until receiveElrevexEvent
            // enqueues the first event.
            m_ElrevexEventQueueDataAvailEvent = new ManualResetEvent(false);
        }

        #region Functions
        
        /// <summary>
        /// Returns the value in effect after start applied the properties; before that it is the
        /// field initializer default.
        /// </summary>
        public uint EventProcessBatchSize
        {
            get { return m_EventProcessBatchSize; }
        }

        public uint LivePropertyUpdateIntervalInSec
        {
            get { return m_LivePropertyUpdateIntervalInSec; }
        }

        /// <summary>
        /// Order matters here. The properties are applied before the managers are created, so both
        /// get the configured batch size and interval. Both managers exist before the queue thread
        /// starts and before the WMI watcher is attached, because the thread and the callback call
        /// into them. The logged event watcher starts last, and only after WMI registration has
        /// succeeded. The method returns false only when registration fails, after stop has torn
        /// down what was already built.
        /// </summary>
        public bool start(LoggedEventFiredDelegate loggedEventDel, EventFiredDelegate eventDel, StateChangedDelegate stateDel, InstanceChangedDelegate instanceDel, Dictionary<string, object> properties)
        {
            // With every delegate null nothing is started: no managers, no threads and no WMI
            // watcher. The call still reports success, and a later stop finds nothing to undo.
            if (loggedEventDel == null && eventDel == null && stateDel == null && instanceDel == null)
            {
                Logger.Warn("EventHandler.start() - All delegates were null. No events, state changes, or credential holder changes will be processed.");
                return true;
            }

            setEventProcessingValues(properties);

            m_EventsToMipManager = new EventsToMipManager();
            m_EventsToMipManager.start(loggedEventDel, eventDel, stateDel, instanceDel, m_EventProcessBatchSize);

            m_StateEventManager = new StateEventManager();
            // StateEventManager is given this handler and the EventsToMipManager, so it has to be
            // created after that manager.
            m_StateEventManager.start(this, m_EventsToMipManager, m_EventProcessBatchSize, m_LivePropertyUpdateIntervalInSec, m_DoPropagateEvents);

            // The queue thread is started before the watcher is attached, so it is already waiting
            // when the first notification is enqueued.
            startQueueHandlerThread();

            if (!registerForWmiEvents())
            {
                Logger.Error("EventHandler.start() - Failed to register for WMI events.");
                // stop also aborts the queue thread and stops both managers started above. The
                // logged event watcher thread has not been started on this call, so its stop
                // returns early because the field is null or the thread is not alive.
                stop();
                return false;
            }

            startLoggedEventWatcherThread();

            return true;
        }

        /// <summary>
        /// Teardown runs in reverse dependency order. It detaches from WMI first so no more events
        /// are queued, then aborts both threads so nothing calls the managers, then stops and
        /// releases the managers. The result reflects only the WMI unregistration; thread and
        /// manager shutdown never change it. It can be called after start returned early, since
        /// every step checks for null or a dead thread.
        /// </summary>
        public bool stop()
        {
            bool success = unregisterForWmiEvents();
            if (!success)
            {
                Logger.Error("EventHandler.stop() - Failed to unregister for WMI events.");
            }

            stopQueueHandlerThread();
            stopLoggedEventWatcherThread();

            if (m_StateEventManager != null)
            {
                m_StateEventManager.stop();
                m_StateEventManager = null;
            }

            if (m_EventsToMipManager != null)
            {
                m_EventsToMipManager.stop();
                m_EventsToMipManager = null;
            }

            return success;
        }

        /// <summary>
        /// Fills the out values in order: first class name and target instance, then the timestamp,
        /// then, for software events, the operation, previous instance and instance type. On a
        /// failure it returns false, and the outs not yet reached keep the defaults set first (null
        /// objects, DateTime.MinValue, Add, CardHolder). For a hardware event the method stops
        /// after the timestamp. Operation and instance type then always come back as Add and
        /// CardHolder, and the target instance is the event object itself.
        /// </summary>
        internal bool getEventArgAttributes(string fnName, bool isSoftwareEvent, EventArrivedEventArgs eventArgs, out string eventClass,
                                            out ManagementBaseObject targetInstance, out DateTime eventTimestamp,
                                            out ManagementBaseObject previousInstance, out InstanceOperationEvent.TOperation operation,
                                            out InstanceOperationEvent.TInstanceType instanceType)
        {
            eventClass = null;
            targetInstance = null;
            previousInstance = null;
            eventTimestamp = DateTime.MinValue;
            operation = InstanceOperationEvent.TOperation.Add;
            instanceType = InstanceOperationEvent.TInstanceType.CardHolder;            

            // fnName only prefixes log lines; a blank one is replaced so the messages still name a
            // caller.
            if (String.IsNullOrWhiteSpace(fnName))
            {
                fnName = "EventHandler.getEventArgAttributes";
            }

            // Extract the event class name and target instance.
            if (!getEventClassNameAndTargetInstance(fnName, eventArgs, isSoftwareEvent, out eventClass, out targetInstance))
            {
                return false;
            }

            // Get the time at which the event occurred.
            getEventTimestamp(fnName, eventArgs, out eventTimestamp);

            // Hardware events have no TargetInstance or PreviousInstance wrapper, so the instance
            // operation fields do not apply to them.
            if (!isSoftwareEvent)
            {
                return true;
            }

            // Get event info which is related to the type of event that occurred.
            if (!getEventInfoRelatedToTypeOfEvent(eventClass, eventArgs, out operation, out previousInstance))
            {
                return false;
            }

            // Get the type of instance that created the event.
            if (!getInstanceTypeFromEvent(targetInstance.ClassPath.ClassName, out instanceType))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Classifies an event by its own WMI class, compared case-insensitively against three
        /// fixed class names. A blank class name is logged and treated as not hardware. For
        /// example, "lnl_accessevent" counts as hardware, while "__InstanceCreationEvent" does not.
        /// </summary>
        internal bool determineIfHardwareEvent(EventArrivedEventArgs eventArgs)
        {
            string eventClass = eventArgs.NewEvent.ClassPath.ClassName;
            if (String.IsNullOrWhiteSpace(eventClass))
            {
                Logger.Error("EventHandler.determineIfHardwareEvent() - Null or empty event class.");
                return false;
            }

            bool isHardwareEvent = (String.Compare(eventClass, "Lnl_AccessEvent", StringComparison.InvariantCultureIgnoreCase) == 0) ||
                                   (String.Compare(eventClass, "Lnl_StatusChangeEvent", StringComparison.InvariantCultureIgnoreCase) == 0) ||
                                   (String.Compare(eventClass, "Lnl_OtherSecurityEvent", StringComparison.InvariantCultureIgnoreCase) == 0);

            Logger.Debug("EventHandler.determineIfHardwareEvent() - The event class \"{0}\" is {1}considered a hardware event.", eventClass, (isHardwareEvent ? "" : "not "));

            return isHardwareEvent;
        }

        /// <summary>
        /// Builds the readable description stored on an InstanceOperationEvent by joining an
        /// instance word and an operation verb; for example, Badge with Modify gives "Badge
        /// modified.". For any enum value outside the listed cases it logs and returns null.
        /// </summary>
        internal string getEventDescrFromOperationAndInstanceType(InstanceOperationEvent.TOperation operation, InstanceOperationEvent.TInstanceType instanceType)
        {
            string opDescr = null;
            string instanceDescr = null;

            switch (operation)
            {
                case InstanceOperationEvent.TOperation.Add: opDescr = "added"; break;
                case InstanceOperationEvent.TOperation.Modify: opDescr = "modified";  break;
                case InstanceOperationEvent.TOperation.Delete: opDescr = "deleted"; break;
                default:
                {
                    Logger.Error("EventHandler.getEventDescrFromOperationAndInstanceType() - Unexpected operation = \"{0}\".", operation);
                    return null;
                }
            }

            switch (instanceType)
            {
                case InstanceOperationEvent.TInstanceType.CardHolder: instanceDescr = "Card holder"; break;
                case InstanceOperationEvent.TInstanceType.Badge: instanceDescr = "Badge"; break;
                case InstanceOperationEvent.TInstanceType.Reader: instanceDescr = "Reader"; break;
                default:
                {
                    Logger.Error("EventHandler.getEventDescrFromOperationAndInstanceType() - Unexpected instance type = \"{0}\".", instanceType);
                    return null;
                }
            }

            return String.Format("{0} {1}.", instanceDescr, opDescr);
        }

        /// <summary>
        /// Looks up the event type for a logged event's type and subtype pair. The shared
        /// m_EventTypeMapKey is overwritten and reused as the key instead of allocating one per
        /// call. The map must be non-null; loggedEventForHardware checks this before it calls here.
        /// </summary>
        internal EventType getEventTypeForLoggedEvent(string fnName, LoggedEvent loggedEvent)
        {
            // Type is an enum on LoggedEvent but an int on the key, hence the cast.
            m_EventTypeMapKey.Type = (int)loggedEvent.Type;
            m_EventTypeMapKey.SubType = loggedEvent.SubType;

            EventType eventType = null;
            // TryGetValue sets eventType to null on a miss, so the second test adds nothing. A hit
            // returns its stored value, even a null one, without the warning.
            if (m_EventTypeMap.TryGetValue(m_EventTypeMapKey, out eventType) || eventType != null)
            {
                return eventType;
            }

            Logger.Warn("EventHandler.{0}() - No event type for type = {1}, subType = {2}.", fnName, m_EventTypeMapKey.Type, m_EventTypeMapKey.SubType);
            return null;
        }
        #endregion Functions

        #region Helper Functions

        /// <summary>
        /// Each recognised key overrides one setting. The cast is an unboxing, so the stored object
        /// must be exactly the target type: a boxed uint for the batch size and the two intervals,
        /// and a boxed bool for the two flags. For example, a boxed int 50 under
        /// "EventProcessBatchSize" throws InvalidCastException, and the default constant is used
        /// instead. A null value throws and falls back the same way. Absent keys leave a field at
        /// its current value, and a null dictionary leaves all five unchanged.
        /// </summary>
        private void setEventProcessingValues(Dictionary<string, object> properties)
        {
            if (properties != null)
            {
                object propVal = null;
                if (properties.TryGetValue("EventProcessBatchSize", out propVal))
                {
                    try
                    {
                        m_EventProcessBatchSize = (uint)propVal;
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "EventHandler.setEventProcessingValues() - Failed to read batch size property value. Will use default value.");
                        m_EventProcessBatchSize = Constants.EVENT_PROCESS_BATCH_SIZE_DEFAULT;
                    }
                }

                if (properties.TryGetValue("EventProcessSleepInterval", out propVal))
                {
                    try
                    {
                        // Both worker threads pass this value to Thread.Sleep after a cast to int,
                        // so it is read as milliseconds.
                        m_EventProcessSleepInterval = (uint)propVal;
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "EventHandler.setEventProcessingValues() - Failed to read batch sleep interval property value. Will use default value.");
                        m_EventProcessSleepInterval = Constants.EVENT_PROCESS_SLEEP_INTERVAL_DEFAULT;
                    }
                }

                if (properties.TryGetValue("DoEventPropagation", out propVal))
                {
                    try
                    {
                        // Used only when it is passed to StateEventManager.start and in the
                        // summary log line below.
                        m_DoPropagateEvents = (bool)propVal;
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "EventHandler.setEventProcessingValues() - Failed to read event propagation property value. Will use default value.");
                        m_DoPropagateEvents = true;
                    }
                }

                if (properties.TryGetValue("DoProcessStateChanges", out propVal))
                {
                    try
                    {
                        // fireLoggedEvents reads this on every batch to decide whether logged
                        // events also go to the StateEventManager.
                        m_DoProcessStateChanges = (bool)propVal;
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "EventHandler.setEventProcessingValues() - Failed to read state change processing property value. Will use default value.");
                        m_DoProcessStateChanges = true;
                    }
                }
                if (properties.TryGetValue("LivePropertyUpdateInterval", out propVal))
                {
                    try
                    {
                        // Stored, exposed through LivePropertyUpdateIntervalInSec and passed to
                        // StateEventManager.start; the log line below reports it in seconds.
                        m_LivePropertyUpdateIntervalInSec = (uint)propVal;
                    }
                    catch (Exception err)
                    {
                        Logger.Error(err, "EventHandler.setEventProcessingValues() - Failed to read live property update interval property value. Will use default value.");
                        m_LivePropertyUpdateIntervalInSec = Constants.LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT;
                    }
                }


            }

            // Logs the effective values, whether they came from the properties, from a fallback or
            // from the field initializers.
            Logger.Info("EventHandler.setEventProcessingValues() - Event batch size = {0}, event sleep interval = {1}, process state changes = {2}, propagate state changes = {3}, live property update interval = {4} seconds.",
                        m_EventProcessBatchSize, m_EventProcessSleepInterval, m_DoProcessStateChanges, m_DoPropagateEvents, m_LivePropertyUpdateIntervalInSec);
        }
        
        /// <summary>
        /// Only the card holder and badge query is registered; the watcher is kept in
        /// m_SwEventWatcher so unregisterForWmiEvents can find it.
        /// </summary>
        private bool registerForWmiEvents()
        {
            return registerForElrevexEvents("registerForWmiEvents", SOFTWARE, WMI_EVENT_QUERY_SOFTWARE_EVENTS, out m_SwEventWatcher);
        }
                
        private bool unregisterForWmiEvents()
        {
            return unregisterFromElrevexEvents("unregisterForWmiEvents", SOFTWARE, ref m_SwEventWatcher);
        }
        
        /// <summary>
        /// On success receiveElrevexEvent is attached to the new watcher. On failure the watcher is
        /// set to null, so unregisterFromElrevexEvents later treats it as nothing to undo.
        /// </summary>
        private bool registerForElrevexEvents(string fnName, string type, string eventQuery, out ManagementEventWatcher watcher)
        {
            bool success = WmiUtils.registerForEvents("ROOT\\OnGuard", eventQuery, out watcher);
            if (success)
            {
                watcher.EventArrived += new EventArrivedEventHandler(receiveElrevexEvent);
            }
            else
            {
                Logger.Error("EventHandler.{0}() - Failed to register for {1} events.", fnName, type);
                watcher = null;
            }
            return success;
        }

        /// <summary>
        /// A null watcher means nothing was registered, and this counts as success. Removing a
        /// freshly created delegate works because delegate equality compares target and method. The
        /// handler is detached first, so later notifications no longer reach the queue. The
        /// reference is cleared even when unregistering fails, so a second call returns true.
        /// </summary>
        private bool unregisterFromElrevexEvents(string fnName, string type, ref ManagementEventWatcher watcher)
        {
            if (watcher == null)
            {
                return true;
            }

            // Remove event handler.
            watcher.EventArrived -= new EventArrivedEventHandler(receiveElrevexEvent);

            // Unregister for WMI events.
            bool success = WmiUtils.unregisterForEvents(watcher);
            if (!success)
            {
                Logger.Error("EventHandler.{0}() - Failed to unregister for {1} events.", fnName, type);
            }

            watcher = null;
            return success;
        }

        /// <summary>
        /// Runs on the WMI notification thread and only writes a debug line and enqueues, both
        /// under m_ElrevexEventQueueLock. A null argument is dropped without being queued.
        /// </summary>
        private void receiveElrevexEvent(object sender, EventArrivedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            lock (m_ElrevexEventQueueLock)
            {
                // The event arguments do not contain much data and ManagementObject does not
                // seem to be threadsafe so we will put the link to the event on a queue and
                // do the rest of the work on the queue consumer thread.
                // This avoids the potential of getting a ComException/COMException caught on 
                // the COM event notification thread.
                try
                {
                    string msg = null;
                    // These ordinal, case-sensitive comparisons only choose the wording of the
                    // debug line; isInstanceModEvent later decides, ignoring case, whether the
                    // event is processed.
                    if ("__InstanceModificationEvent" == e.NewEvent.ClassPath.ClassName
                        || "__InstanceCreationEvent" == e.NewEvent.ClassPath.ClassName
                        || "__InstanceDeletionEvent" == e.NewEvent.ClassPath.ClassName)
                    {
                        ManagementBaseObject targetInstance = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;
                        if (targetInstance != null)
                        {
                            // Count + 1 reports the size the queue will have once this event is
                            // enqueued below.
                            msg = String.Format("EventHandler.receiveElrevexEvent() - Received __InstanceModificationEvent event for \"{0}\". Event queue size = {1}.", targetInstance.ClassPath.ClassName, (m_ElrevexEventQueue.Count + 1));
                        }
                        else
                        {
                            msg = String.Format("EventHandler.receiveElrevexEvent() - Received __InstanceModificationEvent event with no target instance. Event queue size = {0}.", (m_ElrevexEventQueue.Count + 1));
                        }
                    }
                    else
                    {
                        msg = String.Format("EventHandler.receiveElrevexEvent() - Received \"{0}\" event. Event queue size = {1}.", e.NewEvent.Properties["Description"].Value, (m_ElrevexEventQueue.Count + 1));
                    }
                    Logger.Debug(msg);
                }
                catch (Exception ex)
                {
                    // A failure while reading TargetInstance or Description only loses the log
                    // line; the event is still enqueued after the try.
                    Logger.Error(ex, "EventHandler.receiveElrevexEvent() - Logging debug message.");
                }

                // Enqueue and Set happen under the same lock the queue thread holds while it tests
                // Count and calls Reset. So an event cannot slip in between the emptiness check
                // and the reset and then sit in the queue with the signal cleared.
                m_ElrevexEventQueue.Enqueue(e);

                // Signal to the queue processor thread. This is a manual reset event, so it
                // will not get reset until the queue is flushed.
                m_ElrevexEventQueueDataAvailEvent.Set();
            }
        }        

        private void startQueueHandlerThread()
        {
            // Start the worker thread.
            m_ElrevexEventQueueThread = new Thread(new ParameterizedThreadStart(elrevexEventQueueThreadProc));
            // A background thread does not keep the process alive, so a missed stop does not block
            // exit.
            m_ElrevexEventQueueThread.IsBackground = true;
            m_ElrevexEventQueueThread.Name = ELREVEX_EVENT_QUEUE_HANDLER_THREAD_NAME;
            m_ElrevexEventQueueThread.Start(null);
        }
        
        /// <summary>
        /// Started last in start, and only after WMI registration succeeded.
        /// </summary>
        private void startLoggedEventWatcherThread()
        {
            // Start the worker thread.
            m_ElrevexLoggedEventWatcherThread = new Thread(new ParameterizedThreadStart(elrevexLoggedEventWatcherThreadProc));
            m_ElrevexLoggedEventWatcherThread.IsBackground = true;
            m_ElrevexLoggedEventWatcherThread.Name = ELREVEX_LOGGED_EVENT_WATCHER_THREAD_NAME;
            m_ElrevexLoggedEventWatcherThread.Start(null);
        }

        /// <summary>
        /// Abort raises ThreadAbortException inside elrevexEventQueueThreadProc, whose catch breaks
        /// the loop; Join then waits at most THREAD_ABORT_TIMEOUT. A thread that was never started
        /// or has already ended is left alone.
        /// </summary>
        private void stopQueueHandlerThread()
        {
            // Stop worker thread.
            if (m_ElrevexEventQueueThread == null || !m_ElrevexEventQueueThread.IsAlive)
            {
                return;
            }

            m_ElrevexEventQueueThread.Abort();
            m_ElrevexEventQueueThread.Join(Constants.THREAD_ABORT_TIMEOUT);
        }

        /// <summary>
        /// Same pattern for the logged event watcher. The abort can land during Thread.Sleep or
        /// during a DataConduit query, and the catch in the thread procedure ends the loop in
        /// either case.
        /// </summary>
        private void stopLoggedEventWatcherThread()
        {
            // Stop worker thread.
            if (m_ElrevexLoggedEventWatcherThread == null || !m_ElrevexLoggedEventWatcherThread.IsAlive)
            {
                return;
            }

            m_ElrevexLoggedEventWatcherThread.Abort();
            m_ElrevexLoggedEventWatcherThread.Join(Constants.THREAD_ABORT_TIMEOUT);
        }
        
        // Parameters:
        //     Data for the thread code. 
        private void elrevexEventQueueThreadProc(object data)
        {
            // Consumer loop. It waits for the signal, moves up to m_EventProcessBatchSize events
            // out of the queue under the lock, then processes them outside the lock so DataConduit
            // work does not hold up the WMI callback. Each kept event becomes an
            // InstanceOperationEvent that is passed to fireEvent. After every 10 batches
            // (MAX_EVENT_BATCHES_TO_PROCESS_BEFORE_YIELD) both managers are flushed and the thread
            // sleeps.
            BaseEvent instanceModEvent = null;
            EventArrivedEventArgs queuedEvent = null;
            int instanceEventYieldCount = 0;

            // Reused across iterations and cleared each time, rather than allocating one list per
            // batch.
            List<EventArrivedEventArgs> eventBatch = new List<EventArrivedEventArgs>();

            while (true)
            {
                try
                {
                    // Block thread per the m_ElrevexEventQueueDataAvailEvent ManualResetEvent.
                    // m_ElrevexEventQueueDataAvailEvent will never be reset until the queue is empty.
                    m_ElrevexEventQueueDataAvailEvent.WaitOne();

                    // Get the next batch of event arguments.
                    eventBatch.Clear();
                    lock (m_ElrevexEventQueueLock)
                    {
                        // For example, with a batch size of 100 and 250 queued events, this takes
                        // 100 and leaves 150. The signal is then not reset below, and the next
                        // WaitOne returns at once.
                        for (int i = 0; (i < m_EventProcessBatchSize) && (m_ElrevexEventQueue.Count > 0); i++)
                        {
                            queuedEvent = m_ElrevexEventQueue.Dequeue();
                            eventBatch.Add(queuedEvent);
                        }
                    }

                    // Create the event and queue it up to be fired to the MIP.
                    for (int i = 0; i < eventBatch.Count; i++)
                    {
                        queuedEvent = eventBatch[i];
                        if (queuedEvent != null)
                        {
                            string eventClass = queuedEvent.NewEvent.ClassPath.ClassName;
                            if (String.IsNullOrWhiteSpace(eventClass))
                            {
                                Logger.Error("EventHandler.elrevexEventQueueThreadProc() - Event args with null/blank event class name will be ignored.");
                                continue;
                            }

                            // Only creation, modification and deletion events become
                            // InstanceOperationEvents; other classes are logged and dropped.
                            if (!isInstanceModEvent(queuedEvent))
                            {
                                Logger.Debug("EventHandler.elrevexEventQueueThreadProc() - Event with class name = \"{0}\" was not of interest.", (eventClass != null ? eventClass : "<no class name>"));
                                continue;
                            }

                            try
                            {
                                // The try keeps a failure while formatting the debug text from
                                // skipping the event.
                                Logger.Debug("EventHandler.elrevexEventQueueThreadProc() - Processing event: {0}", EventExtensions.argsToString(queuedEvent, this));
                            }
                            catch (Exception err)
                            {
                                Logger.Error(err, "EventHandler.elrevexEventQueueThreadProc() - Error logging debug message.");
                            }

                            // A failure on one event is logged, and the rest of the batch is still processed.
                            try
                            {
                                // createInstanceModEvent returns null after logging its own
                                // failure, and fireEvent is then skipped.
                                instanceModEvent = createInstanceModEvent(queuedEvent);
                                if (instanceModEvent != null)
                                {
                                    fireEvent(instanceModEvent);
                                }
                            }
                            catch (Exception err)
                            {
                                Logger.Error(err, "EventHandler.elrevexEventQueueThreadProc() - Failed to process event. Will continue with the next event.");
                            }
                        }
                    }

                    // Only reset the event queue availability handle once the queue is empty.
                    lock (m_ElrevexEventQueueLock)
                    {
                        // An event that arrived during processing keeps Count above zero, so the
                        // signal stays set and the next WaitOne does not block.
                        if (m_ElrevexEventQueue.Count == 0)
                        {
                            m_ElrevexEventQueueDataAvailEvent.Reset();
                        }
                    }

                    // Counts batches, not events. When the counter reaches 10, the thread flushes
                    // both managers and sleeps m_EventProcessSleepInterval milliseconds before
                    // taking more, even if the queue is still full.
                    instanceEventYieldCount++;
                    if (instanceEventYieldCount >= MAX_EVENT_BATCHES_TO_PROCESS_BEFORE_YIELD)
                    {
                        instanceEventYieldCount = 0;
                        Logger.Trace("EventHandler.elrevexEventQueueThreadProc() - Instance mod event processor thread yielding.");
                        fireAllEvents();
                        Thread.Sleep((int)m_EventProcessSleepInterval);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Reached when stopQueueHandlerThread aborts the thread; any other exception
                    // is logged and the loop goes back to waiting.
                    Logger.Info("EventHandler.elrevexEventQueueThreadProc() - Queue handler thread was told to stop.");
                    break;
                }
                catch (Exception err)
                {
                    Logger.Error(err, "EventHandler.elrevexEventQueueThreadProc() - Unexpected exception. Will wait for next event.");
                }
            }
        }

        // Parameters:
        //     Data for the thread code. 
        private void elrevexLoggedEventWatcherThreadProc(object data)
        {
            // The first query is made with the time this thread started; later queries use the
            // time of the last event returned.
            DateTime timestampForNextQuery = DateTime.Now;
            // Set once a query leaves events after filtering, so the managers are flushed before
            // sleeping only when something was queued since the last sleep.
            bool hardwareEventsWereSeen = false;
            int eventYieldCount = 0;

            // The factory's instance is cast to DataConduit once and reused for every query and
            // type map read.
            DataConduit dataConduit = (DataConduit)ElrevexOnGuardFactory.instance;

            // Passed by ref to getHardwareLoggedEvents on each loop, so the query may refill or
            // replace it; fireLoggedEvents then removes entries from it in place.
            List<LoggedEvent> loggedEvents = new List<LoggedEvent>();

            while (true)
            {
                try
                {
                    Logger.Trace("EventHandler.elrevexLoggedEventWatcherThreadProc() - Event processor starting a new loop.");
                    
                    // Flush out the event type map in case it has changed.
                    m_EventTypeMap = dataConduit.EventTypeMap;
                    // Reassigned on every loop; loggedEventForHardware and
                    // getEventTypeForLoggedEvent read this field, so a batch is filtered against
                    // the map fetched at the top of its loop.
                    if (m_EventTypeMap == null || m_EventTypeMap.Count == 0)
                    {
                        Logger.Warn("EventHandler.elrevexLoggedEventWatcherThreadProc() - No event types. Will not process any events.");
                    }
                    // If we were not able to process previously seen events or enough time has passed, then
                    // query the database and enqueue to be fired to the MIP.
                    else if (1 != DateTime.Now.CompareTo(timestampForNextQuery))
                    {
                        Logger.Debug("EventHandler.elrevexLoggedEventWatcherThreadProc() - Not enough time has passed since processing the last batch of events. Will go to sleep.");
                    }
                    else if (!dataConduit.getHardwareLoggedEvents(timestampForNextQuery, ref loggedEvents) || loggedEvents == null)
                    {
                        Logger.Error("EventHandler.elrevexLoggedEventWatcherThreadProc() - Failed to get logged events.");
                    }
                    else if (loggedEvents.Count > 0)
                    {
                        // fireLoggedEvents moves timestampForNextQuery to the last returned
                        // event's time and removes repeats and events that do not apply; the count
                        // tested next is taken after that removal.
                        fireLoggedEvents(loggedEvents, ref timestampForNextQuery);

                        // When filtering leaves nothing, every returned event was a repeat or did
                        // not apply, so the loop falls through to the sleep instead of querying
                        // again. For example, if a query returns only two events at time T that
                        // the previous batch already sent, both are removed and the thread sleeps.
                        if (loggedEvents.Count > 0)
                        {
                            hardwareEventsWereSeen = true;

                            eventYieldCount++;
                            // Every 10 productive queries in a row, both managers are flushed
                            // without sleeping, so a long burst is flushed in pieces.
                            if (eventYieldCount >= MAX_EVENT_BATCHES_TO_PROCESS_BEFORE_YIELD)
                            {
                                eventYieldCount = 0;
                                Logger.Trace("EventHandler.elrevexLoggedEventWatcherThreadProc() - Event processor thread yielding.");
                                fireAllEvents();
                            }

                            // Go back and get more events in this current starting timestamp.
                            continue;
                        }
                    }

                    // It's time to sleep, but before we do, admit that we don't have all the events for the
                    // current timestampForNextQuery's millisecond and then go process what we currently have.
                    if (hardwareEventsWereSeen)
                    {
                        // Runs only when at least one productive query happened since the last
                        // sleep, so idle polling does not touch the managers.
                        fireAllEvents();
                    }

                    // Both are reset so the next burst starts with a fresh flag and a fresh count.
                    hardwareEventsWereSeen = false;
                    eventYieldCount = 0;
                    
                    Logger.Trace("EventHandler.elrevexLoggedEventWatcherThreadProc() - Event processor thread sleeping.");
                    Thread.Sleep((int)m_EventProcessSleepInterval);
                }
                catch (ThreadAbortException)
                {
                    Logger.Info("EventHandler.elrevexLoggedEventWatcherThreadProc() - Logged event watcher thread was told to stop.");
                    // Reached when stopLoggedEventWatcherThread aborts the thread; other
                    // exceptions are logged and the loop carries on to its next iteration.
                    break;
                }
                catch (Exception err)
                {
                    Logger.Error(err, "EventHandler.elrevexLoggedEventWatcherThreadProc() - Unexpected exception. Will wait for next logged event.");
                }
            }
        }
        
        private void fireAllEvents()
        {
            // Each manager is given FIRE_ALL_TIMEOUT (10 s), and state changes are fired before the MIP events.
            m_StateEventManager.fireAll(true, Constants.FIRE_ALL_TIMEOUT);
            m_EventsToMipManager.fireAll(true, Constants.FIRE_ALL_TIMEOUT);
        }

        /// <summary>
        /// Matches the three WMI intrinsic instance events, ignoring case; a query on
        /// __InstanceOperationEvent delivers its creation, modification and deletion subclasses. A
        /// blank class name is logged and rejected.
        /// </summary>
        private bool isInstanceModEvent(EventArrivedEventArgs eventArgs)
        {
            string eventClass = eventArgs.NewEvent.ClassPath.ClassName;
            if (String.IsNullOrWhiteSpace(eventClass))
            {
                Logger.Error("EventHandler.isInstanceModEvent() - Null or empty event class.");
                return false;
            }

            bool isModEvent = (String.Compare(eventClass, "__InstanceModificationEvent", StringComparison.InvariantCultureIgnoreCase) == 0)
                                      || (String.Compare(eventClass, "__InstanceCreationEvent", StringComparison.InvariantCultureIgnoreCase) == 0)
                                      || (String.Compare(eventClass, "__InstanceDeletionEvent", StringComparison.InvariantCultureIgnoreCase) == 0);

            Logger.Debug("EventHandler.isInstanceModEvent() - The event class \"{0}\" is {1}an instance modification event.", eventClass, (isModEvent ? "" : "not "));

            return isModEvent;
        }

        /// <summary>
        /// Combines getEventArgAttributes and constructInstanceFromEvent into one
        /// InstanceOperationEvent. Returns null if the attributes cannot be read or the instance
        /// cannot be built. After the null check, the target and previous WMI objects are passed to
        /// ManagementObjectDisposer.DisposeOne on every path, success or failure.
        /// </summary>
        private BaseEvent createInstanceModEvent(EventArrivedEventArgs eventArgs)
        {
            if (eventArgs == null)
            {
                Logger.Error("EventHandler.createInstanceModEvent() - Null event args.");
                return null;
            }

            InstanceOperationEvent ioEvent = null;
            string eventClass = null;
            ManagementBaseObject targetInstance = null;
            ManagementBaseObject previousInstance = null;
            DateTime eventTimestamp = DateTime.MinValue;
            InstanceOperationEvent.TOperation operation = InstanceOperationEvent.TOperation.Add;
            InstanceOperationEvent.TInstanceType instanceType = InstanceOperationEvent.TInstanceType.CardHolder;

            if (getEventArgAttributes("EventHandler.createInstanceModEvent", true, eventArgs, out eventClass, out targetInstance,
                                      out eventTimestamp, out previousInstance, out operation, out instanceType))
            {
                BaseDataObject baseDataObj;
                if (!constructInstanceFromEvent(operation, instanceType, targetInstance, eventTimestamp, previousInstance, out baseDataObj))
                {
                    Logger.Error("EventHandler.createInstanceModEvent() - Failed to construct instance.");
                }
                else
                {
                    ioEvent = new InstanceOperationEvent();
                    ioEvent.Operation = operation;
                    ioEvent.InstanceType = instanceType;
                    ioEvent.Instance = baseDataObj;
                    // Construction has already succeeded here, which requires CardHolder or Badge
                    // with Add, Modify or Delete. So the description is never the null that other
                    // enum values would give.
                    ioEvent.Description = getEventDescrFromOperationAndInstanceType(operation, instanceType);
                    ioEvent.TimeOccurred = eventTimestamp;
                }
            }

            ManagementObjectDisposer.DisposeOne(targetInstance);
            ManagementObjectDisposer.DisposeOne(previousInstance);

            return ioEvent;
        }

        /// <summary>
        /// Dispatches on the instance type, then on the operation, to the matching DataConduit
        /// handler. Badge changes, like card holder changes, produce a CredentialHolder. Returns
        /// false on a handler failure, for any other instance type (Reader included) and for a null
        /// result.
        /// </summary>
        private bool constructInstanceFromEvent(InstanceOperationEvent.TOperation operation, InstanceOperationEvent.TInstanceType instanceType,
                                                ManagementBaseObject targetInstance, DateTime eventTimestamp,
                                                ManagementBaseObject previousInstance, out BaseDataObject instance)
        {
            instance = null;

            // Only logged; processing continues with the object either way.
            if (targetInstance is ManagementObject)
            {
                Logger.Debug("EventHandler.constructInstanceFromEvent() - Unexpectedly, the target instance was a ManagementObject.");
            }

            switch (instanceType)
            {
                case InstanceOperationEvent.TInstanceType.CardHolder:
                {
                    // Get card holder instance.
                    CredentialHolder ch = null;
                    switch (operation)
                    {
                        case InstanceOperationEvent.TOperation.Add:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleNewCardHolder(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for new card holder.");
                                return false;
                            }
                            break;
                        }
                        case InstanceOperationEvent.TOperation.Modify:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleModifiedCardHolder(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for modified card holder.");
                                return false;
                            }
                            break;
                        }
                        case InstanceOperationEvent.TOperation.Delete:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleDeletedCardHolder(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for deleted card holder.");
                                return false;
                            }
                            break;
                        }
                    }
                    // An operation outside Add, Modify and Delete leaves ch null, which the check
                    // after the switch turns into a failure.
                    instance = ch;
                    break;
                }
                case InstanceOperationEvent.TInstanceType.Badge:
                {
                    // Get card holder instance.
                    CredentialHolder ch = null;
                    switch (operation)
                    {
                        case InstanceOperationEvent.TOperation.Add:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleNewBadge(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for new badge .");
                                return false;
                            }
                            break;
                        }
                        case InstanceOperationEvent.TOperation.Modify:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleModifiedBadge(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for modified badge .");
                                return false;
                            }
                            break;
                        }
                        case InstanceOperationEvent.TOperation.Delete:
                        {
                            if (!((DataConduit)ElrevexOnGuardFactory.instance).handleDeletedBadge(targetInstance, out ch))
                            {
                                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to get credential holder for deleted badge .");
                                return false;
                            }
                            break;
                        }
                    }
                    instance = ch;
                    break;
                }
                default:
                {
                    Logger.Error("EventHandler.constructInstanceFromEvent() - Unexpected instance type = \"{0}\".", instanceType);
                    return false;
                }
            }

            // Also catches a handler that returned true without producing a holder.
            if (null == instance)
            {
                Logger.Error("EventHandler.constructInstanceFromEvent() - Failed to create instance of type = {0}.", instanceType);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Time_Created is unboxed as an unsigned 64-bit Windows file time and converted with
        /// DateTime.FromFileTime, which yields local time. A boxed value of another type throws on
        /// the unboxing, and a value above long.MaxValue throws OverflowException in
        /// Convert.ToInt64. A missing property leaves DateTime.MinValue, and the method returns
        /// true in both cases.
        /// </summary>
        private bool getEventTimestamp(string fnName, EventArrivedEventArgs eventArgs, out DateTime eventTimestamp)
        {
            eventTimestamp = DateTime.MinValue;

            // Get the time/date the event occurred.
            object timeCreated = WmiUtils.getProperty(eventArgs.NewEvent, "Time_Created");
            if (timeCreated != null)
            {
                UInt64 timestamp = (UInt64)timeCreated;
                eventTimestamp = DateTime.FromFileTime(Convert.ToInt64(timestamp));
            }
            else
            {
                Logger.Warn("{0}() - Event had null \"{1}\" property.", fnName, "Time_Created");
            }

            return true;
        }

        /// <summary>
        /// For software events the changed object is read from the TargetInstance property; for
        /// hardware events the event object itself is used. The method fails only for null args or
        /// a blank class name. A null target instance is only logged at debug level and still
        /// returns true, so callers can receive null.
        /// </summary>
        private bool getEventClassNameAndTargetInstance(string fnName, EventArrivedEventArgs eventArgs, bool isSoftwareEvent,
                                                        out string className, out ManagementBaseObject targetInstance)
        {
            className = null;
            targetInstance = null;

            // Check event args.
            if (eventArgs == null)
            {
                Logger.Error("{0}() - Null event args.", fnName);
                return false;
            }

            // The event class will either be Lnl_AccessEvent, Lnl_OtherSecurityEvent, Lnl_StatusChangeEvent, __InstanceCreationEvent,
            // __InstanceModificationEvent, or __InstanceDeletionEvent. All but the last three are event classes that we are not
            // interested in.
            className = eventArgs.NewEvent.ClassPath.ClassName;
            if (String.IsNullOrWhiteSpace(className))
            {
                Logger.Error("{0}() - Null or empty event class.", fnName);
                return false;
            }

            // Retrieve an instance of the object that was inserted, updated, or deleted within LNL_CARDHOLDER or LNL_BADGE.
            if (isSoftwareEvent)
            {
                targetInstance = (ManagementBaseObject)WmiUtils.getProperty(eventArgs.NewEvent, "TargetInstance");
            }
            else
            {
                targetInstance = eventArgs.NewEvent;
            }

            if (targetInstance == null)
            {
                Logger.Debug("{0}() - Null target instance for event class nume = \"{1}\".", fnName, className);
            }

            return true;
        }

        /// <summary>
        /// The comparison ignores case, so the "Lnl_CardHolder" spelling in the WMI query matches
        /// the "Lnl_Cardholder" literal here. Any class name not listed fails.
        /// </summary>
        private bool getInstanceTypeFromEvent(string className, out InstanceOperationEvent.TInstanceType instanceType)
        {
            instanceType = InstanceOperationEvent.TInstanceType.CardHolder;

            if (String.IsNullOrWhiteSpace(className))
            {
                Logger.Error("EventHandler.getInstanceTypeFromEvent() - Null or blank instance class name.");
                return false;
            }

            if (String.Compare(className, "Lnl_Reader", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                instanceType = InstanceOperationEvent.TInstanceType.Reader;
            }
            else if (String.Compare(className, "Lnl_Cardholder", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                instanceType = InstanceOperationEvent.TInstanceType.CardHolder;
            }
            else if (String.Compare(className, "Lnl_Badge", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                instanceType = InstanceOperationEvent.TInstanceType.Badge;
            }
            else
            {
                Logger.Error("EventHandler.getInstanceTypeFromEvent() - Unexpected instance class name = \"{0}\".", className);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the intrinsic event class to an operation. Only modification events read
        /// PreviousInstance, and a modification without one fails the whole event; creation and
        /// deletion leave previousInstance null.
        /// </summary>
        private bool getEventInfoRelatedToTypeOfEvent(string eventClass, EventArrivedEventArgs eventArgs,
                                                      out InstanceOperationEvent.TOperation operation, out ManagementBaseObject previousInstance)
        {
            operation = InstanceOperationEvent.TOperation.Add;
            previousInstance = null;

            if (String.Compare(eventClass, "__InstanceModificationEvent", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                operation = InstanceOperationEvent.TOperation.Modify;
                previousInstance = (ManagementBaseObject)WmiUtils.getProperty(eventArgs.NewEvent, "PreviousInstance");
                if (previousInstance == null)
                {
                    Logger.Error("EventHandler.getEventInfoRelatedToTypeOfEvent() - Null previous instance for modification event.");
                    return false;
                }
            }
            else if (String.Compare(eventClass, "__InstanceCreationEvent", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                operation = InstanceOperationEvent.TOperation.Add;
            }
            else if (String.Compare(eventClass, "__InstanceDeletionEvent", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                operation = InstanceOperationEvent.TOperation.Delete;
            }
            else
            {
                Logger.Error("EventHandler.getEventInfoRelatedToTypeOfEvent() - Unexpected event class = \"{0}\".", eventClass);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a logged event's type applies to its device type. It returns false,
        /// which makes fireLoggedEvents drop the event, for a null event, a null or empty type map,
        /// device type None, an unknown type and subtype pair, or an event type that does not
        /// apply. fireLoggedEvents calls it only for events with a non-null Device.
        /// </summary>
        private bool loggedEventForHardware(LoggedEvent loggedEvent)
        {
            if (loggedEvent == null)
            {
                Logger.Error("EventHandler.loggedEventForHardware() - Null logged event.");
                return false;
            }

            if (m_EventTypeMap == null || m_EventTypeMap.Count == 0)
            {
                Logger.Debug("EventHandler.loggedEventForHardware() - Null/empty event type map. Will assume the logged event does not apply to device type = {0}.",
                                loggedEvent.DeviceType);
                return false;
            }

            // If this is a global event, like Check Point Counts, then there's no need to retrieve an event type.
            if (loggedEvent.DeviceType == LoggedEvent.TDeviceType.None)
            {
                Logger.Debug("EventHandler.loggedEventForHardware() - Logged event with type = {0} and subType = {1} has device type = {2}.",
                                loggedEvent.Type, loggedEvent.SubType, LoggedEvent.TDeviceType.None);
                return false;
            }

            EventType eventType = getEventTypeForLoggedEvent("loggedEventForHardware", loggedEvent);
            if (eventType == null)
            {
                return false;
            }

            // This check is specifically for hardware (e.g. readers, cameras, alarms), as opposed to being for application events
            // which apply to specific applications that run on the gateway.
            bool appliesToDevice = eventType.appliesTo(loggedEvent.DeviceType);
            if (!appliesToDevice)
            {
                Logger.Debug("EventHandler.loggedEventForHardware() - The event type for type = {0} and subType = {1} does not apply to device type = {2}. The event will be ignored.",
                                loggedEvent.Type, loggedEvent.SubType, loggedEvent.DeviceType);
            }

            return appliesToDevice;
        }

        /// <summary>
        /// Only InstanceOperationEvent is acted on, and any other BaseEvent is ignored. Card holder
        /// and badge events are enqueued on the EventsToMipManager only when it handles instance
        /// changes and the instance is a CredentialHolder. Other cases are logged or skipped.
        /// </summary>
        private void fireEvent(BaseEvent theEvent)
        {
            if (theEvent == null)
            {
                return;
            }

            // If this is an Lnl_CardHolder or Lnl_Badge then we will need to do the following:
            // - Fire the new card holder data to the MIP.
            // - Try to pair the new card holder data with events in the logged events queue.
            if (theEvent is InstanceOperationEvent)
            {
                // Skip the instance modification event if our DataConduit is at Logged Event or lower data output level.
                if (!m_EventsToMipManager.handlingInstanceChanges)
                {
                    return;
                }

                InstanceOperationEvent ioEvent = (InstanceOperationEvent)theEvent;
                switch (ioEvent.InstanceType)
                {
                    case InstanceOperationEvent.TInstanceType.CardHolder:
                    case InstanceOperationEvent.TInstanceType.Badge:
                    {
                        if (null == ioEvent.Instance || !(ioEvent.Instance is CredentialHolder))
                        {
                            Logger.Error("EventHandler.fireEvent() - Null or invalid type of instance = \"{0}\". Expected CredentialHolder.", ioEvent.Instance);
                            break;
                        }

                        // Queue the card holder event to be fired to the MIP
                        m_EventsToMipManager.enqueue(ioEvent);
                        break;
                    }
                    default:
                    {
                        Logger.Error("EventHandler.fireEvent() - Unexpected event instance type = {0}.", ioEvent.InstanceType);
                        break;
                    }
                }

                return;
            }
        }

        // The Elrevex system clock only tracks up to the millisecond therefore this function
        // checks to see if an event has been processed which has the same time and unique key.
        // Log events can have millisecond accuracy so they can have the same time but differ by
        // panel id and sequence number.
        private bool eventWasPreviouslyProcessed(DateTime timestamp, LoggedEvent loggedEvent)
        {
            // Only events stamped exactly with timestamp are candidates. For those, the set stored
            // under that timestamp by addEventToAlreadyProcessedStash is searched for the event's
            // PanelId and Id pair.
            if (loggedEvent == null)
            {
                Logger.Error("EventHandler.eventWasPreviouslyProcessed() - Null event instance.");
                return false;
            }

            // We only care for events in the previous tracked millisecond time.
            if (loggedEvent.TimeOccurred != timestamp)
            {
                return false;
            }

            // See if there's anything logged for the time in the map.
            HashSet<PanelIdSerialNumMapKey> sns = null;
            if (!m_EventTimestampMap.TryGetValue(timestamp, out sns) || sns == null)
            {
                return false;
            }

            // See if a log event was seen in the map with the current timestamp with the same 
            // panel id and sequence number.
            m_PanelIdSerialNumMapKey.PanelId = loggedEvent.PanelId;
            m_PanelIdSerialNumMapKey.SerialNum = loggedEvent.Id;

            return sns.Contains(m_PanelIdSerialNumMapKey);
        }

        /// <summary>
        /// Records an event's panel id and Id under its millisecond so that a later query returning
        /// the same event is recognised. The set is created on first use, and a duplicate key is
        /// absorbed by the HashSet.
        /// </summary>
        private void addEventToAlreadyProcessedStash(DateTime timestamp, LoggedEvent loggedEvent)
        {
            if (loggedEvent == null)
            {
                Logger.Error("EventHandler.addEventToAlreadyProcessedStash() - Null event instance.");
                return;
            }

            // A new key object is stored, not the shared m_PanelIdSerialNumMapKey, because the
            // shared one is overwritten on every lookup.
            PanelIdSerialNumMapKey key = new PanelIdSerialNumMapKey(loggedEvent.PanelId, loggedEvent.Id);

            // See if there's already an entry for the given timestamp.
            HashSet<PanelIdSerialNumMapKey> sns = null;
            if (m_EventTimestampMap.TryGetValue(timestamp, out sns) && sns != null)
            {
                // Just update the map.
                sns.Add(key);
            }
            else
            {
                // Overwrite the entry for the last date/time and update map with new entry.
                sns = new HashSet<PanelIdSerialNumMapKey>();
                sns.Add(key);
                m_EventTimestampMap[timestamp] = sns;
            }
        }

        /// <summary>
        /// Filters a fresh batch in place and hands what is left to the managers; the next query
        /// timestamp moves to the last event's time. Walking backwards lets RemoveAt drop items
        /// without shifting unvisited ones. Example: the previous timestamp is T1 with stash
        /// {(3,7)}, and the query returns (3,7,T1), (3,8,T1), (4,1,T2). The timestamp becomes T2,
        /// (4,1) is stashed under T2, (3,8) is kept, (3,7) is removed as a repeat, and the T1 set
        /// is deleted, leaving two events.
        /// </summary>
        private void fireLoggedEvents(List<LoggedEvent> loggedEvents, ref DateTime timestampForNextQuery)
        {
            if (loggedEvents == null || loggedEvents.Count == 0)
            {
                return;
            }

            // We got logged events back from the server, however, we want to trim any that were
            // already processed to make the overall process a little quicker.
            // We are also going to trim any events that are no longer in the event type map.
            DateTime timestampInEffect = timestampForNextQuery;
            // Taken from the list's last element before any removal, so the timestamp advances
            // even if that event is filtered out below.
            timestampForNextQuery = loggedEvents[loggedEvents.Count - 1].TimeOccurred;
            DateTime startTime = DateTime.Now;

            LoggedEvent loggedEvent = null;
            m_LoggedEventsToBeRemoved.Clear();
            for (int i = loggedEvents.Count - 1; i >= 0; i--)
            {
                loggedEvent = loggedEvents[i];
                if (loggedEvent != null)
                {
                    // First check to see if the event was previously processed.
                    if (eventWasPreviouslyProcessed(timestampInEffect, loggedEvent))
                    {
                        loggedEvents.RemoveAt(i);
                    }
                    else
                    {
                        // Remember events at the last timestamp so they are not processed again.
                        if (loggedEvent.TimeOccurred == timestampForNextQuery)
                        {
                            // Stashed before the hardware check, so an event dropped as not
                            // applicable is also not reconsidered on the next query.
                            addEventToAlreadyProcessedStash(timestampForNextQuery, loggedEvent);
                        }

                        // This check is specifically for hardware (e.g. readers, cameras, alarms), as opposed to being for application events
                        // which apply to specific applications that run on the gateway.
                        if (loggedEvent.Device != null && !loggedEventForHardware(loggedEvent))
                        {
                            Logger.Debug("EventHandler.fireLoggedEvents() - The device type for logged event doesn't apply to the event type's hardware. Logged event's panel id = {0}, serialNum = {1}.",
                                         loggedEvent.PanelId, loggedEvent.Id);
                            loggedEvents.RemoveAt(i);
                            continue;
                        }
                    }
                }
                else
                {
                    // A null entry is only logged and stays in the list.
                    Logger.Error("EventHandler.fireLoggedEvents() - Null logged event.");
                }
            }

            // Once the timestamp has moved, later lookups compare against the new one, so the old
            // set can no longer match and is dropped to keep the map small. When the timestamp did
            // not move, the set is kept and has grown by this batch.
            if (timestampInEffect != timestampForNextQuery)
            {
                m_EventTimestampMap.Remove(timestampInEffect);
            }

            if (loggedEvents.Count == 0)
            {
                return;
            }

            PrintUtils.dumpLoggedEvents("EventHandler.fireLoggedEvents", "Processing", loggedEvents);

            // Logged events go to the EventsToMipManager only when it handles them, and to the
            // StateEventManager only when state change processing is on.
            if (m_EventsToMipManager.handlingLoggedEvents)
            {
                // Queue the events to be propagated.
                m_EventsToMipManager.enqueue(loggedEvents);
            }

            // Queue the events to be processed for state changes.
            if (m_DoProcessStateChanges && !m_StateEventManager.enqueue(loggedEvents))
            {
                Logger.Error("EventHandler.fireLoggedEvents() - Failed to queue events for state change processing.");
            }

            DateTime endTime = DateTime.Now;
            // The timing covers filtering and enqueuing, not the database query that produced the
            // list.
            Logger.Info("EventHandler.fireLoggedEvents() - Time to process {0} logged events = {1} (ms).", loggedEvents.Count, endTime.Subtract(startTime).TotalMilliseconds);
        }

        #endregion Helper Functions

        #region Member Variables

        // The name of the class is case sensitive so don't change the case of the letters.
        private const string WMI_EVENT_QUERY_SOFTWARE_EVENTS = "select * from __InstanceOperationEvent within 5 where TargetInstance ISA 'Lnl_CardHolder' or TargetInstance ISA 'Lnl_Badge'";

        /// <summary>
        /// Used only as the word in registration and unregistration log messages.
        /// </summary>
        private const string SOFTWARE = "software";
        private const string SECURITY = "Security";

        private const string ELREVEX_EVENT_QUEUE_HANDLER_THREAD_NAME = "ElrevexEventQueueThread";
        private const string ELREVEX_LOGGED_EVENT_WATCHER_THREAD_NAME = "ElrevexLoggedEventWatcherThread";

        /// <summary>
        /// Threshold shared by both worker threads, each keeping its own counter.
        /// </summary>
        private const int MAX_EVENT_BATCHES_TO_PROCESS_BEFORE_YIELD = 10;

        /// <summary>
        /// Set by registerForWmiEvents and cleared by unregisterForWmiEvents; null means not
        /// registered.
        /// </summary>
        private ManagementEventWatcher m_SwEventWatcher;
        
        /// <summary>
        /// Written by the WMI callback thread and read by the queue thread, each time under
        /// m_ElrevexEventQueueLock.
        /// </summary>
        private Queue<EventArrivedEventArgs> m_ElrevexEventQueue;
        
        private System.Object m_ElrevexEventQueueLock;
        /// <summary>
        /// Set whenever an event is enqueued and reset only when the queue is empty, both under the
        /// lock; while it is set, the queue thread does not block.
        /// </summary>
        private ManualResetEvent m_ElrevexEventQueueDataAvailEvent;
        private Thread m_ElrevexEventQueueThread;
        private Thread m_ElrevexLoggedEventWatcherThread;

        /// <summary>
        /// Upper bound on events the queue thread takes per wakeup; also passed to both managers in
        /// start.
        /// </summary>
        private uint m_EventProcessBatchSize = Constants.EVENT_PROCESS_BATCH_SIZE_DEFAULT;
        private uint m_EventProcessSleepInterval = Constants.EVENT_PROCESS_SLEEP_INTERVAL_DEFAULT;

        private bool m_DoPropagateEvents = true;

        private bool m_DoProcessStateChanges = true;

        private static Milestone.DotNet.Logging.ILog Logger = Milestone.DotNet.Logging.LogManager.GetLogger(typeof(EventHandler));
        
        // Live property updates
        private uint m_LivePropertyUpdateIntervalInSec = Constants.LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT;

        /// <summary>
        /// Created in start and nulled in stop; the threads and fireEvent use it without a null
        /// check, so they have to run between those two calls.
        /// </summary>
        private EventsToMipManager m_EventsToMipManager;

        private StateEventManager m_StateEventManager;

        /// <summary>
        /// Null until the watcher thread's first loop assigns it from DataConduit.
        /// </summary>
        private Dictionary<EventTypeMapKey, EventType> m_EventTypeMap;

        // These attributes are shared by all queued logged events since we should only need one
        // thread with access to a single queue or two if enabling the propagation of events.
        private EventTypeMapKey m_EventTypeMapKey = new EventTypeMapKey();
        private List<LoggedEvent> m_LoggedEventsToBeRemoved = new List<LoggedEvent>();
        private List<BaseEvent> m_PropagatedStatusChangeEvents = new List<BaseEvent>();
        /// <summary>
        /// Reused lookup key for eventWasPreviouslyProcessed; it is never stored in
        /// m_EventTimestampMap.
        /// </summary>
        private PanelIdSerialNumMapKey m_PanelIdSerialNumMapKey = new PanelIdSerialNumMapKey();

        // Key is for a millisecond timestamp and the value is the set of events that were processed
        // for that timestamp. The hashset is scanned in reverse order and the timestamp is advanced
        // to the last timestamp found which will prime the search to the end of the set for the next batch.
        private Dictionary<DateTime, HashSet<PanelIdSerialNumMapKey>> m_EventTimestampMap = new Dictionary<DateTime, HashSet<PanelIdSerialNumMapKey>>();

        private HashSet<PanelIdSerialNumMapKey> m_PanelSerialNumMap = new HashSet<PanelIdSerialNumMapKey>();


        #endregion
    }
}
