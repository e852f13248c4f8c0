/*
 * Relays OnGuard items to delegates that raise the MIP events, through a background queue. Callers
 * hand in batches through the four enqueue overloads. Each overload wraps its items in a
 * List<object> and adds them to one of four QueueHandle queues owned by a single QueueManager. The
 * manager's thread calls eventHandler with batches, which picks the event kind by comparing the
 * handle with four stored fields. It then passes the batch to fireEvents, which fills a reused
 * typed list and invokes the matching delegate. start must run before any enqueue, and stop
 * flushes pending items before stopping the thread and clearing the delegates.
 */
using System.Collections.Generic;
using elrevex.onguard.data;
using Milestone.DotNet.Logging;
using VideoOS.Helpers.Plugins;

namespace elrevex.onguard.eventing {
    // This class is a relay between the OnGuard API and the Milestone SDK.
    //   - It converts OnGuard entities, such as LoggedEvent, BaseEvent, and
    //     State into MIP events, such as TEventTriggered, TStateChanged, and
    //     TInstanceOperationalStateChanged
    //   - It uses the QueueManager to either buffer (when enabled) or forward 
    //     the converted events to the MIP.
    //
    public class EventsToMipManager
    {
        /// <summary>
        /// Name passed to QueueManager.start in initQueues for the thread that delivers batches to
        /// eventHandler.
        /// </summary>
        private const string EVENT_QUEUE_HANDLER_THREAD_NAME = "MipEventQueueThread";

        /// <summary> 
        ///Converts logged events, events, states, and instance changes to respective MIP events
        ///and enqueues the converted events in their respective queues in the queue manager.
        /// </summary>         
        public EventsToMipManager() 
        {
        }

        /// <summary>
        /// Each flag is true while the matching delegate is set: from a start call that passed a
        /// non-null delegate until stop. While a flag is false, the matching enqueue overload drops
        /// its items.
        /// </summary>
        public bool handlingLoggedEvents    { get { return null != m_LoggedEventFiredDelegate; } }
        public bool handlingEvents          { get { return null != m_EventFiredDelegate; } }
        public bool handlingStateChanges    { get { return null != m_StateChangedDelegate; } }
        public bool handlingInstanceChanges { get { return null != m_InstanceChangedDelegate; } }

        /// <summary> 
        ///Starts the queue manager, initializes the queues, and sets the output delegates.
        /// </summary>
        /// <param name="loggedEventDel">Delegate to handle logged events.</param>
        /// <param name="eventDel">Delegate to handle events.</param>
        /// <param name="stateDel">Delegate to handle states.</param>
        /// <param name="instanceDel">Delegate to handle intances.</param>
        /// <param name="eventProcessBatchSize">Number of events to include in a batch.</param>
        public bool start( LoggedEventFiredDelegate       loggedEventDel,
                           EventFiredDelegate             eventDel,
                           StateChangedDelegate           stateDel,
                           InstanceChangedDelegate        instanceDel,
                           uint                           eventProcessBatchSize ) {

            // A null delegate is allowed and only turns off one event kind, because the enqueue
            // overload and fireEvents for that kind return early. start still goes on.
            if(null == loggedEventDel) { Logger.Info("EventsToMipManager.start() - The logged event delegate is null. No logged events will be processed."); }
            if(null == eventDel)       { Logger.Info("EventsToMipManager.start() - The event delegate is null. No events will be processed."); }
            if(null == stateDel)       { Logger.Info("EventsToMipManager.start() - The state changed delegate is null. No state changes will be processed."); }
            if(null == instanceDel)    { Logger.Info("EventsToMipManager.start() - The instance changed delegate is null. No instance changes will be processed."); }

            // These are set before initQueues starts the handler thread, so fireEvents reads the
            // final delegates from its first batch.
            m_LoggedEventFiredDelegate    = loggedEventDel;
            m_StateChangedDelegate        = stateDel;
            m_EventFiredDelegate          = eventDel;
            m_InstanceChangedDelegate     = instanceDel;

            // When false is returned here, initQueues has already reset all four handles to null.
            if ( !initQueues( eventProcessBatchSize ) ) {
                Logger.Error("EventsToMipManager.start() - Failed to init the queues.");
                return false;
            }

            return true;
        }

        /// <summary> 
        ///Stops the queue manager and sets the output delegates as null (disabled).
        /// </summary>
        public bool stop() {
            // A deinit failure shows only in the log. stop returns true in every case.
            if ( !deinitQueues() ){ Logger.Error("EventsToMipManager.stop() - Failed to deinit the queues."); }
            // Clearing the delegates makes every enqueue overload return early from now on, and
            // all four handling flags read false.
            m_LoggedEventFiredDelegate = null;
            m_StateChangedDelegate = null;
            m_EventFiredDelegate = null;
            m_InstanceChangedDelegate = null;
            return true;
        }

        /// <summary>
        /// Asks the queue manager to deliver pending items now. With wait set to true, it blocks on
        /// AllItemsFiredEvent for at most waitTimeoutInMs, which defaults to
        /// Constants.FIRE_ALL_TIMEOUT. A timeout is only logged and the method returns normally, so
        /// the caller cannot tell from the call whether delivery finished.
        /// </summary>
        public void fireAll( bool wait = false, int waitTimeoutInMs = Constants.FIRE_ALL_TIMEOUT ) { 
            m_QueueManager.fireAll();
            if ( wait ) {
                if ( !m_QueueManager.AllItemsFiredEvent.WaitOne( waitTimeoutInMs ) ) {
                    Logger.Error( "EventsToMipManager.fireAll() - Wait failed." );
                }
            }
        }

        /// <summary> 
        ///Enqueues all logged events to the queue manager.
        /// </summary>         
        public void enqueue(List<LoggedEvent> loggedEvents) // LoggedEvents are also BaseEvents
        {
            // Nothing is queued for a null or empty list, or while logged events have no delegate,
            // so items arriving before start or after stop are dropped without notice.
            if ( null == loggedEvents || loggedEvents.Count == 0 || null == m_LoggedEventFiredDelegate ) { return; }

            Logger.Debug( "EventsToMipManager.enqueue(LoggedEvent) - Enqueueing {0} logged events.", loggedEvents.Count );
            // The queue manager takes a List<object>, so the typed list is copied into a new list.
            // fireEvents turns it back into LoggedEvent items.
            List<object> items = new List<object>( loggedEvents );
            if ( !m_QueueManager.enqueue( m_hQueueLoggedEvents, items ) ) {
                Logger.Error( "EventsToMipManager.enqueue(LoggedEvent) - Failed to queue events." );
            }
        }

        /// <summary> 
        ///Enqueues all events to the queue manager. Event include propagated state changed events and software-generated events.
        /// </summary>
        public void enqueue(List<BaseEvent> events)
        {
            // Base events go to the propagated state change queue, which eventHandler maps to
            // TEventType.Event and so to m_EventFiredDelegate.
            if ( null == events || events.Count == 0 || null == m_EventFiredDelegate ) { return; }
            Logger.Debug("EventsToMipManager.enqueue(BaseEvent) - Enqueueing {0} propagated state changed events.", events.Count);
            var items = new List<object>(events);
            if ( !m_QueueManager.enqueue( m_hQueuePropStateChangeEvents, items ) ) {
                Logger.Error("EventsToMipManager.enqueue(BaseEvent) - Failed to queue events.");
            }
        }

        /// <summary> 
        /// Enqueues a state to the queue manager.
        /// </summary>
        /// <param name="states">States to enqueue.</param>
        public void enqueue(List<State> states)
        {
            // States are dropped when the list is null or empty or no state delegate is set.
            if ( null == states || states.Count == 0 || m_StateChangedDelegate == null ) { return; }
            Logger.Debug("EventsToMipManager.enqueue(State) - Enqueueing {0} state changed events.", states.Count);
            var items = new List<object>(states);
            if ( !m_QueueManager.enqueue( m_hQueueStateChangeEvents, items ) ) {
                Logger.Error("EventsToMipManager.enqueue(State) - Failed to queue events.");
            }
        }

        /// <summary> 
        /// Enqueues an instance change event to the queue manager.
        /// </summary>
        /// <param name="theEvent">Instance change event to enqueue.</param>
        public void enqueue(InstanceOperationEvent theEvent)
        {
            // The single event is wrapped in a one-item list because the queue only accepts
            // List<object>. fireEvents later fires the items of such batches one at a time.
            if ( null == theEvent || m_InstanceChangedDelegate == null ) { return; }
            Logger.Debug("EventsToMipManager.enqueue(InstanceOperationEvent) - Enqueueing 1 instance changed event.");
            var items = new List<object>();
            items.Add( theEvent );
            if ( !m_QueueManager.enqueue( m_hQueueInstOpEvents, items ) ) {
                Logger.Error("EventsToMipManager.enqueue(InstanceOperationEvent) - Failed to queue events.");
            }
        }

        /// <summary>
        /// Creates the queues in a fixed order: instance, logged, state, propagated state. All four
        /// use the same batch size. Each creation runs only if the previous one returned a handle,
        /// so the first null from createQueue ends the chain.
        /// </summary>
        private bool initQueues( uint eventProcessBatchSize ) {
            bool retVal = false;
            m_hQueueInstOpEvents          = createQueue( "initQueues", "instance modification", eventProcessBatchSize);
            if ( null != m_hQueueInstOpEvents ) {
                m_hQueueLoggedEvents          = createQueue( "initQueues", "logged event",                eventProcessBatchSize);
                if ( null != m_hQueueLoggedEvents ) {
                    m_hQueueStateChangeEvents     = createQueue( "initQueues", "state change event",            eventProcessBatchSize);
                    if ( null != m_hQueueStateChangeEvents ) {
                        m_hQueuePropStateChangeEvents = createQueue( "initQueues", "propagated state change event", eventProcessBatchSize);
                        if ( null != m_hQueuePropStateChangeEvents ) {
                            // The queue manager starts only after all four queues exist, so
                            // eventHandler never gets a batch for a handle field that is still
                            // null.
                            if ( m_QueueManager.start( EVENT_QUEUE_HANDLER_THREAD_NAME, eventHandler, 2000) ) {
                                retVal = true;
                            } else {
                                Logger.Error("EventsToMipManager.initQueues() - Failed to start the queue manager.");
                            }
                        }
                    }
                }
            }
            // On any failure all four handle fields are reset, so no partial set of handles is
            // kept and eventHandler matches none of them.
            if ( !retVal ) {
                m_hQueueInstOpEvents = null;
                m_hQueueLoggedEvents = null;
                m_hQueueStateChangeEvents = null;
                m_hQueuePropStateChangeEvents = null;
            }
            return retVal;
        }

        /// <summary>
        /// Flushes before stopping. fireAll plus a wait of up to Constants.FIRE_ALL_TIMEOUT lets
        /// queued items reach the delegates while they are still set, since stop clears the
        /// delegates right after this returns.
        /// </summary>
        private bool deinitQueues() {
            if ( null != m_QueueManager ) {
                m_QueueManager.fireAll();
                if ( !m_QueueManager.AllItemsFiredEvent.WaitOne(Constants.FIRE_ALL_TIMEOUT) ) {
                    Logger.Error("EventsToMipManager.deinitQueues() - Timed out waiting for all queued events to be fired.");
                }
            }
            // The manager is stopped even after a timed-out wait. The handle fields are then
            // cleared and true is returned in every case.
            if ( !m_QueueManager.stop() ) {
                Logger.Error("EventsToMipManager.deinitQueues() - Failed to stop the queue manager.");
            }
            m_hQueueInstOpEvents = null;
            m_hQueueLoggedEvents = null;
            m_hQueueStateChangeEvents = null;
            m_hQueuePropStateChangeEvents = null;
            return true;
        }

        /// <summary>
        /// Wraps QueueManager.createQueue so a failure names the queue. fnName and descr only feed
        /// the message: for example, "initQueues" and "logged event" give
        /// "EventsToMipManager.initQueues() - Failed to create the logged event queue."
        /// </summary>
        private QueueHandle createQueue( string fnName, string descr, uint eventProcessBatchSize) {
            QueueHandle retVal = m_QueueManager.createQueue(eventProcessBatchSize);
            if (null != retVal ) {
                return retVal;
            }
            Logger.Error( "EventsToMipManager.{0}() - Failed to create the {1} queue.", fnName, descr );
            return null;
        }

        /// <summary>
        /// Callback run on the queue manager's thread for each delivered batch. The handle is
        /// compared with == against the four stored fields to choose the event kind. A handle that
        /// matches none of them, for example after deinitQueues has nulled the fields, is logged
        /// and its batch is dropped.
        /// </summary>
        private void eventHandler(QueueHandle hQueue, List<object> items) {
            if (null == items || items.Count == 0 ) { return; }

            if ( null == hQueue ) { Logger.Error("EventsToMipManager.eventHandler() - Null queue handle."); return; }

            if (hQueue == m_hQueueInstOpEvents) {
                Logger.Trace("EventsToMipManager.eventHandler() - Processing instance changed events.");
                fireEvents( TEventType.InstanceChange, items );
                return;
            }
            if (hQueue == m_hQueueLoggedEvents) {
                Logger.Trace("EventsToMipManager.eventHandler() - Processing logged events.");
                fireEvents( TEventType.LoggedEvent, items );
                return;
            }
            if (hQueue == m_hQueueStateChangeEvents) {
                Logger.Trace("EventsToMipManager.eventHandler() - Processing state changed events.");
                fireEvents( TEventType.StateChange, items );
                return;
            }
            if (hQueue == m_hQueuePropStateChangeEvents) {
                Logger.Trace("EventsToMipManager.eventHandler() - Processing propagated state changed events.");
                // Propagated state changes are fired as plain events through m_EventFiredDelegate,
                // not through the state delegate.
                fireEvents( TEventType.Event, items ); 
                return;
            }
            Logger.Error("EventsToMipManager.eventHandler() - Unexpected queue handle = {0}.", hQueue);
        }

        /// <summary>
        /// Chooses the branch in fireEvents. Each value pairs one queue with one delegate.
        /// </summary>
        private enum TEventType { LoggedEvent, Event, StateChange, InstanceChange };
        
        /// <summary>
        /// Turns a batch back into its typed form, invokes the delegate, then logs the elapsed
        /// wall-clock time at Info level. If the delegate has become null since the items were
        /// enqueued, the method returns before the timing log.
        /// </summary>
        private void fireEvents( TEventType eventType, List <object> items) {
            if (null == items || items.Count == 0 ) { return; }

            int count = items.Count;
            System.DateTime dtStart = System.DateTime.Now;
            switch (eventType) {
                case TEventType.LoggedEvent:
                    if ( null == m_LoggedEventFiredDelegate ) { return; }
                    if (count > 0) {
                        // The same m_LoggedEvents list object is passed to the delegate on every
                        // batch, after Utils.fillList fills it from items. The state and event
                        // kinds reuse m_States and m_Events the same way.
                        Utils.fillList<LoggedEvent>( items, m_LoggedEvents );
                        Logger.Debug( "EventsToMipManager.fireEvents() - Firing {0} logged events.", count );
                        m_LoggedEventFiredDelegate( m_LoggedEvents );
                    } 
                break;
                case TEventType.Event:
                    if ( null == m_EventFiredDelegate ) { return; }
                    if (count > 0) { 
                        Utils.fillList<BaseEvent>( items, m_Events ); 
                        Logger.Debug( "EventsToMipManager.fireEvents() - Firing {0} propagated state changed events.", count );
                        m_EventFiredDelegate( m_Events );
                    } 
                break;
                case TEventType.StateChange:
                    if ( null == m_StateChangedDelegate ) { return; }
                    if (count > 0) {
                        Utils.fillList<State>( items, m_States );
                        Logger.Debug( "EventsToMipManager.fireEvents() - Firing {0} state changed events.", count );
                        m_StateChangedDelegate( m_States );
                    }
                break;
                case TEventType.InstanceChange:
                    if ( null == m_InstanceChangedDelegate ) { return; }
                    if (count > 0) { 
                        Logger.Debug( "EventsToMipManager.fireEvents() - Firing {0} state changed events.", count );
                    }
                    // VideoOS MIP SDK doesn't support the instance change of multiple instances
                    for (int x = 0; x < count; x++) {
                        // The cast holds because only enqueue(InstanceOperationEvent) feeds this
                        // queue. A batch of 3 items calls the delegate 3 times.
                        m_InstanceChangedDelegate( (InstanceOperationEvent) items[x] );
                    }
                break;
            }
            System.DateTime dtEnd = System.DateTime.Now;
            // The elapsed time covers list filling and all delegate calls for the batch. For
            // example, a start 100 ms and an end 350 ms into the same second log 250.
            Logger.Info( "EventsToMipManager.fireEvents() - Time to fire {0} \"{1}\" events = {2} (ms).", count, eventType, dtEnd.Subtract( dtStart ).TotalMilliseconds );
            
        }

        /// <summary>
        /// Static, so it is shared by all instances. fireEvents logs at Info once per batch, while
        /// the enqueue paths log at Debug.
        /// </summary>
        private static ILog                        Logger                  = LogManager.GetLogger(typeof(EventsToMipManager));

        /// <summary>
        /// Created with the object and never replaced, so a start after stop reuses the same
        /// manager. Its thread is the one that calls eventHandler.
        /// </summary>
        private QueueManager                       m_QueueManager          = new QueueManager();
        private List<LoggedEvent>                  m_LoggedEvents          = new List<LoggedEvent>();
        private List<State>                        m_States                = new List<State>();
        private List<BaseEvent>                    m_Events                = new List<BaseEvent>();
        private List<InstanceOperationEvent>       m_InstanceOperationEvents = new List<InstanceOperationEvent>();
        /// <summary>
        /// Set by initQueues and cleared by deinitQueues or by a failed init. eventHandler knows a
        /// batch's kind only by which of these four fields its handle equals.
        /// </summary>
        private QueueHandle                        m_hQueueInstOpEvents;
        private QueueHandle                        m_hQueueLoggedEvents;
        private QueueHandle                        m_hQueueStateChangeEvents;
        private QueueHandle                        m_hQueuePropStateChangeEvents;

        /// <summary>
        /// Null means that event kind is turned off. Set in start, cleared in stop, and read by the
        /// handling flags, the enqueue guards and fireEvents.
        /// </summary>
        private LoggedEventFiredDelegate           m_LoggedEventFiredDelegate           = null;
        private EventFiredDelegate                 m_EventFiredDelegate                 = null;
        private StateChangedDelegate               m_StateChangedDelegate               = null;
        private InstanceChangedDelegate            m_InstanceChangedDelegate            = null;
    }
}
