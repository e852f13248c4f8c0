/*
 * Bridges the OnGuard interface from ElrevexOnGuardFactory to the XProtect access control plugin
 * model for commands, states, events, alarms, credential holders and devices. Start must succeed
 * first. It starts OnGuard with four callback handlers and builds the event type maps, and until
 * then most public methods return null, empty or failed results. StartFetchConfiguration runs a
 * background task that rebuilds the maps, gathers command, event, state, unit and server types
 * plus the discovered devices into one ACMSConfiguration, and reports progress through a callback.
 * The callback handlers convert OnGuard data and pass it on to Plugin.Instance.AcSystem, and one
 * lock guards the shared event type maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elrevex.onguard;
using elrevex.onguard.data;
using elrevex.onguard.eventing;
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using VideoOS.Helpers.Shared.Plugins;
using VideoOS.Platform.AccessControl;


namespace OnGuard.SDK
{
    /// <summary>
    /// Holds one OnGuard instance at a time, together with the started flag, the fetch task and the
    /// event type maps. All of these are instance fields, so each AcApi keeps its own. The handlers
    /// given to OnGuard in Start are instance methods of this object, so OnGuard calls back into
    /// it.
    /// </summary>
    internal class AcApi
    {
        private static ILog Logger = LogManager.GetLogger(typeof(AcApi));
        /// <summary>
        /// These strings are both the id and the name of the server and unit types declared in
        /// FillUnitTypes. They are also the type id of each unit built from discovery, so a change
        /// to one constant changes both sides together.
        /// </summary>
        public const string INSTANCE_TYPE_ID_AC_SERVER = "ACServer";
        public const string INSTANCE_TYPE_ID_PANEL = "Panel";
        public const string INSTANCE_TYPE_ID_DOOR = "Door";
        public const string INSTANCE_TYPE_ID_READER = "Reader";
        public const string INSTANCE_TYPE_ID_INPUT = "Input";
        public const string INSTANCE_TYPE_ID_OUTPUT = "Output";
        public const string INSTANCE_TYPE_ID_ALARM_PANEL = "AlarmPanel";
        public const string INSTANCE_TYPE_ID_ALARM_MASK_GROUP = "AlarmMaskGroup";
        public const string INSTANCE_TYPE_ID_INTRUSION_MASK_GROUP = "IntrusionMaskGroup";

        /// <summary>
        /// StartFetchConfiguration sets these two together and clears them together when the fetch
        /// fails to start. CancelFetchConfiguration needs both to be non-null. Each new fetch
        /// replaces them.
        /// </summary>
        private System.Threading.Tasks.Task m_FetchConfigTask = null;
        private System.Threading.CancellationTokenSource m_FetchConfigCancelTokenSource = null;

        /// <summary>
        /// Null until Start runs and null again after Stop. IsRunning checks it, so most public
        /// methods do nothing while it is null.
        /// </summary>
        private IElrevexOnGuard m_ElrevexOnGuard = null;
        /// <summary>
        /// Assigned only when Start succeeds. ExecuteCommand reads its DisableCommands flag on
        /// every call.
        /// </summary>
        private SystemProperties m_SystemProperties = null;
        /// <summary>
        /// True only after OnGuard has started and both event type maps were built, and Stop resets
        /// it. IsRunning also needs the server to report that it is running, so this flag alone
        /// does not make the API usable.
        /// </summary>
        private bool m_Started = false;

        // Map to translate event type ids used by the Elrevex API to the ones used by XProtect (ACMS) and vice versa.
        // This map expected to have only enough entries to handle events configured in OnGuard,
        // i.e. a lot less than the number of possible/supported event types.
        private Dictionary<EventTypeMapKey, EventType> m_EventTypeMap = null;
        /// <summary>
        /// Built by getAcmsEventTypes, keyed by each event type's Type and SubType.
        /// eventFiredHandler converts events with it and FillEventTypes publishes its values to the
        /// configuration.
        /// </summary>
        private Dictionary<EventTypeMapKey, ACMSEventType> m_AcmsEventTypeMap = null;
        /// <summary>
        /// getEventTypesFromFile reads this file first. getEventTypesFromDb rewrites it in full
        /// whenever the file supplies no event type, so deleting the file makes the next map build
        /// reload from the OnGuard database.
        /// </summary>
        private readonly string EVENT_TYPES_FILE_PATH = Path.Combine(OnGuard.Settings.Settings.AppLocalPath, "EventTypes.csv");

        // Cred holder props to display in the MIP UI.
        private List<string> m_CredHolderPropsToDisplay = null;
        /// <summary>
        /// Read by getCredHolderPropsToDisplayFromFile. When it is absent or empty,
        /// getCredHolderPropsToDisplayFromCredHolder writes the property names of one credential
        /// holder here. The reader takes the lines as both the list and the order of the properties
        /// to display.
        /// </summary>
        private readonly string CRED_HOLDER_PROPS_FILE_PATH = Path.Combine(OnGuard.Settings.Settings.AppLocalPath, "CredHolderProps.dat");
        /// <summary>
        /// Both text lines start with // and the last line is blank, so the file reader skips the
        /// whole header. WriteLine then adds one more line break after it.
        /// </summary>
        public static readonly string CRED_HOLDER_PROP_FILE_HEADER = "// This file lists the card holder properties to be displayed in XProtect." + Environment.NewLine
                                                                        + "// The properties will be displayed in the order listed in this file." + Environment.NewLine
                                                                        + Environment.NewLine;

        #region Public method

        /// <summary>
        /// Does no work. Start must be called before any other method returns real data.
        /// </summary>
        public AcApi()
        {
        }

        /// <summary>
        /// The &amp;&amp; chain short-circuits, so OnGuard is asked to validate only when it has
        /// been started and the instance is present. Before Start this returns false whatever the
        /// credentials are.
        /// </summary>
        public bool IsValidCredentials(string server, string userName, string password)
        {
            Logger.Trace("AcApi.IsValidCredentials()");
            return m_Started && m_ElrevexOnGuard != null && m_ElrevexOnGuard.isValidCredentials(server, userName, password);
        }

        /// <summary>
        /// Gives the same result as IsRunning: connected means started, instance present and server
        /// running.
        /// </summary>
        public bool IsApiConnected()
        {
            return IsRunning();
        }

        /// <summary>
        /// All three conditions must hold. isServerRunning is asked on every call, so a server that
        /// goes down makes every guarded public method fail, even though m_Started stays true until
        /// Stop.
        /// </summary>
        public bool IsRunning()
        {
            return m_Started && m_ElrevexOnGuard != null && m_ElrevexOnGuard.isServerRunning();
        }

        public void Start(SystemProperties properties, Action<Guid, IEnumerable<ACMSState>> onStatesChanged, Action<Guid, IEnumerable<ACMSEvent>> onEventsOccured)
        {
            Logger.Trace("AcApi.Start()");

            // An instance that is already running is kept as it is. The new properties are not
            // stored and the handlers are not registered again.
            if (IsRunning())
            {
                Logger.Info("AcApi.Start() - Already running.");
                return;
            }

            // Cleared before starting so that any failure below leaves it false; the final check
            // then calls Stop.
            m_Started = false;
            m_ElrevexOnGuard = ElrevexOnGuardFactory.instance;
            // The four handlers are handed to OnGuard here and receive events, states and
            // credential holder changes once the start succeeds. Populating the maps must come
            // after this, because the database fallback in getEventTypesFromDb queries the started
            // instance and then writes the event types file.
            if (!m_ElrevexOnGuard.start(OnGuard.Settings.Settings.AppLocalPath,
                                      isUsingNewIds(),
                                      loggedEventFiredHandler,
                                      eventFiredHandler,
                                      stateChangedHandler,
                                      credentialHolderChangedHandler,
                                      properties.toDictionary()))
            {
                Logger.Error("AcApi.Start() - Failed to start the OnGuard interface.");
            }
            else if (!populateEventTypeMaps())
            {
                Logger.Error("AcApi.Start() - Failed to populate the event type maps.");
            }
            else
            {
                // The OnGuard instance is given the freshly built map under the lock, so the
                // assignment cannot interleave with a rebuild running in the fetch task.
                lock (m_EventTypeMapLock)
                {
                    m_ElrevexOnGuard.EventTypeMap = m_EventTypeMap;
                }

                // Stored only on success, so m_SystemProperties is set whenever m_Started is true.
                m_SystemProperties = properties;
                m_Started = true;
            }

            // Stop() releases the OnGuard instance, whichever step failed.
            if (!m_Started)
            {
                Stop();
            }
        }

        public void Stop()
        {
            Logger.Trace("AcApi.Stop()");

            // Any OnGuard instance is stopped and released, also one whose start failed part way or
            // whose server has gone down, and the started flag is reset.
            if (m_ElrevexOnGuard != null)
            {
                // A failed stop is only logged. The reference is dropped and the flag cleared
                // anyway, so a later Start obtains the instance from the factory again.
                if (!m_ElrevexOnGuard.stop())
                {
                    Logger.Error("AcApi.Stop() - Failed to stop the OnGuard interface.");
                }
                m_ElrevexOnGuard = null;
                m_Started = false;
            }
            else
            {
                Logger.Info("AcApi.Stop() - Already stopped.");
            }
        }

        public void StartFetchConfiguration(Guid id, SystemProperties properties, Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> onStatusChanged)
        {
            Logger.Trace("AcApi.StartFetchConfiguration()");

            try
            {
                // A stopped API is turned into an exception so that the shared catch block below
                // reports it through onStatusChanged as a failed fetch, instead of throwing to the
                // caller.
                if (!IsRunning())
                {
                    Logger.Error("AcApi.StartFetchConfiguration() - AcApi.Start() has not yet been called. Configuration fetching will not be started.");
                    throw new Exception("AcApi.StartFetchConfiguration() - AcApi.Start() has not yet been called.");
                }

                // Each fetch gets a fresh source. Any earlier source and task are replaced, so
                // CancelFetchConfiguration acts only on the latest fetch.
                m_FetchConfigCancelTokenSource = new System.Threading.CancellationTokenSource();
                // The fetch runs on the thread pool and this method returns at once. Progress, the
                // final configuration or a failure all arrive later through onStatusChanged,
                // called from that task.
                m_FetchConfigTask = System.Threading.Tasks.Task.Run(() => startFetchingConfiguration(id, properties, m_FetchConfigCancelTokenSource.Token, onStatusChanged));
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), "AcApi.StartFetchConfiguration()");

                // Both are cleared so that CancelFetchConfiguration finds nothing to cancel after
                // a fetch that never started.
                m_FetchConfigTask = null;
                m_FetchConfigCancelTokenSource = null;

                if (onStatusChanged != null)
                {
                    // Failure is reported with the message-only form of the event args. Progress
                    // and the finished configuration use the other constructors in
                    // startFetchingConfiguration.
                    var eventArgs = new ACMSFetchConfigurationStatusChangedEventArgs(id, null, "Fetching configuration failed.");
                    onStatusChanged(id, eventArgs);
                }
            }
        }

        public void CancelFetchConfiguration(Guid id, Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> onStatusChanged)
        {
            Logger.Trace("AcApi.CancelFetchConfiguration()");

            // Returns without sending any status when the API is not running, even if a fetch task
            // is still alive.
            if (!IsRunning())
            {
                Logger.Error("AcApi.CancelFetchConfiguration() - AcApi.Start() has not yet been called.");
                return;
            }

            // Both fields are null before the first fetch and after a fetch that failed to start.
            if (m_FetchConfigTask == null || m_FetchConfigCancelTokenSource == null)
            {
                Logger.Info("AcApi.CancelFetchConfiguration() - Null config task or cancellation token. There is nothing to cancel.");
                return;
            }

            try
            {
                // A finished fetch has already sent its final status, so no cancel status is sent
                // here.
                if (m_FetchConfigTask.IsCompleted)
                {
                    Logger.Info("AcApi.CancelFetchConfiguration() - Cancel operation ignored; task already completed.");
                    return;
                }

                Logger.Info("AcApi.CancelFetchConfiguration() - Cancelling task...");
                // With Cancel(true), an exception thrown by a callback registered on the token
                // comes out here at once; the catch below logs and rethrows it. The fetch task
                // sees the request at its next cancellation check.
                m_FetchConfigCancelTokenSource.Cancel(true);
                // This status goes out before the wait. The task's own catch in
                // startFetchingConfiguration can then send a second cancelled status from its own
                // thread.
                onStatusChanged(id, new ACMSFetchConfigurationStatusChangedEventArgs(id, null, "FetchConfiguration cancelled."));
                // Wait() blocks until the fetch task ends. The task always runs, and reports its own
                // cancellation, so Wait does not throw for a cancelled fetch.
                m_FetchConfigTask.Wait();

                Logger.Info("AcApi.CancelFetchConfiguration() - Cancelled task.");
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString(), "AcApi.CancelFetchConfiguration()");
                // Rethrown after logging, unlike StartFetchConfiguration, which turns errors into
                // a status callback.
                throw;
            }
        }

        public IEnumerable<CredentialHolder> GetCredentialHolders(Func<CredentialHolder, bool> fnPredicate = null)
        {
            Logger.Trace("AcApi.GetCredentialHolders()");

            // When the API is not running the result is an empty list, not null.
            List<CredentialHolder> credHolders = new List<CredentialHolder>();
            if (!IsRunning())
            {
                Logger.Error("AcApi.GetCredentialHolders() - AcApi.Start() has not yet been called.");
                return credHolders;
            }

            if (m_ElrevexOnGuard != null)
            {
                // While OnGuard is refreshing its holders, the result is a one-item list holding
                // the placeholder from getCredHoldersUpdatingInstance. The predicate is not
                // applied to that placeholder.
                if (m_ElrevexOnGuard.credHoldersAreAvailable())
                {
                    credHolders = m_ElrevexOnGuard.getCredentialHolders(false);

                    if (fnPredicate != null)
                    {
                        // RemoveAll keeps only the holders the predicate accepts. With five
                        // holders of which two match, two remain.
                        credHolders.RemoveAll(credHolder => !fnPredicate(credHolder));
                    }
                }
                else
                {
                    Logger.Debug("AcApi.GetCredentialHolders() - Cred holders being updated. No cred holders available.");
                    credHolders.Add(CredentialHolder.getCredHoldersUpdatingInstance());
                }
            }

            return credHolders;
        }

        public CredentialHolder GetCredentialHolder(string instanceId)
        {
            Logger.Trace("AcApi.GetCredentialHolder()");

            // A null result means the API is not running or the holder was not found. The
            // placeholder returned below means the holders are being refreshed, so the two results
            // carry different meanings.
            if (!IsRunning())
            {
                Logger.Error("AcApi.GetCredentialHolder() - AcApi.Start() has not yet been called.");
                return null;
            }

            CredentialHolder credHolder = null;
            if (m_ElrevexOnGuard != null)
            {
                if (m_ElrevexOnGuard.credHoldersAreAvailable())
                {
                    // A holder that is not found is logged and returned as null.
                    credHolder = m_ElrevexOnGuard.getCredentialHolder(instanceId, false, true);
                    if (null == credHolder)
                    {
                        Logger.Error("AcApi.GetCredentialHolder() - Failed to find credential holder with id = \"{0}\".", instanceId);
                    }
                }
                else
                {
                    Logger.Debug("AcApi.GetCredentialHolder() - Cred holders being updated. No cred holders available.");
                    credHolder = CredentialHolder.getCredHoldersUpdatingInstance();
                }
            }

            return credHolder;
        }

        public ACMSImage GetCredentialHolderImage(Guid systemId, string imageKey)
        {
            Logger.Trace("AcApi.GetCredentialHolderImage()");

            if (!IsRunning())
            {
                Logger.Error("AcApi.GetCredentialHolderImage() - AcApi.Start() has not yet been called.");
                return null;
            }

            // This call runs before the null check on m_ElrevexOnGuard below. It relies on
            // IsRunning() having already proven the instance non-null.
            if (!m_ElrevexOnGuard.credHoldersAreAvailable())
            {
                Logger.Debug("AcApi.GetCredentialHolderImage() - Cred holders being updated. No image available.");
                return null;
            }

            // Each exit for a missing picture or for empty bytes returns null before any image is
            // built.
            Picture picture = null;
            if (m_ElrevexOnGuard != null)
            {
                picture = m_ElrevexOnGuard.getPicture(imageKey, false, true);
                if (null == picture)
                {
                    Logger.Error("AcApi.GetCredentialHolderImage() - Failed to find picture with id = \"{0}\".", imageKey);
                    return null;
                }

                // A picture record without bytes counts as no image, so an empty stream is never
                // handed out.
                if (picture.Bytes == null || picture.Bytes.Length == 0)
                {
                    Logger.Info("AcApi.GetCredentialHolderImage() - Picture with id = \"{0}\" had no picture bytes.", imageKey);
                    return null;
                }
            }

            ACMSImage image = null;
            try
            {
                // The stream factory creates a new MemoryStream over the same byte array each time
                // it is called, so every reader starts at position zero. The content type is
                // always image/jpg, whatever the bytes contain.
                image = new ACMSImage(systemId, imageKey, "image/jpg", () => { return new System.IO.MemoryStream(picture.Bytes); });
            }
            catch(Exception e)
            {
                // A failure in the constructor is logged and reported as no image rather than
                // thrown.
                Logger.Error(e, "AcApi.GetCredentialHolderImage()");
                image = null;
            }

            return image;                                           
        }

        public Dictionary<string, State> GetStates(IEnumerable<string> instanceIds)
        {
            // Every failure path here returns null. A null result does not say whether the API was
            // down, the ids were null or OnGuard failed.
            if (!IsRunning())
            {
                Logger.Error("AcApi.GetStates() - AcApi.Start() has not yet been called.");
                return null;
            }

            if (instanceIds == null)
            {
                Logger.Error("AcApi.GetStates() - Invalid args.");
                return null;
            }

            if (m_ElrevexOnGuard == null)
            {
                Logger.Error("AcApi.GetStates() - Null IElrevexOnGuard instance.");
                return null;
            }

            // getStates takes a List, so the ids are copied. This also enumerates the caller's
            // sequence exactly once.
            List<string> instanceIdsList = new List<string>(instanceIds);
            Dictionary<string, State> states = m_ElrevexOnGuard.getStates(instanceIdsList);
            if (states == null)
            {
                Logger.Error("AcApi.GetStates() - Failed to get states.");
                return null;
            }

            return states;
        }

        public ACMSCommandResult ExecuteCommand(string instanceId, string commandTypeId)
        {
            Logger.Trace("AcApi.ExecuteCommand()");

            if (!IsRunning())
            {
                Logger.Error("AcApi.ExecuteCommand() - AcApi.Start() has not yet been called.");
                return null;
            }

            // Blank or whitespace-only ids get a failed result with a reason, not null.
            if (string.IsNullOrWhiteSpace(instanceId) || string.IsNullOrWhiteSpace(commandTypeId))
            {
                Logger.Error("AcApi.ExecuteCommand() - Invalid args. instanceId = {0}, commandTypeId = {1}", instanceId != null ? instanceId : "null", commandTypeId != null ? commandTypeId : "null");
                return new ACMSCommandResult(false, "Neither the instance id nor the command type id can be null or blank.");
            }

            Logger.Debug("AcApi.ExecuteCommand() -  instanceId = {0}, commandTypeId = {1}", instanceId != null ? instanceId : "null", commandTypeId != null ? commandTypeId : "null");

            // The disabled flag is checked before the command id is mapped, so while commands are
            // disabled even an unknown id gets the disabled message.
            if (m_SystemProperties.DisableCommands)
            {
                Logger.Debug("AcApi.ExecuteCommand() - Commands are currently disabled. Will not execute command \"{0}\".", commandTypeId);
                return new ACMSCommandResult(false, "Commands are currently disabled.");
            }

            // Zero is only a starting value: each accepted id overwrites it, and any other id
            // returns early. Matching ignores case, so an id equal to CommandOutputPulse.Id in any
            // casing maps to OutputPulse. These are the same 13 command types that
            // FillCommandTypes publishes and FillUnitTypes lists per unit type, so a new command
            // must be added in all three places.
            TCommandType commandType = 0;
            if (string.Compare(commandTypeId, AcSystem.CommandDoorOpen.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.DoorOpen;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModeDefault.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderDefault;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModeLocked.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderLock;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModeUnlocked.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderUnlock;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModeCardOnly.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderCardOnly;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModePinOrCard.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderPinOrCard;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModePinAndCard.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderPinAndCard;
            else if (string.Compare(commandTypeId, AcSystem.CommandReaderSetModeFacCodeOnly.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.ReaderFacCodeOnly;
            else if (string.Compare(commandTypeId, AcSystem.CommandOutputActivate.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.OutputActivate;
            else if (string.Compare(commandTypeId, AcSystem.CommandOutputDeactivate.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.OutputDeactivate;
            else if (string.Compare(commandTypeId, AcSystem.CommandOutputPulse.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.OutputPulse;
            else if (string.Compare(commandTypeId, AcSystem.CommandInputMask.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.InputMask;
            else if (string.Compare(commandTypeId, AcSystem.CommandInputUnmask.Id, StringComparison.InvariantCultureIgnoreCase) == 0)
                commandType = TCommandType.InputUnmask;
            else
            {
                Logger.Error("AcApi.ExecuteCommand() - Invalid command type id = \"{0}\".", commandTypeId);
                // An unrecognised id gives a failed result, not an exception.
                return new ACMSCommandResult(false, "Invalid command.");
            }


            if (m_ElrevexOnGuard != null)
            {
                // Only a true return from OnGuard is reported as success. The instance id is
                // passed through unchanged.
                if (m_ElrevexOnGuard.executeCommand(instanceId, commandType))
                {
                    return new ACMSCommandResult(true);
                }
                else
                {
                    Logger.Error("AcApi.ExecuteCommand() - Failed to execute command \"{0}\" on instance \"{1}\".", commandTypeId, instanceId);
                    return new ACMSCommandResult(false, "Command execution failed.");
                }
            }

            Logger.Error("AcApi.ExecuteCommand() - Null OnGuard instance.");
            return new ACMSCommandResult(false);
        }

        /// <summary>
        /// Acknowledges the OnGuard event behind an XProtect alarm. The serial number, panel, event
        /// type, alarm id and time are all recovered from the alarm's external event id.
        /// </summary>
        public void ackAlarm(ACMSAlarmChangedEventArgs e)
        {
            Logger.Trace("AcApi.ackAlarm()");

            if (!IsRunning())
            {
                Logger.Error("AcApi.ackAlarm() - AcApi.Start() has not yet been called.");
                return;
            }

            if (e == null)
            {
                Logger.Error("AcApi.ackAlarm() - Null args.");
                return;
            }

            ACMSAlarm acmsAlarm = e.Alarm;
            // Update carries the operator and the comment that become the acknowledgement notes,
            // so an alarm without an Update cannot be acknowledged.
            if (acmsAlarm == null || acmsAlarm.Update == null)
            {
                Logger.Error("AcApi.ackAlarm() - Null alarm/alarm update.");
                return;
            }

            Logger.Debug("AcApi.ackAlarm() - Ack'ing event id info = {0}. Alarm state = {1}", acmsAlarm.ExternalEventId, acmsAlarm.StateName);

            // These defaults only fill the out parameters. parseEventId supplies all five values
            // from the external event id.
            int serialNumber = -1;
            int panelId = -1;
            int alarmId = -1;
            DateTime alarmTime = DateTime.MinValue;

            // Parse some data out of the event id.
            LoggedEvent.TEventType eventType = 0;
            // If the id cannot be parsed, the alarm stays unacknowledged in OnGuard and only an
            // error is logged.
            if (!LoggedEvent.parseEventId(acmsAlarm.ExternalEventId, out serialNumber, out panelId, out eventType, out alarmId, out alarmTime))
            {
                Logger.Error("AcApi.ackAlarm() - Failed to parse event id info = {0}.", acmsAlarm.ExternalEventId);
                return;
            }

            // The notes are built from the operator and the comment. Operator Op with comment Note
            // gives "Op - Note". A comment alone gives just the comment, and neither gives an
            // empty string.
            string ackNotes = "";

            string operatorStr = acmsAlarm.Update.Operator;
            string commentStr = acmsAlarm.Update.Comment;

            if (!string.IsNullOrWhiteSpace(operatorStr))
            {
                ackNotes = operatorStr;
            }

            if (!string.IsNullOrWhiteSpace(commentStr))
            {
                ackNotes = string.IsNullOrWhiteSpace(ackNotes) ? commentStr : ackNotes + " - " + commentStr;
            }

            if (string.IsNullOrWhiteSpace(ackNotes))
            {
                ackNotes = "";
            }

            if (m_ElrevexOnGuard != null)
            {
                // The event type enum is passed as its int value, along with the serial number,
                // panel, alarm id and time parsed above.
                if (!m_ElrevexOnGuard.ackEvent(serialNumber, panelId, (int)eventType, alarmId, alarmTime, ackNotes))
                {
                    Logger.Error("AcApi.ackAlarm() - Failed to ack event id info = {0}.", acmsAlarm.ExternalEventId);
                    return;
                }
            }
        }

        public List<string> getCredHolderPropsToDisplay(CredentialHolder credHolder)
        {
            // The first list obtained is kept for the lifetime of this object. Later calls ignore
            // credHolder and do not reread the file.
            if (m_CredHolderPropsToDisplay != null)
            {
                return m_CredHolderPropsToDisplay;
            }

            // The out argument is the cache field itself, so a successful read fills the cache
            // directly.
            if (getCredHolderPropsToDisplayFromFile(out m_CredHolderPropsToDisplay) && m_CredHolderPropsToDisplay != null)
            {
                Logger.Info("AcApi.getCredHolderPropsToDisplay() - Got properties from disk file.");
                return m_CredHolderPropsToDisplay;
            }
            else
            {
                Logger.Info("AcApi.getCredHolderPropsToDisplay() - Failed to get properties from disk file. Will use all properties in the credential holder instance.");
            }


            // The fallback is every property name of the given holder, in its order.
            // getCredHolderPropsToDisplayFromCredHolder also writes these names to the props file,
            // so a later load can come from disk.
            if (getCredHolderPropsToDisplayFromCredHolder(credHolder, out m_CredHolderPropsToDisplay) && m_CredHolderPropsToDisplay != null)
            {
                Logger.Info("AcApi.getCredHolderPropsToDisplay() - Got properties from credential holder instance.");
                return m_CredHolderPropsToDisplay;
            }
            else
            {
                Logger.Info("AcApi.getCredHolderPropsToDisplay() - Failed to get properties from the credential holder instance.");
            }

            Logger.Error("AcApi.getCredHolderPropsToDisplay() - Failed to get properties.");
            // Null when neither the file nor the holder yields any property name.
            return null;
        }
        #endregion Public method

        #region Private method

        private bool isUsingNewIds()
        {
            // Path.GetFileName returns the last segment of AppLocalPath, so a path whose final
            // folder is named Foo gives the key Foo.
            string pluginKeyName = Path.GetFileName(OnGuard.Settings.Settings.AppLocalPath);
            bool usingNewIds = false;
            if (PluginUtils.getUsingNewIds(pluginKeyName, out usingNewIds))
            {
                return usingNewIds;
            }

            Logger.Error("AcApi.isUsingNewIds() - Failed to determine if the plugin is using new/old ids for plugin key name = \"{0}\". Will assume that the plugin is using new ids.", pluginKeyName);
            // When the setting cannot be read, new ids are assumed. Start passes this choice to
            // OnGuard.
            return true;
        }

        /// <summary>
        /// Guards m_EventTypeMap, m_AcmsEventTypeMap and the shared lookup key. The C# lock is
        /// reentrant on the same thread, so getAcmsEventTypes can take it again while
        /// populateEventTypeMaps holds it.
        /// </summary>
        private object m_EventTypeMapLock = new object();
        /// <summary>
        /// One key object is reused by every lookup in getEventTypeForEvent. Its fields are set and
        /// read only while the lock is held, which keeps concurrent lookups from overwriting each
        /// other's type and subtype.
        /// </summary>
        private EventTypeMapKey m_EventTypeMapKey = new EventTypeMapKey();
        /// <summary>
        /// Both maps are rebuilt under the lock. A map that fails to build keeps its earlier
        /// value, so logged events are still mapped with the maps populated before.
        /// </summary>
        private bool populateEventTypeMaps()
        {
            // Lookups through getEventTypeForEvent take the same lock, so they wait until the
            // rebuild has finished or failed.
            lock (m_EventTypeMapLock)
            {
                Dictionary<EventTypeMapKey, EventType> eventTypeMap = getEventTypes();
                if (eventTypeMap == null)
                {
                    Logger.Error("AcApi.populateEventTypeMaps() - Failed to get event types.");
                    return false;
                }
                // This must be stored before getAcmsEventTypes runs, because that method builds
                // the ACMS map by iterating m_EventTypeMap rather than taking the new map as an
                // argument.
                m_EventTypeMap = eventTypeMap;

                Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap = getAcmsEventTypes();
                if (acmsEventTypeMap == null)
                {
                    Logger.Error("AcApi.populateEventTypeMaps() - Failed to get ACMS event types.");
                    return false;
                }
                m_AcmsEventTypeMap = acmsEventTypeMap;

                return true;
            }
        }

        private void startFetchingConfiguration(Guid id, SystemProperties properties, System.Threading.CancellationToken cancellationToken, Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> onStatusChanged)
        {
            Logger.Trace("AcApi.startFetchingConfiguration()");

            try
            {
                if (onStatusChanged == null)
                {
                    throw new System.ArgumentException("AcApi.startFetchingConfiguration() - Null status changed action.");
                }

                // Progress is a running fraction. It is 0 at the start, and adding 0.1 for each of
                // the six preparation steps gives 0.6. The background updater then reports 0.6001,
                // 0.6002 and so on every three seconds from its own copy. Devices bring this
                // counter to 0.7, and completion jumps to 1.0.
                double progress = 0;
                checkCancelAndFireProgress(id, cancellationToken, 0, ref progress, "Configuration processing started.", onStatusChanged);

                // The maps are rebuilt on every fetch. Changes to the event types file, or
                // deleting it to force a reload from the OnGuard database, take effect here
                // without a restart.
                if (!populateEventTypeMaps())
                {
                    Logger.Error("AcApi.Start() - Failed to populate the event type maps.");
                    throw new Exception("Failed to populate the event type maps.");
                }

                lock (m_EventTypeMapLock)
                {
                    // OnGuard is given the rebuilt map, as in Start.
                    m_ElrevexOnGuard.EventTypeMap = m_EventTypeMap;
                }

                // Once cancellation is requested, each checkCancelAndFireProgress throws
                // OperationCanceledException. That skips the remaining steps and lands in the
                // catch below.
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Fetched event types.", onStatusChanged);

                // Build a list of ACMSElements.
                // The ACMSElements must not have been sent to MIPSDK at a point of time we do synchronization.
                List<ACMSElement> configElements = new List<ACMSElement>();

                // Fill in the command types.
                FillCommandTypes(configElements);
                // Event, state and unit types must come after the map rebuild: FillEventTypes
                // reads m_AcmsEventTypeMap, and FillUnitTypes gets its ids from m_EventTypeMap
                // through getEventTypeIdArray.
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed commands.", onStatusChanged);

                // Fill in the event types.
                FillEventTypes(configElements);
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed event types.", onStatusChanged);

                // Fill in the state types.
                FillStateTypes(configElements);
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed state types.", onStatusChanged);

                // Fill in the unit types.
                FillUnitTypes(configElements);
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed unit types.", onStatusChanged);

                // Fill in the servers.
                FillAcServers(configElements);
                // FillAcServers adds nothing when Plugin.Instance.AcSystem is null, and the fetch
                // carries on without a server element.
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed servers.", onStatusChanged);


                // The following section obtains config info from Elrevex.
                // We don't know how long this part will take to execute nor can the API notify us when complete.
                // Therefore, we will issue a set of BOGUS progress messages as the API is processing in an effort keep the MIP Admin UI updated.

                //   Start the updater thread.
                System.Threading.CancellationTokenSource progressUpdaterCancelTokenSource = new System.Threading.CancellationTokenSource();
                // progress is passed by value, so the updater advances its own copy and the
                // counter here stays at 0.6. The updater has its own token source so that the end
                // of discovery can stop it, and it also watches the fetch token.
                startBogusProgressUpdater(id, progressUpdaterCancelTokenSource, cancellationToken, 0.0001, progress, "Processing devices...", onStatusChanged);

                // Discovery receives the fetch token and can run for a long time. The try/finally
                // stops the updater whether discovery returns or throws.
                try
                {
                    // OnGuard API start; get devices; advance progress.
                    FillPhysicalHierarchy(cancellationToken, configElements);
                }
                finally
                {
                    // Cancelling only signals the updater. It exits at its next token check, which
                    // comes within one three-second sleep.
                    progressUpdaterCancelTokenSource.Cancel();
                }

                // Failures inside discovery are only logged there, so this step is reached with
                // whatever devices were added, possibly none.
                checkCancelAndFireProgress(id, cancellationToken, 0.1, ref progress, "Processed devices.", onStatusChanged);

                // Now tell MIPSDK what we have. Once complete, do not change the elements.
                var eventArgs = new ACMSFetchConfigurationStatusChangedEventArgs(id, null, 1.0, "Fetching configuration complete.");
                // Two callbacks finish the fetch: this one with progress 1.0 and a message, then
                // one that carries the configuration itself.
                onStatusChanged(id, eventArgs);

                // The elements are built first and wrapped only now, stamped with the current UTC
                // time.
                var configuration = new ACMSConfiguration(DateTime.UtcNow, configElements);
                eventArgs = new ACMSFetchConfigurationStatusChangedEventArgs(id, null, configuration);
                onStatusChanged(id, eventArgs);

                Logger.Info("AcApi.startFetchingConfiguration() - Completed successfully.");
            }
            catch (Exception e)
            {
                // Cancellation is not logged as an error; every other exception is.
                if (!(e is System.OperationCanceledException))
                {
                    Logger.Error(e, "AcApi.startFetchingConfiguration()");
                }

                // The message follows the token, not the exception type, so a failure after
                // cancellation was requested is reported as cancelled.
                string msg = cancellationToken.IsCancellationRequested ? "Fetching configuration cancelled." : "Fetching configuration failed.";
                var eventArgs = new ACMSFetchConfigurationStatusChangedEventArgs(id, null, msg);
                onStatusChanged(id, eventArgs);
            }
        }

        private Dictionary<EventTypeMapKey, ACMSEventType> getAcmsEventTypes()
        {
            // Get the ACMS categories.
            Dictionary<int, ACMSCategoryInfo> eventCatMap = AcSystem.getEventCategoryMap();
            // Without the category map the whole ACMS map fails, and populateEventTypeMaps fails
            // with it.
            if (eventCatMap == null)
            {
                Logger.Error("AcApi.getAcmsEventTypes() - Failed to get event categories.");
                return null;
            }

            Dictionary<EventTypeMapKey, ACMSEventType> acmsEventTypeMap = new Dictionary<EventTypeMapKey, ACMSEventType>();
            // Iterating m_EventTypeMap needs the lock. populateEventTypeMaps already holds it, and
            // re-entering the lock is allowed.
            lock (m_EventTypeMapLock)
            {
                ACMSCategoryInfo acmsCat = null;
                ACMSEventType acmsEventType;
                EventType elrevexEventType;
                List<string> catIds = new List<string>();

                // Create an ACMS event type from each Elrevex event type.
                foreach (var mapEntry in m_EventTypeMap)
                {
                    // Each OnGuard event type in the map yields one ACMS event type.
                    elrevexEventType = mapEntry.Value;

                    catIds.Clear();
                    // The category is looked up by the type number alone, so all subtypes of one
                    // type share a category. A type without an entry gets only the built-in
                    // categories below, if any.
                    acmsCat = eventCatMap.ContainsKey(elrevexEventType.Type) ? eventCatMap[elrevexEventType.Type] : null; // Yes, it happens!
                    if (acmsCat != null)
                    {
                        // This category is tied to the event type itself; it help determine the icon to use.
                        catIds.Add(acmsCat.Id);
                    }

                    // XProtect has built-in categories to represent card holder access.
                    // Therefore, the built-in categories will be used instead of creating new ones.
                    switch (elrevexEventType.Type)
                    {
                        // Granted and denied access both join the built-in access request category
                        // plus their own credential holder category. For a granted event whose
                        // type has a category, catIds ends as that category, AccessRequest and
                        // CredentialHolderAccessGranted.
                        case Constants.EVENTTYPE_ACCESS_GRANTED:
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.AccessRequest);
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.CredentialHolderAccessGranted);
                            break;

                        case Constants.EVENTTYPE_ACCESS_DENIED:
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.AccessRequest);
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.CredentialHolderAccessDenied);
                            break;

                        // Duress maps to the built-in Warning category and trouble maps to Alarm.
                        // All other types get no built-in category.
                        case Constants.EVENTTYPE_DURESS:
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.Warning);
                            break;

                        case Constants.EVENTTYPE_TROUBLE:
                            catIds.Add(TypeCategories.ACBuiltInEventTypeCategories.Alarm);
                            break;

                        default:
                            break;
                    } // switch elrevexEventType

                    // The id and name come from MipId and MipDescription. Every type uses the
                    // Event.png icon and has no properties.
                    acmsEventType = new ACMSEventType(elrevexEventType.MipId, elrevexEventType.MipDescription, "Event.png", Enumerable.Empty<ACMSProperty>(), catIds);

                    try
                    {
                        // Dictionary.Add throws on a repeated type and subtype key. The duplicate
                        // is logged and skipped, and the first entry stays.
                        acmsEventTypeMap.Add(new EventTypeMapKey(elrevexEventType.Type, elrevexEventType.SubType), acmsEventType);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "AcApi.getAcmsEventTypes() - Failed to add ACMS event type to map. Type = {0}, subType = {1}.", elrevexEventType.Type, elrevexEventType.SubType);
                    }
                } // end of fill map and list
            } // end of locked get maps section

            return acmsEventTypeMap;
        }

        private Dictionary<EventTypeMapKey, EventType> getEventTypes()
        {
            // Try to get the event types from disk file.
            // This file can be used to develop plugin/map between Elrevex and XP event types.
            // The content of this file can be copied to the Elrevex event types file used by the API driver.

            // Nice if there were a set of Elrevex events that were "officially sanctioned" by the API team, but there isn't.
            // In order to be able to define "non-defined" Elrevex event types on the SDK side and handle the event right, we'll have to force the issue.

            // Doing so requires us to know how the "driver" event map file gets generated & used.
            // Seems to work as follows:
            // Locally:
            // * Toy with server publisher settings and fire a bunch of Elrevex events.
            // * Grab event types from the application event log generated by the API driver,
            //   i.e. the event log messages entered on startup reading the event types from the Elrevex database
            //   where these event types are defined.
            // * Add event types to be recognized to the Elrevex database, if we want to use that method.
            // * Create a local event type file.
            //
            // In the real world:
            // * Driver comes up; reads Elrevex database and creates in-memory event type map of serialized event types.
            // * Generates a disk file of serialized event types and stores in the app data folder: C:\ProgramData\Milestone\Plugins\OnGuardAcmServer.
            //   The serialized event types are exactly the same contained in the disk file created locally by the developer.
            // * Checks if the disk file exists; and does not try to write event types to the Elrevex db.
            // On subsequent driver starts:
            // * The driver checks to see if the event type file already exists.
            //   If it does, it skips writing any Elrevex db event types to disk, but still reads all event types (including
            //   any developer-generated event types at the end of the file) into memory.
            // So, if we manually define event types and are able to get them entered on this step, then the event types
            // will be restored when either this plugin or the Milestone Admin gets restarted. Here, we've defined our own
            // ACMS_ prefixed event types.
            // We've simplified above explanation; see also: PrintUtils.dumpEventToMipEventType, PrintUtils.dumpEventTypes.

            Dictionary<EventTypeMapKey, EventType> eventTypes = null;

            // A file that exists but yields no event types falls through to the database, which
            // then overwrites the file.
            if (getEventTypesFromFile(out eventTypes) && eventTypes != null)
            {
                Logger.Info("AcApi.getEventTypes() - Got event types from disk file.");
                return eventTypes;
            }
            else
            {
                Logger.Info("AcApi.getEventTypes() - Failed to get event types from disk file. Will fetch them from the database.");
            }


            if (getEventTypesFromDb(out eventTypes) && eventTypes != null)
            {
                Logger.Info("AcApi.getEventTypes() - Got event types from the database.");
                return eventTypes;
            }
            else
            {
                Logger.Info("AcApi.getEventTypes() - Failed to get event types from the database.");
            }

            Logger.Error("AcApi.getEventTypes() - Failed to get event types.");
            return null;
        }

        private bool getEventTypesFromFile(out Dictionary<EventTypeMapKey, EventType> eventTypes)
        {
            eventTypes = null;

            if (!File.Exists(EVENT_TYPES_FILE_PATH))
            {
                Logger.Debug("AcApi.getEventTypesFromFile() - The event type disk file \"{0}\" does not exist.", EVENT_TYPES_FILE_PATH);
                return false;
            }

            eventTypes = new Dictionary<EventTypeMapKey, EventType>();
            try
            {
                using (StreamReader sr = new StreamReader(EVENT_TYPES_FILE_PATH))
                {
                    string line = null;
                    EventType elrevexEventType = null;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // Only lines that begin with // count as comments. Leading spaces are not
                        // trimmed, so an indented // line is parsed as an event type.
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                        {
                            continue;
                        }

                        // Mostly for example purposes, the event type file entries could be checked/invalidated, filtered, altered, etc., knowing that each file entry file corresponds to a Elrevex event type.
                        elrevexEventType = EventType.fromSerializationStr(line);
                        // A line that fails to parse is logged and skipped, and the remaining
                        // lines still load.
                        if (elrevexEventType == null)
                        {
                            Logger.Error("AcApi.getEventTypesFromFile() - Failed to parse serialized event type.");
                        }
                        else
                        {
                            elrevex.onguard.Utils.addEventTypeToMap("AcApi.getEventTypesFromFile", elrevexEventType, eventTypes);
                        }
                    } // end while line read not null
                } // end of stream reader using block
            }
            catch (Exception e)
            {
                Logger.Error(e, "AcApi.getEventTypesFromFile() - Failed reading event types from disk.");
                // Any read error fails the whole file load, so getEventTypes falls back to the
                // database.
                return false;
            }

            // A file holding only comments, blank lines or unparsable lines counts as a failure.
            bool success = eventTypes.Count > 0;
            if (!success)
            {
                Logger.Error("AcApi.getEventTypesFromFile() - Failed to get event types from disk file.");
            }

            return success;
        }

        private bool getEventTypesFromDb(out Dictionary<EventTypeMapKey, EventType> eventTypes)
        {
            eventTypes = null;

            // Get the Elrevex event types.
            List<EventType> elrevexEventTypes = m_ElrevexOnGuard.getEventTypes();
            // A null list from the started OnGuard instance means no map can be built from the
            // database.
            if (elrevexEventTypes == null)
            {
                Logger.Error("AcApi.getEventTypesFromDb() - Failed to get event types.");
                return false;
            }

            eventTypes = new Dictionary<EventTypeMapKey, EventType>();
            // Descriptions are compared ignoring case. A repeated description gets its Name
            // appended: the first "Alarm" stays as it is, and a second one named Y becomes "Alarm
            // (Y)". The new text also joins the set. The EventType object itself is changed, so
            // the suffixed description is the one that gets serialized and mapped.
            HashSet<string> uniqueDescriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // append is false, so every database load rewrites the file from scratch.
                using (StreamWriter sw = new StreamWriter(EVENT_TYPES_FILE_PATH, false))
                {
                    string eventTypeSerStr = null;
                    foreach (EventType elrevexEventType in elrevexEventTypes)
                    {
                        if (uniqueDescriptions.Contains(elrevexEventType.Description))
                        {
                            elrevexEventType.Description = string.Format("{0} ({1})", elrevexEventType.Description, elrevexEventType.Name);
                        }
                        uniqueDescriptions.Add(elrevexEventType.Description);

                        // Serialize the Elrevex event type and store the serialized string in the Elrevex event map file.
                        eventTypeSerStr = elrevexEventType.toSerializationStr();
                        // An event type that serializes to a blank string is left out of the file
                        // but still added to the map.
                        if (!string.IsNullOrWhiteSpace(eventTypeSerStr))
                        {
                            sw.WriteLine(eventTypeSerStr);
                        }

                        elrevex.onguard.Utils.addEventTypeToMap("AcApi.getEventTypesFromDb", elrevexEventType, eventTypes);
                    } // end foreach elrevex event type
                } // end of stream writer using block

                // Returns true even when OnGuard returned an empty list; the map is then empty.
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "AcApi.getEventTypesFromDb() - Failed writing event types to disk.");

                // On a write error the file is deleted, so a later getEventTypesFromFile does not
                // read a partly written list. Because false is returned, the caller discards the
                // map.
                File.Delete(EVENT_TYPES_FILE_PATH);
            }

            return false;
        }

        private bool getCredHolderPropsToDisplayFromFile(out List<string> propsToDisplay)
        {
            propsToDisplay = null;

            if (!File.Exists(CRED_HOLDER_PROPS_FILE_PATH))
            {
                Logger.Debug("AcApi.getCredHolderPropsToDisplayFromFile() - The property disk file \"{0}\" does not exist.", CRED_HOLDER_PROPS_FILE_PATH);
                return false;
            }

            propsToDisplay = new List<string>();
            try
            {
                using (StreamReader sr = new StreamReader(CRED_HOLDER_PROPS_FILE_PATH))
                {
                    string line = null;
                    string prop = null;

                    while ((line = sr.ReadLine()) != null)
                    {
                        // The same rule as for the event types file applies: blank lines and lines
                        // that begin with // are skipped.
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                        {
                            continue;
                        }

                        // Names are trimmed and kept in file order, duplicates included. That
                        // order is the display order.
                        prop = line.Trim();
                        propsToDisplay.Add(prop);
                    } // end while line read not null
                } // end of stream reader using block
            }
            catch (Exception e)
            {
                Logger.Error(e, "AcApi.getCredHolderPropsToDisplayFromFile() - Failed reading properties from disk.");
                return false;
            }

            bool success = propsToDisplay.Count > 0;
            if (!success)
            {
                Logger.Error("AcApi.getCredHolderPropsToDisplayFromFile() - Failed to get properties from disk file.");
            }

            return success;
        }

        private bool getCredHolderPropsToDisplayFromCredHolder(CredentialHolder credHolder, out List<string> propsToDisplay)
        {
            propsToDisplay = null;

            // We don't know if all credential holder instances would have the same set of properties.

            if (null == credHolder || null == credHolder.CardHolder || credHolder.CardHolder.Properties == null)
            {
                Logger.Error("AcApi.getCredHolderPropsToDisplayFromCredHolder() - Invalid credential holder.");
                return false;
            }

            // A holder with an empty property collection supplies no names.
            if (credHolder.CardHolder.Properties.Count == 0)
            {
                Logger.Error("AcApi.getCredHolderPropsToDisplayFromCredHolder() - The credential holder had no properties.");
                return false;
            }

            propsToDisplay = new List<string>();
            foreach (var entry in credHolder.CardHolder.Properties)
            {
                // Blank names are skipped, so a holder whose names are all blank yields no list.
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    Logger.Error("AcApi.getCredHolderPropsToDisplayFromCredHolder() - Unexpected null/blank property name will be skipped.");
                    continue;
                }

                // Names follow the enumeration order of the Properties collection.
                propsToDisplay.Add(entry.Key);
            }

            if (propsToDisplay.Count == 0)
            {
                Logger.Error("AcApi.getCredHolderPropsToDisplayFromCredHolder() - The credential holder had no valid property names.");
                return false;
            }

            // Write props to file; log any error.
            try
            {
                // The file is overwritten with the header followed by one name per line.
                // getCredHolderPropsToDisplayFromFile reads the names back in the same order.
                using (StreamWriter sw = new StreamWriter(CRED_HOLDER_PROPS_FILE_PATH, false))
                {
                    sw.WriteLine(CRED_HOLDER_PROP_FILE_HEADER);
                    foreach (var prop in propsToDisplay)
                    {
                        sw.WriteLine(prop);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "AcApi.getCredHolderPropsToDisplayFromCredHolder() - Failed writing property names to disk.");
                // A failed write deletes the file and the method returns false.
                File.Delete(CRED_HOLDER_PROPS_FILE_PATH);
            }

            return false;
        }

        private string[] getEventTypeIdArray()
        {
            // Returns the MipId of every mapped event type plus the server connected and
            // disconnected event ids, so three mapped types give five ids. Duplicate MipIds are
            // not removed.
            lock (m_EventTypeMapLock)
            {
                if (m_EventTypeMap != null && m_EventTypeMap.Count > 0)
                {
                    List<string> ids = new List<string>();
                    ids.AddRange(m_EventTypeMap.Values.Select(et => et.MipId));

                    ids.Add(AcSystem.EventServerConnected.Id);
                    ids.Add(AcSystem.EventServerDisconnected.Id);

                    return ids.ToArray();
                }

                // With no map the array is empty, and even the two server event ids are left out.
                return Enumerable.Empty<string>().ToArray();
            }
        }

        private void FillAcServers(List<ACMSElement> configElements)
        {
            Logger.Trace("AcApi.FillAcServers()");

            if (configElements == null)
            {
                throw new System.ArgumentException("AcApi.FillAcServers() - Null element list.");
            }

            // Without AcSystem no server element is added, because its id comes from AcSystem.
            if (!checkAcSystem("FillAcServers"))
            {
                return;
            }

            // We'll assume everything above ACS Server is under the same (Milestone) system with the same id.
            ACMSServer server = new ACMSServer(Plugin.Instance.AcSystem.ServerOperationableId, Plugin.Instance.AcSystem.ServerOperationableId, AcSystem.StateServerConnected.IconKey, Enumerable.Empty<ACMSProperty>(), INSTANCE_TYPE_ID_AC_SERVER);
            // ServerOperationableId serves as both id and name. INSTANCE_TYPE_ID_AC_SERVER ties
            // this server to the server type declared in FillUnitTypes.
            configElements.Add(server);
        }

        private void FillUnitTypes(List<ACMSElement> configElements)
        {
            Logger.Trace("AcApi.FillUnitTypes()");

            if (configElements == null)
            {
                throw new System.ArgumentException("AcApi.FillUnitTypes() - Null element list.");
            }

            // Even though more than one ACS Server is allowed by MIPSDK configuration, we'll
            // only support one at this time. The ACS Server instance id used by the Elrevex
            // API isn't know at this point. Therefore, the device unit's id cannot be populated.
            // The client user interface does not access the unit's id field; instead, it uses the parent's
            // id when it issues commands and fetches states. Therefore, we'll populate with a dummy value.

            string[] eventTypeIds = getEventTypeIdArray();

            // Every type built here gets the same eventTypeIds array, so any unit can raise any
            // mapped event. The state ids listed for each type must also be published by
            // FillStateTypes, and the command ids by FillCommandTypes. The server type lists no
            // commands.
            configElements.Add(new ACMSServerType(INSTANCE_TYPE_ID_AC_SERVER, INSTANCE_TYPE_ID_AC_SERVER, AcSystem.StateServerConnected.IconKey, Enumerable.Empty<ACMSProperty>(), Enumerable.Empty<string>(), new string[] { AcSystem.StateServerUnknown.Id, AcSystem.StateServerConnected.Id, AcSystem.StateServerDisconnected.Id }, Enumerable.Empty<string>(), eventTypeIds));

            // For grins, a panel must be operational. OnGuard doesn't use this to gauge "operational health."
            // If we're looking at a panel status, we're gonna make it part of the device hierarchy.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_PANEL, INSTANCE_TYPE_ID_PANEL, AcSystem.StatePanelOnline.IconKey,
                                                new ACMSProperty[] { new ACMSProperty("PanelType", ""), new ACMSProperty("WorkStation", ""), new ACMSProperty("SegmentId", "") },
                                                Enumerable.Empty<string>(),
                                                new string[] { AcSystem.StatePanelUnknown.Id,
                                                               AcSystem.StatePanelOffline.Id,
                                                               AcSystem.StatePanelOnline.Id,
                                                               AcSystem.StatePanelOptionsMismatch.Id,
                                                               AcSystem.StatePanelCabinetTamper.Id,
                                                               AcSystem.StatePanelPowerFailure.Id,
                                                               AcSystem.StatePanelDownloadFirmware.Id },
                                                Enumerable.Empty<string>(),
                                                eventTypeIds));

            // The door type takes the built-in Door category and a single command,
            // CommandDoorOpen. It declares no properties, although door units carry an InstanceId
            // property.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_DOOR, INSTANCE_TYPE_ID_DOOR, Milestone.ACMServer.Plugins.ACMSBuiltInIconKeys.DoorClosedLocked,
                                                Enumerable.Empty<ACMSProperty>(),
                                                new string[] { TypeCategories.ACBuiltInUnitTypeCategories.Door },
                                                new string[] { AcSystem.StateDoorClosed.Id,
                                                               AcSystem.StateDoorOpen.Id,
                                                               AcSystem.StateDoorLocked.Id,
                                                               AcSystem.StateDoorUnlocked.Id,
                                                               AcSystem.StateDoorForced.Id,
                                                               AcSystem.StateDoorHeld.Id,
                                                               AcSystem.StateDoorUnknown.Id,
                                                               AcSystem.StateDoorTamper.Id,
                                                               AcSystem.StateDoorPowerFailure.Id,
                                                               AcSystem.StateDoorOnline.Id,
                                                               AcSystem.StateDoorOffline.Id },
                                                 new string[] { AcSystem.CommandDoorOpen.Id },
                                                 eventTypeIds));

            // The reader property names match those set in addAcmsUnitsForReader, with empty
            // defaults. The seven mode commands here are the reader branches of ExecuteCommand.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_READER, INSTANCE_TYPE_ID_READER, "Reader_Locked.png", new ACMSProperty[]
                                                {
                                                    new ACMSProperty("ReaderId", ""),
                                                    new ACMSProperty("PanelId", ""),
                                                    new ACMSProperty("DisplayName", ""),
                                                    new ACMSProperty("HostName", ""),
                                                    new ACMSProperty("TimeAttendanceType", ""),
                                                    new ACMSProperty("Mode", ""),
                                                    new ACMSProperty("HardwareStatus", "")
                                                },
                                                new string[] { TypeCategories.ACBuiltInUnitTypeCategories.AccessPoint },
                                                new string[] { AcSystem.StateReaderUnknown.Id,
                                                               AcSystem.StateReaderOnline.Id,
                                                               AcSystem.StateReaderOffline.Id,
                                                               AcSystem.StateReaderOpen.Id,
                                                               AcSystem.StateReaderLocked.Id,
                                                               AcSystem.StateReaderClosed.Id,
                                                               AcSystem.StateReaderUnlocked.Id,
                                                               AcSystem.StateReaderForced.Id,
                                                               AcSystem.StateReaderHeld.Id,
                                                               AcSystem.StateReaderTamper.Id,
                                                               AcSystem.StateReaderPowerFailure.Id,
                                                               AcSystem.StateReaderModeCardAndPin.Id,
                                                               AcSystem.StateReaderModeCardOnly.Id,
                                                               AcSystem.StateReaderModePinOrCard.Id,
                                                               AcSystem.StateReaderModeFacilityCodeOnly.Id,
                                                               AcSystem.StateReaderModeLocked.Id,
                                                               AcSystem.StateReaderModeUnlocked.Id },
                                                 new string[] { AcSystem.CommandReaderSetModeDefault.Id,
                                                                AcSystem.CommandReaderSetModeLocked.Id,
                                                                AcSystem.CommandReaderSetModeUnlocked.Id,
                                                                AcSystem.CommandReaderSetModeCardOnly.Id,
                                                                AcSystem.CommandReaderSetModePinOrCard.Id,
                                                                AcSystem.CommandReaderSetModePinAndCard.Id,
                                                                AcSystem.CommandReaderSetModeFacCodeOnly.Id },
                                                 eventTypeIds));

            // Inputs under readers and under alarm panels share this type. Its property names
            // match those set in both places, and it accepts mask and unmask.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_INPUT, INSTANCE_TYPE_ID_INPUT, AcSystem.StateInputOnline.IconKey,
                                                new ACMSProperty[] { new ACMSProperty("Id", ""), new ACMSProperty("ParentId", ""), new ACMSProperty("PanelId", ""), new ACMSProperty("InputId", ""), new ACMSProperty("HostName", "") },
                                                Enumerable.Empty<string>(),
                                                new string[] { AcSystem.StateInputUnknown.Id,
                                                               AcSystem.StateInputOnline.Id,
                                                               AcSystem.StateInputOffline.Id,
                                                               AcSystem.StateInputTriggered.Id,
                                                               AcSystem.StateInputCancelled.Id,
                                                               AcSystem.StateInputMasked.Id },
                                                 new string[] { AcSystem.CommandInputMask.Id,
                                                                AcSystem.CommandInputUnmask.Id },
                                                 eventTypeIds));

            // Outputs likewise share one type, with activate, deactivate and pulse commands.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_OUTPUT, INSTANCE_TYPE_ID_OUTPUT, AcSystem.StateOutputOnline.IconKey,
                                                new ACMSProperty[] { new ACMSProperty("Id", ""), new ACMSProperty("ParentId", ""), new ACMSProperty("PanelId", ""), new ACMSProperty("OutputId", ""), new ACMSProperty("Duration", ""), new ACMSProperty("HostName", "") },
                                                Enumerable.Empty<string>(),
                                                new string[] { AcSystem.StateOutputUnknown.Id,
                                                               AcSystem.StateOutputOnline.Id,
                                                               AcSystem.StateOutputOffline.Id,
                                                               AcSystem.StateOutputTriggered.Id,
                                                               AcSystem.StateOutputCancelled.Id },
                                                 new string[] { AcSystem.CommandOutputActivate.Id,
                                                                AcSystem.CommandOutputDeactivate.Id,
                                                                AcSystem.CommandOutputPulse.Id },
                                                 eventTypeIds));

            // Alarm panels have states but no commands.
            configElements.Add(new ACMSUnitType(INSTANCE_TYPE_ID_ALARM_PANEL, INSTANCE_TYPE_ID_ALARM_PANEL, AcSystem.StateAlarmPanelOnline.IconKey,
                                                new ACMSProperty[] { new ACMSProperty("Id", ""), new ACMSProperty("PanelId", ""), new ACMSProperty("ControlType", "") },
                                                Enumerable.Empty<string>(),
                                                new string[] { AcSystem.StateAlarmPanelUnknown.Id,
                                                               AcSystem.StateAlarmPanelOffline.Id,
                                                               AcSystem.StateAlarmPanelOnline.Id,
                                                               AcSystem.StateAlarmPanelOptionsMismatch.Id,
                                                               AcSystem.StateAlarmPanelTamper.Id,
                                                               AcSystem.StateAlarmPanelPowerFailure.Id },
                                                 Enumerable.Empty<string>(),
                                                 eventTypeIds));
        }

        private void FillPhysicalHierarchy(System.Threading.CancellationToken cancellationToken, List<ACMSElement> configElements)
        {
            Logger.Trace("AcApi.FillPhysicalHierarchy()");

            if (configElements == null)
            {
                throw new System.ArgumentException("AcApi.FillPhysicalHierarchy() - Null element list.");
            }

            // Without an instance no devices are added, and the fetch still completes with only
            // the types and the server.
            if (m_ElrevexOnGuard == null)
            {
                Logger.Error("AcApi.FillPhysicalHierarchy() - Null IElrevexOnGuard instance.");
                return;
            }

            // Using one "big" call (elrevex.onguard.IElrevexOnGuard.doDiscovery), Elrevex will generate
            // lists of devices, which can then be massaged into ACMS units in some prescribed fashion.
            // It is presumed the host (ACS Server) is the base of the hierarchy.

            DiscoveryResults discoveryResults = null;
            // Discovery gets the fetch token so a cancel can reach it. If discovery fails, the
            // configuration is still sent, just without devices.
            if (!m_ElrevexOnGuard.doDiscovery(out discoveryResults, cancellationToken))
            {
                Logger.Error("AcApi.FillPhysicalHierarchy() - Discovery failed.");
                return;
            }

            // Each panel object is matched against the discovered doors and alarm panels,
            // which are arranged beneath it in the unit hierarchy.

            foreach (Panel panel in discoveryResults.panels)
            {
                // Cancellation is checked between panels and again for each door and module. A
                // cancel stops the hierarchy part way by throwing up to
                // startFetchingConfiguration.
                cancellationToken.ThrowIfCancellationRequested();
                // Every panel is given all discovered doors and I/O modules. The per-device
                // methods keep only those whose PanelId equals this panel's, so 3 panels and 10
                // doors make 30 checks.
                addAcmsUnitsForPanel(cancellationToken, configElements, panel, discoveryResults.doors, discoveryResults.ioControlModules);
            }
        }

        private void addAcmsUnitsForPanel(System.Threading.CancellationToken cancellationToken, List<ACMSElement> configElements, Panel panel, List<Door> doors, List<IoControlModule> alarmPanels)
        {
            Logger.Trace("AcApi.addAcmsUnitsForPanel()");

            if (configElements == null)
            {
                Logger.Error("AcApi.addAcmsUnitsForPanel() - Invalid args.");
                return;
            }

            if (null == panel)
            {
                Logger.Error("AcApi.addAcmsUnitsForPanel() - Null panel.");
                return;
            }

            // Panels are top-level units with a null parent. Their Id becomes the parent id of the
            // matched doors and alarm panels.
            ACMSUnit panelUnit = new ACMSUnit(panel.Id, panel.DisplayName, AcSystem.StatePanelOnline.IconKey,
                                            new ACMSProperty[] { new ACMSProperty("InstanceId", panel.InstanceId),
                                                                 new ACMSProperty("PanelType", panel.PanelType),
                                                                 new ACMSProperty("WorkStation", panel.WorkStation),
                                                                 new ACMSProperty("SegmentId", panel.SegmentId.ToString()),
                                                                 new ACMSProperty("InstanceId", panel.InstanceId) // Until "empty" properties are supported.
                                                                 },
                                            INSTANCE_TYPE_ID_PANEL, // The "panel" instance type was defined/created by us.
                                            null); // No parent id, which Elrevex refers to as a "system level devices."
            configElements.Add(panelUnit);

            // Find the doors connected to the panel.
            if (doors != null)
            {
                foreach (Door panelDoor in doors)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Both ids of the panel are passed: its unit id is used as the parent, and its
                    // numeric PanelId is used for matching.
                    addAcmsUnitsForPanelDoor(configElements, panel.Id, panel.PanelId, panelDoor);
                }
            }

            // Find the alarm panels connected to the panel.
            if (alarmPanels != null)
            {
                foreach (IoControlModule panelAlarmPanel in alarmPanels)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    addAcmsUnitsForPanelAlarmPanel(configElements, panel.Id, panel.PanelId, panelAlarmPanel);
                }
            }
        }

        private void addAcmsUnitsForPanelDoor(List<ACMSElement> configElements, string panelUnitId, int panelId, Door door)
        {
            Logger.Trace("AcApi.addAcmsUnitsForPanelDoor()");

            if (configElements == null)
            {
                Logger.Error("AcApi.addAcmsUnitsForPanelDoor() - Invalid args.");
                return;
            }

            if (string.IsNullOrWhiteSpace(panelUnitId))
            {
                Logger.Error("AcApi.addAcmsUnitsForPanelDoor() - The panel id must not be null or blank.");
                return;
            }

            if (null == door)
            {
                return;
            }

            List<Reader> doorReaders = door.Readers;
            // A door needs at least one reader, because its panel is taken from the first reader.
            if (doorReaders == null || doorReaders.Count == 0)
            {
                Logger.Error("AcApi.addAcmsUnitsForPanelDoor() - Door \"{0}\" has no readers so will be ignored.", door.InstanceId);
                return;
            }

            // In normal operation, doors and readers seem to function as their own panels, i.e. panelId is the same for the door and readers.
            if (doorReaders[0].PanelId == panelId)
            {
                // The door is placed only under the panel whose PanelId equals that of its first
                // reader; a first reader with PanelId 4 puts the door under panel 4. The other
                // readers are not compared, and all of them go beneath the door. Every
                // non-matching panel skips the door.
                ACMSUnit doorUnit = new ACMSUnit(door.Id, door.Name, Milestone.ACMServer.Plugins.ACMSBuiltInIconKeys.DoorClosedLocked,
                                            new ACMSProperty[] { new ACMSProperty("InstanceId", door.InstanceId) },
                                            INSTANCE_TYPE_ID_DOOR, // The "door" instance type was defined/created by us.
                                            panelUnitId); // The parent id is the same as we used to descend from the panel; i.e. the panel unit's id.
                configElements.Add(doorUnit);

                // Readers are added after the door, so each parent comes before its children in
                // the list.
                foreach (Reader doorReader in doorReaders)
                {
                    addAcmsUnitsForReader(configElements, door.Id, doorReader);
                }
            }
        }

        private void addAcmsUnitsForReader(List<ACMSElement> configElements, string doorUnitId, Reader reader)
        {
            Logger.Trace("AcApi.addAcmsUnitsForReader()");

            if (configElements == null)
            {
                Logger.Error("AcApi.addAcmsUnitsForReader() - Invalid args.");
                return;
            }

            if (string.IsNullOrWhiteSpace(doorUnitId))
            {
                Logger.Error("AcApi.addAcmsUnitsForReader() - The door id must not be null or blank.");
                return;
            }

            if (null == reader)
            {
                return;
            }

            // The reader's unit id becomes the parent of its auxiliary inputs and outputs. Its
            // property names match the reader type declared in FillUnitTypes.
            ACMSUnit readerUnit = new ACMSUnit(reader.Id, reader.DisplayName, "Reader_Locked.png",
                                            new ACMSProperty[] { new ACMSProperty("InstanceId", reader.InstanceId),
                                                                 new ACMSProperty("ReaderId", reader.ReaderId.ToString()),
                                                                 new ACMSProperty("PanelId", reader.PanelId.ToString()),
                                                                 new ACMSProperty("DisplayName", reader.DisplayName),
                                                                 new ACMSProperty("HostName", reader.HostName),
                                                                 new ACMSProperty("TimeAttendanceType", reader.TimeAttendanceType.ToString()),
                                                                 new ACMSProperty("Mode", reader.Mode.ToString()),
                                                                 new ACMSProperty("HardwareStatus", reader.HardwareStatus.ToString())
                                                                 },
                                            INSTANCE_TYPE_ID_READER, // The "reader" instance type was defined/created by us.
                                            doorUnitId);
            configElements.Add(readerUnit);

            // Null entries in AuxInputs are logged and skipped.
            foreach (Input readerInput in reader.AuxInputs)
            {
                if (null == readerInput)
                {
                    Logger.Error("AcApi.addAcmsUnitsForReader() - Null input.");
                    continue;
                }

                // readerUnit is reused for each input unit. The Id property holds WmiId, while the
                // unit's own id is readerInput.Id.
                readerUnit = new ACMSUnit(readerInput.Id, readerInput.Name, AcSystem.StateInputOnline.IconKey,
                                            new ACMSProperty[] { new ACMSProperty("InstanceId", readerInput.InstanceId),
                                                                 new ACMSProperty("Id", readerInput.WmiId.ToString()),
                                                                 new ACMSProperty("ParentId", readerInput.ParentId.ToString()),
                                                                 new ACMSProperty("PanelId", readerInput.PanelId.ToString()),
                                                                 new ACMSProperty("InputId", readerInput.InputId.ToString()),
                                                                 new ACMSProperty("HostName", readerInput.HostName)
                                                                 },
                                            INSTANCE_TYPE_ID_INPUT, // The "input" instance type was defined/created by us.
                                            reader.Id); // The parent id is the same as we used to descend from the reader; i.e. the reader unit's id.
                configElements.Add(readerUnit);
            } // end of reader input loop

            foreach (Output readerOutput in reader.AuxOutputs)
            {
                if (null == readerOutput)
                {
                    Logger.Error("AcApi.addAcmsUnitsForReader() - Null output.");
                    continue;
                }

                // Outputs follow the same pattern and add a Duration property.
                readerUnit = new ACMSUnit(readerOutput.Id, readerOutput.Name, AcSystem.StateOutputOnline.IconKey,
                                            new ACMSProperty[] { new ACMSProperty("InstanceId", readerOutput.InstanceId),
                                                                 new ACMSProperty("Id", readerOutput.WmiId.ToString()),
                                                                 new ACMSProperty("ParentId", readerOutput.ParentId.ToString()),
                                                                 new ACMSProperty("PanelId", readerOutput.PanelId.ToString()),
                                                                 new ACMSProperty("OutputId", readerOutput.OutputId.ToString()),
                                                                 new ACMSProperty("Duration", readerOutput.Duration.ToString()),
                                                                 new ACMSProperty("HostName", readerOutput.HostName)
                                                                 },
                                            INSTANCE_TYPE_ID_OUTPUT, // The "output" instance type was defined/created by us.
                                            reader.Id); // The parent id is the same as we used to descend from the reader; i.e. the reader unit's id.
                configElements.Add(readerUnit);
            } // end of reader output loop
        }

        private void addAcmsUnitsForPanelAlarmPanel(List<ACMSElement> configElements, string panelUnitId, int panelId, IoControlModule alarmPanel)
        {
            Logger.Trace("AcApi.addAcmsUnitsForPanelAlarmPanel()");

            if (configElements == null)
            {
                Logger.Error("AcApi.addAcmsUnitsForPanelAlarmPanel() - Invalid args.");
                return;
            }

            if (string.IsNullOrWhiteSpace(panelUnitId))
            {
                Logger.Error("AcApi.addAcmsUnitsForPanelAlarmPanel() - The panel id must not be null or blank.");
                return;
            }

            if (null == alarmPanel)
            {
                return;
            }

            // In normal operation, panels and attached devices seem to function as their own panels, i.e. panelId is the same for the panel and the device.
            if (alarmPanel.PanelId == panelId)
            {
                // Matched directly on the module's own PanelId, unlike doors, which go by their
                // first reader. The unit's parent is the panel unit id.
                ACMSUnit alarmPanelUnit = new ACMSUnit(alarmPanel.Id, alarmPanel.Name, AcSystem.StateAlarmPanelOnline.IconKey,
                                                        new ACMSProperty[] { new ACMSProperty("InstanceId", alarmPanel.InstanceId),
                                                                             new ACMSProperty("Id", alarmPanel.WmiId.ToString()),
                                                                             new ACMSProperty("PanelId", alarmPanel.PanelId.ToString()),
                                                                             new ACMSProperty("ControlType", alarmPanel.ControlType.ToString())
                                                                            },
                                                        INSTANCE_TYPE_ID_ALARM_PANEL, // The "alarmPanel" instance type was defined/created by us.
                                                        panelUnitId); // The parent id is the same as we used to descend from the panel; i.e. the panel unit's id.
                configElements.Add(alarmPanelUnit);

                // Inputs and outputs are parented to alarmPanel.Id, the id just used for the alarm
                // panel unit.
                foreach (Input alarmPanelInput in alarmPanel.Inputs)
                {
                    if (null == alarmPanelInput)
                    {
                        Logger.Error("AcApi.addAcmsUnitsForPanelAlarmPanel() - Null input.");
                        continue;
                    }

                    alarmPanelUnit = new ACMSUnit(alarmPanelInput.Id, alarmPanelInput.Name, AcSystem.StateInputOnline.IconKey,
                                                 new ACMSProperty[] { new ACMSProperty("InstanceId", alarmPanelInput.InstanceId),
                                                                      new ACMSProperty("Id", alarmPanelInput.WmiId.ToString()),
                                                                      new ACMSProperty("ParentId", alarmPanelInput.ParentId.ToString()),
                                                                      new ACMSProperty("PanelId", alarmPanelInput.PanelId.ToString()),
                                                                      new ACMSProperty("InputId", alarmPanelInput.InputId.ToString()),
                                                                      new ACMSProperty("HostName", alarmPanelInput.HostName)
                                                                    },
                                                    INSTANCE_TYPE_ID_INPUT, // The "input" instance type was defined/created by us.
                                                    alarmPanel.Id); // The parent id is the alarm panel unit's id.
                    configElements.Add(alarmPanelUnit);
                } // end of panel input loop

                foreach (Output alarmPanelOutput in alarmPanel.Outputs)
                {
                    if (null == alarmPanelOutput)
                    {
                        Logger.Error("AcApi.addAcmsUnitsForPanelAlarmPanel() - Null output.");
                        continue;
                    }

                    alarmPanelUnit = new ACMSUnit(alarmPanelOutput.Id, alarmPanelOutput.Name, AcSystem.StateOutputOnline.IconKey,
                                                  new ACMSProperty[] { new ACMSProperty("InstanceId", alarmPanelOutput.InstanceId),
                                                                       new ACMSProperty("Id", alarmPanelOutput.WmiId.ToString()),
                                                                       new ACMSProperty("ParentId", alarmPanelOutput.ParentId.ToString()),
                                                                       new ACMSProperty("PanelId", alarmPanelOutput.PanelId.ToString()),
                                                                       new ACMSProperty("OutputId", alarmPanelOutput.OutputId.ToString()),
                                                                       new ACMSProperty("Duration", alarmPanelOutput.Duration.ToString()),
                                                                       new ACMSProperty("HostName", alarmPanelOutput.HostName)
                                                                      },
                                                    INSTANCE_TYPE_ID_OUTPUT, // The "output" instance type was defined/created by us.
                                                    alarmPanel.Id); // The parent id is the alarm panel unit's id.
                    configElements.Add(alarmPanelUnit);
                } // end of panel output loop
            }
        }

        private void FillCommandTypes(List<ACMSElement> lstElems)
        {
            Logger.Trace("AcApi.FillCommandTypes()");

            // These are the same 13 command types that ExecuteCommand maps, so a command added
            // here needs a branch there too.
            lstElems.Add(AcSystem.CommandDoorOpen);
            lstElems.Add(AcSystem.CommandReaderSetModeDefault);
            lstElems.Add(AcSystem.CommandReaderSetModeLocked);
            lstElems.Add(AcSystem.CommandReaderSetModeUnlocked);
            lstElems.Add(AcSystem.CommandReaderSetModeCardOnly);
            lstElems.Add(AcSystem.CommandReaderSetModePinOrCard);
            lstElems.Add(AcSystem.CommandReaderSetModePinAndCard);
            lstElems.Add(AcSystem.CommandReaderSetModeFacCodeOnly);
            lstElems.Add(AcSystem.CommandOutputActivate);
            lstElems.Add(AcSystem.CommandOutputDeactivate);
            lstElems.Add(AcSystem.CommandOutputPulse);
            lstElems.Add(AcSystem.CommandInputMask);
            lstElems.Add(AcSystem.CommandInputUnmask);
        }

        private void FillEventTypes(List<ACMSElement> lstElems)
        {
            Logger.Trace("AcApi.FillEventTypes()");

            if (lstElems == null)
            {
                Logger.Error("AcApi.FillEventTypes() - Invalid args.");
                return;
            }

            // The two server events are fixed. The rest come from m_AcmsEventTypeMap, which must
            // already be rebuilt.
            lstElems.Add(AcSystem.EventServerConnected);
            lstElems.Add(AcSystem.EventServerDisconnected);

            lstElems.AddRange(m_AcmsEventTypeMap.Values);
        }

        private void FillStateTypes(List<ACMSElement> lstElems)
        {
            Logger.Trace("AcApi.FillStateTypes()");

            // Each state id listed by a unit type in FillUnitTypes is added here, grouped by
            // device kind.
            lstElems.Add(AcSystem.StateServerUnknown);
            lstElems.Add(AcSystem.StateServerConnected);
            lstElems.Add(AcSystem.StateServerDisconnected);

            lstElems.Add(AcSystem.StateDoorUnknown);
            lstElems.Add(AcSystem.StateDoorOnline);
            lstElems.Add(AcSystem.StateDoorOffline);
            lstElems.Add(AcSystem.StateDoorClosed);
            lstElems.Add(AcSystem.StateDoorUnlocked);
            lstElems.Add(AcSystem.StateDoorLocked);
            lstElems.Add(AcSystem.StateDoorOpen);
            lstElems.Add(AcSystem.StateDoorForced);
            lstElems.Add(AcSystem.StateDoorHeld);
            lstElems.Add(AcSystem.StateDoorTamper);
            lstElems.Add(AcSystem.StateDoorPowerFailure);

            lstElems.Add(AcSystem.StateInputUnknown);
            lstElems.Add(AcSystem.StateInputOnline);
            lstElems.Add(AcSystem.StateInputOffline);
            lstElems.Add(AcSystem.StateInputTriggered);
            lstElems.Add(AcSystem.StateInputCancelled);
            lstElems.Add(AcSystem.StateInputMasked);

            lstElems.Add(AcSystem.StateOutputUnknown);
            lstElems.Add(AcSystem.StateOutputOnline);
            lstElems.Add(AcSystem.StateOutputOffline);
            lstElems.Add(AcSystem.StateOutputTriggered);
            lstElems.Add(AcSystem.StateOutputCancelled);

            lstElems.Add(AcSystem.StateReaderUnknown);
            lstElems.Add(AcSystem.StateReaderOnline);
            lstElems.Add(AcSystem.StateReaderOffline);
            lstElems.Add(AcSystem.StateReaderOpen);
            lstElems.Add(AcSystem.StateReaderLocked);
            lstElems.Add(AcSystem.StateReaderClosed);
            lstElems.Add(AcSystem.StateReaderUnlocked);
            lstElems.Add(AcSystem.StateReaderForced);
            lstElems.Add(AcSystem.StateReaderHeld);
            lstElems.Add(AcSystem.StateReaderTamper);
            lstElems.Add(AcSystem.StateReaderPowerFailure);
            lstElems.Add(AcSystem.StateReaderModeCardAndPin);
            lstElems.Add(AcSystem.StateReaderModeCardOnly);
            lstElems.Add(AcSystem.StateReaderModePinOrCard);
            lstElems.Add(AcSystem.StateReaderModeFacilityCodeOnly);
            lstElems.Add(AcSystem.StateReaderModeLocked);
            lstElems.Add(AcSystem.StateReaderModeUnlocked);

            lstElems.Add(AcSystem.StatePanelUnknown);
            lstElems.Add(AcSystem.StatePanelOffline);
            lstElems.Add(AcSystem.StatePanelOnline);
            lstElems.Add(AcSystem.StatePanelOptionsMismatch);
            lstElems.Add(AcSystem.StatePanelCabinetTamper);
            lstElems.Add(AcSystem.StatePanelPowerFailure);
            lstElems.Add(AcSystem.StatePanelDownloadFirmware);

            lstElems.Add(AcSystem.StateAlarmPanelUnknown);
            lstElems.Add(AcSystem.StateAlarmPanelOffline);
            lstElems.Add(AcSystem.StateAlarmPanelOnline);
            lstElems.Add(AcSystem.StateAlarmPanelOptionsMismatch);
            lstElems.Add(AcSystem.StateAlarmPanelTamper);
            lstElems.Add(AcSystem.StateAlarmPanelPowerFailure);
        }

        private void startBogusProgressUpdater(Guid id, System.Threading.CancellationTokenSource tokenSrc, System.Threading.CancellationToken fetchConfigCancelToken, double progressIncr, double progress, string msg, Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> onStatusChanged)
        {
            // The updater task is not kept or awaited. Passing tokenSrc.Token to StartNew means
            // the task does not start at all if the token is cancelled before it is scheduled.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Debug("AcApi.startBogusProgressUpdater() - Thread starting.");

                    // Loops until either token is cancelled or a callback throws; both cases end
                    // in the catch.
                    while(true)
                    {
                        // Both tokens are checked before and after each three-second sleep, and
                        // checkCancelAndFireProgress checks the updater token once more before
                        // reporting.
                        tokenSrc.Token.ThrowIfCancellationRequested();
                        fetchConfigCancelToken.ThrowIfCancellationRequested();

                        // Sleep for a bit...
                        System.Threading.Thread.Sleep(3000);

                        tokenSrc.Token.ThrowIfCancellationRequested();
                        fetchConfigCancelToken.ThrowIfCancellationRequested();

                        // ... then fire progress.
                        checkCancelAndFireProgress(id, tokenSrc.Token, progressIncr, ref progress, msg, onStatusChanged);

                        Logger.Debug("AcApi.startBogusProgressUpdater() - Fired progress = {0}.", progress);
                    }
                }
                // Don't need to capture the cancel exception as a special case; we blow out to common error handling
                // and if the MIP cancelled us, the MIP will ignore the thrown exception.
                catch (Exception)
                {
                    // Any exception, whether a cancellation or a failing callback, stops the
                    // updater with only a debug log.
                    Logger.Debug("AcApi.startBogusProgressUpdater() - Thread stopped.");
                }
            }, tokenSrc.Token);
        }

        private void checkCancelAndFireProgress(Guid id, System.Threading.CancellationToken cancellationToken, double progressIncr, ref double progress, string msg, Action<Guid, ACMSFetchConfigurationStatusChangedEventArgs> onStatusChanged)
        {
            Logger.Trace("AcApi.checkCancelAndFireProgress()");

            // Throws before touching progress, so a cancelled step neither advances the counter
            // nor reports.
            cancellationToken.ThrowIfCancellationRequested();

            // The counter advances even when there is no callback. The callback receives the new
            // total, not the increment.
            progress += progressIncr;
            if (onStatusChanged != null)
            {
                onStatusChanged(id, new ACMSFetchConfigurationStatusChangedEventArgs(id, null, progress, msg));
            }
        }

        // Called from different threads, though I don't expect this to happen in the elrevex API implementation, I am going to be careful.
        private EventType getEventTypeForEvent(LoggedEvent loggedEvent)
        {
            // This method is passed to ToAcmsEvents as the lookup for each logged event, and it
            // returns null for any event it cannot map.
            if (loggedEvent == null)
            {
                Logger.Error("AcApi.getEventTypeForEvent() - Null event.");
                return null;
            }

            lock (m_EventTypeMapLock)
            {
                if (m_EventTypeMap == null)
                {
                    Logger.Error("AcApi.getEventTypeForEvent() - Null event type map.");
                    return null;
                }

                // Type is cast to int to fill the shared key, and the lookup below uses that key
                // while the lock is still held.
                m_EventTypeMapKey.Type = (int)loggedEvent.Type;
                m_EventTypeMapKey.SubType = loggedEvent.SubType;

                // A type and subtype pair with no map entry is logged and gives null.
                if (m_EventTypeMap.ContainsKey(m_EventTypeMapKey))
                {
                    return m_EventTypeMap[m_EventTypeMapKey];
                }

                Logger.Error("AcApi.getEventTypeForEvent() - No event type for logged event with type = {0}, subtype = {1}.", loggedEvent.Type, loggedEvent.SubType);
                return null;
            }
        }

        private void loggedEventFiredHandler(List<LoggedEvent> events)
        {
            Logger.Trace("AcApi.loggedEventFiredHandler()");

            // Events are dropped when AcSystem is null, because it is their only destination.
            if (!checkAcSystem("loggedEventFiredHandler"))
            {
                return;
            }

            // I really don't think an empty list would make sense...
            if (events == null)
            {
                Logger.Error("AcApi.loggedEventFiredHandler() - Null event list.");
                return;
            }

            // An empty batch needs no conversion.
            if (events.Count == 0)
            {
                return;
            }

            PrintUtils.dumpLoggedEvents("AcApi.loggedEventFiredHandler", "Firing", events);

            // Conversion uses getEventTypeForEvent, which takes the map lock for each event.
            List<ACMSEvent> acmsEvents = events.ToAcmsEvents(getEventTypeForEvent);
            if (acmsEvents == null)
            {
                Logger.Error("AcApi.loggedEventFiredHandler() - Failed to convert logged events to ACMSEvents.");
                return;
            }

            // A count mismatch is only logged, and whatever was converted is still forwarded.
            if (acmsEvents.Count != events.Count)
            {
                Logger.Error("AcApi.loggedEventFiredHandler() - {0} logged events converted to {1} ACMS events.", events.Count, acmsEvents.Count);
            }

            if (acmsEvents.Count > 0)
            {
                Plugin.Instance.AcSystem.handleEventsOccured(acmsEvents);
            }
        }

        public void eventFiredHandler(List<BaseEvent> events)
        {
            Logger.Trace("AcApi.eventFiredHandler()");

            if (!checkAcSystem("eventFiredHandler"))
            {
                return;
            }

            // I really don't think an empty list would make sense...
            if (events == null)
            {
                Logger.Error("AcApi.eventFiredHandler() - Null event list.");
                return;
            }

            if (events.Count == 0)
            {
                return;
            }

            // Unlike logged events, these are converted with m_AcmsEventTypeMap directly.
            List<ACMSEvent> acmsEvents = events.ToAcmsEvents(m_AcmsEventTypeMap);
            if (acmsEvents == null)
            {
                Logger.Error("AcApi.eventFiredHandler() - Failed to convert events to ACMSEvents.");
                return;
            }

            if (acmsEvents.Count > 0)
            {
                // The check avoids GetType and message formatting when debug logging is off. Only
                // the first event's class name is logged for the whole batch.
                if (Logger.IsDebugEnabled)
                {
                    // Chatty at the SDK log level.
                    string eventClassName = events[0].GetType().Name;
                    Logger.Debug("AcApi.eventFiredHandler() - Firing {0} {1} events to MIP.", acmsEvents.Count, eventClassName);
                }
                Plugin.Instance.AcSystem.handleEventsOccured(acmsEvents);
            }
        }

        private void stateChangedHandler(List<State> states)
        {
            Logger.Trace("AcApi.stateChangedHandler()");

            if (!checkAcSystem("stateChangedHandler"))
            {
                return;
            }

            // I really don't think an empty list would make sense...
            if (states == null)
            {
                Logger.Error("AcApi.stateChangedHandler() - Null state list.");
                return;
            }

            if (states.Count == 0)
            {
                return;
            }

            // States are written to the log before conversion.
            PrintUtils.dumpStates("AcApi.stateChangedHandler", "Firing", states);

            List<ACMSState> acmsStates = states.ToAcmsStates();
            if (acmsStates == null)
            {
                Logger.Error("AcApi.stateChangedHandler() - Failed to convert states to ACMSState.");
                return;
            }

            // A mismatch is only logged, and the converted states are still forwarded.
            if (acmsStates.Count != states.Count)
            {
                Logger.Error("AcApi.stateChangedHandler() - {0} states converted to {1} ACMS events.", states.Count, acmsStates.Count);
            }

            if (acmsStates.Count > 0)
            {
                Plugin.Instance.AcSystem.handleStateChanged(acmsStates);
            }
        }

        private void credentialHolderChangedHandler(InstanceOperationEvent theEvent)
        {
            Logger.Trace("AcApi.credentialHolderChangedHandler()");

            if (!checkAcSystem("credentialHolderChangedHandler"))
            {
                return;
            }

            if (null == theEvent.Instance)
            {
                Logger.Error("AcApi.credentialHolderChangedHandler() - Event had null instance.");
                return;
            }

            // Only modifications of credential holders are forwarded. Other operations and other
            // instance kinds are logged at debug level and dropped.
            if (theEvent.Operation != InstanceOperationEvent.TOperation.Modify || !(theEvent.Instance is CredentialHolder))
            {
                Logger.Debug("AcApi.credentialHolderChangedHandler() - Instance modification event ignored. Operation = \"{0}\", instanceType = \"{1}\".", theEvent.Operation, theEvent.InstanceType);
                return;
            }

            // The type check above makes this cast valid.
            ACMSCredentialHolder credHolder = ((CredentialHolder)theEvent.Instance).ToAcmsCredHolder();
            if (credHolder == null)
            {
                Logger.Error("AcApi.credentialHolderChangedHandler() - Failed to convert credential holder to ACMSCredentialHolder.");
                return;
            }
            
            Logger.Debug("AcApi.credentialHolderChangedHandler() - Firing instance changed to MIP: {0}", theEvent.ToString());
            Plugin.Instance.AcSystem.handleCredentialHolderChanged(credHolder);
        }

        private bool checkAcSystem(string fnName)
        {
            // AcSystem is read again on every call, so the handlers start forwarding once the
            // plugin assigns it. fnName only labels the log entry.
            var sys = Plugin.Instance.AcSystem;
            if (sys == null)
            {
                Logger.Error("AcApi.{0}() - The ACSystem instance is null.", fnName);
                return false;
            }

            return true;
        }

        #endregion Private method
    }
}
