using elrevex.onguard.data;
using elrevex.onguard.eventing;
using System;
using System.Collections.Generic;
using System.Threading;

namespace elrevex.onguard
{
    /// <summary>
    /// This is the contract a platform driver uses to reach the access control server. Callbacks
    /// handed to start carry logged events, sliding window events, state changes and instance
    /// changes back to the caller. Discovery, cache reads, commands and alarm acknowledgement are
    /// driven from the caller's side.
    /// </summary>
    public interface IElrevexOnGuard
    {
        /// <summary>
        /// Tests the server for talking with the IdentityServer.
        /// </summary>
        /// <returns>True if the credentials are good, false otherwise.</returns>
        bool isValidCredentials(string server, string userName, string password);

        /// <summary>
        /// Tests if we're connected to the OnGuard server.
        /// </summary>
        /// <returns>True if we're connected, false otherwise.</returns>
        bool isConnectedToServer();

        /// <summary>
        /// Tests if we're connected to the OnGuard server and the service requirements are in odef.ini.
        /// </summary>
        /// <returns>True if we're connected and the service are running, false otherwise.</returns>
        bool isServerRunning();

        /// <summary>
        /// Cached version of the OnGuard event type table mapped to as a dictionary.
        /// The OnGuard event type ID is a combinationn of a group and this map allows for quick lookups.
        /// You can access the event types while the LDC is running.
        /// </summary>
        Dictionary<EventTypeMapKey, EventType> EventTypeMap { get; set; }
        /// <summary>
        /// Start the library connection.
        /// </summary>
        /// <param name="rootCacheDir">The directory we can save temporary files to during LDCs running. Must be non-null.</param>
        /// <param name="isUsingNewIds">True/false whether we're sending between library and driver new device IDs. Established during discovery.</param>
        /// <param name="loggedEventDel">Logged event delegate, can reference multiple different loggers in the external environment.</param>
        /// <param name="eventDel">Sliding window event delegate, can reference multiple different loggers in the external environment.</param>
        /// <param name="stateDel">State delegate and channels, along with instance_updates, is how you can fault-tolerantly passing
        /// instance hierarchy updates to the LDC in real-time. Refer to run() method and set_states function call.</param>
        /// <param name="instanceDel">State delegate, by default simply enables tracking of instance adds, deletes and updates. Right now
        /// there are not many uses for this but may come in the future, like handling events for deleted devices.</param>
        /// <param name="properties">A dictionary of proterties to set that are LDC specific. Refer to LDC implementations.</param>
        /// <returns>Whether or not the service was successfully started or not.</returns>
        bool start(string rootCacheDir, bool isUsingNewIds, LoggedEventFiredDelegate loggedEventDel, EventFiredDelegate eventDel, StateChangedDelegate stateDel, InstanceChangedDelegate instanceDel, Dictionary<string, Object> properties);

        /// <summary>
        /// Open-ended quit method for any cleanup needed.
        /// </summary>
        /// <returns>Whether or not the library was successfully stopped or not.</returns>
        bool stop();

        /// <summary>
        /// Discovers device hierarchy and reports back to the ldc driver through the callback interface.
        /// </summary>
        /// <param name="results">Discovered platform managed device hierarchy with reconciled capabilities</param>
        /// <param name="cancellationToken">Discovery session cancellation token</param>
        /// <returns>Whether or not the discovery was able to start or not. It will return after sending all data.</returns>
        bool doDiscovery(out DiscoveryResults results, CancellationToken? cancellationToken = null);

        /// <summary>
        /// Returns a list of credential holders already loaded from OnGuard or by querying OnGuard.
        /// For example, if a holder wasn't queried for during getLogged or getEvents, getting events for it will cause it to be included in the list.
        /// </summary>
        /// <param name="forceLoad">(optional) If you want to query OnGuard for all database credential holders.</param>
        /// <returns>A list of database credential holders.</returns>
        List<CredentialHolder> getCredentialHolders(bool forceLoad = false);

        /// <summary>
        /// Gets a credential holder (cardholder) with cached picture (if any) from the in-memory cache or OnGuard.
        /// </summary>
        /// <param name="instanceId">The credential holder instance ID.</param>
        /// <param name="forceLoad">(optional) true/false to bypass the in memory cache and query the server.</param>
        /// <param name="saveCacheChanges">(optional) true/false to save a new picture file and update the reference.</param>
        /// <returns>The credential holder or null if it doesn't exist.</returns>
        CredentialHolder getCredentialHolder(string instanceId, bool forceLoad = false, bool saveCacheChanges = true);

        /// <summary>
        /// Test if any credential holders are available to get.
        /// </summary>
        /// <returns>True if available, false otherwise.</returns>
        bool credHoldersAreAvailable();

        /// <summary>
        /// Returns a list of panels already loaded from OnGuard or by querying OnGuard.
        /// For example, if a panel wasn't queried for during getLogged or getEvents, getting events for it will cause it to be included in the list.
        /// </summary>
        /// <param name="forceLoad">(optional) If you want to query OnGuard for all panels.</param>
        /// <returns>A list of database panels.</returns>
        List<Panel> getPanels(bool forceLoad = false);
        /// <summary>
        /// Returns a list of IO controllers (panels) already loaded from OnGuard or by querying OnGuard.
        /// For example, if a panel wasn't queried for during getLogged or getEvents, getting events for it will cause it to be included in the list.
        /// </summary>
        /// <param name="forceLoad">(optional) If you want to query OnGuard for all IO controllers.</param>
        /// <returns>A list of database IO Control Modules.</returns>
        List<IoControlModule> getIoControlModules(bool forceLoad = false);

        /// <summary>
        /// Returns a list of doors already loaded from OnGuard or by querying OnGuard.
        /// For example, if a door wasn't queried for during getLogged or getEvents, getting events for it will cause it to be included in the list.
        /// However, doors do not contain ids so they cannot be queried individually.
        /// </summary>
        /// <param name="forceLoad">(optional) If you want to query OnGuard for all doors.</param>
        /// <returns>A list of database doors.</returns>
        List<Door> getDoors(bool forceLoad = false);

        /// <summary>
        /// Gets a door with cached picture (if any) from the in-memory cache or OnGuard.
        /// </summary>
        /// <param name="instanceId">The door instance ID.</param>
        /// <param name="forceLoad">(optional) true/false to bypass the in memory cache and query the server.</param>
        /// <param name="saveCacheChanges">(optional) true/false to save a new picture file and update the reference.</param>
        /// <returns>The door or null if it doesn't exist.</returns>
        Door getDoor(string instanceId, bool forceLoad = false, bool saveCacheChanges = true);

        /// <summary>
        /// A picture associated with OnGuard entities: doors by choice and credential holders by definition.
        /// </summary>
        /// <param name="instanceId">The door or credential holder instance ID.</param>
        /// <param name="forceLoad">(optional) true/false to bypass the in memory cache and query the server.</param>
        /// <param name="saveCacheChanges">(optional) true/false to save a new picture file and update the reference.</param>
        /// <returns>The picture reference with new cached file. Returns null if the door or holder cannot be retrieved or there is
        /// no photo associated with the holder. Applicable to door IDs except for panel-level events.</returns>
        Picture getPicture(string instanceId, bool forceLoad = false, bool saveCacheChanges = true);

        /// <summary>
        /// Returns the known current state of one or more instances. You can call this on demand or have called
        /// for each state in a state change notification. Each state object has all the fields you need to know the current state.
        /// </summary>
        /// <param name="instanceIds">A list of instance ids.</param>
        /// <returns>A dictionary of instance id keys and state values.</returns>
        Dictionary<string, State> getStates(List<string> instanceIds);

        /// <summary>
        /// Sends a manual command to OnGuard to execute. This could be to
        /// unlock a door permanently for example. See TCommandType in this file for options.
        /// </summary>
        /// <param name="instanceId">The instance id.</param>
        /// <param name="cmdType">The command enum for OnGuard monitoring point operations.</param>
        /// <returns>True if the command was sent and successful.</returns>
        bool executeCommand(string instanceId, TCommandType cmdType);

        /// <summary>
        /// Returns a list, loaded by library had by querying OnGuard once.
        /// Event categories do not change in OnGuard.
        /// </summary>
        Dictionary<int, string> getEventCategories();

        /// <summary>
        /// Returns a list of event types previously queried for or queried for in this method.
        /// Event names and descriptions can be changed in OnGuard but are not captured by the driver promptly.
        /// </summary>
        /// <returns>A list of event types.</returns>
        List<EventType> getEventTypes();

        /// <summary>
        /// Sends an alarm acknowledgement to OnGuard to clear the alarm. When an alarm event has been fired
        /// the required information is included in the sliding window event.
        /// </summary>
        /// <param name="serialNumber">The event serial number</param>
        /// <param name="panelID">The event panel ID</param>
        /// <param name="eventType">The event type ID</param>
        /// <param name="alarmId">The alarm ID</param>
        /// <param name="alarmTime">The alarm occurrence time</param>
        /// <param name="notes">Description of the alarm or action taken</param>
        /// <returns>True if the acknowledgement succeeded.</returns>
        bool ackEvent(int serialNumber, int panelID, int eventType, int alarmId, DateTime alarmTime, string notes);

        /// <summary>
        /// Provides the badge type name if any exists.
        /// </summary>
        /// <param name="badgeTypeId">The badge type id.</param>
        /// <returns>The badge type name or null if not found.</returns>
        string getBadgeType(int badgeTypeId);
    }

    /// <summary>
    /// An asynchronous state delegate that gets called when any subscribed to event is called regardless of whether in a channel
    /// or not. States are real-time states within OnGuard.
    /// </summary>
    /// <param name="states">A list of states.</param>
    public delegate void StateChangedDelegate(List<State> states);

    /// <summary>
    /// A synchronous event delegate that gets called when any subscribed to event is called regardless of whether in a channel
    /// or not. You can check the database's hierarchy instance table to see what is actually being updated.
    /// </summary>
    /// <param name="instanceEvent">A get event or message.</param>
    public delegate void InstanceChangedDelegate(InstanceOperationEvent instanceEvent);

    /// <summary>
    /// An asynchronous event delegate that gets called when any logged event is called regardless of whether in a channel
    /// or not.
    /// </summary>
    /// <param name="events">A logged event or message.</param>
    public delegate void LoggedEventFiredDelegate(List<LoggedEvent> events);

    /// <summary>
    /// An asynchronous event delegate that gets called when any sliding window event is called regardless of whether in a channel
    /// or not. Sliding window events will only have the instance ID and not door, panel, or holder objects populated.
    /// </summary>
    /// <param name="events">A list of events.</param>
    public delegate void EventFiredDelegate(List<BaseEvent> events);

    /// <summary>
    /// Marks whether an instance was added, updated or deleted in an instance change. None stands
    /// for a change that carries no operation.
    /// </summary>
    public enum TOperation
    {
        None, Add, Update, Delete,
    };

    /// <summary>
    /// Commands are grouped by target: DoorOpen for a door, the Reader values for reader modes,
    /// Input and Output values for those points, and MaskGroup values for arming. executeCommand
    /// receives only an instance id and a command, so a command meant for one kind of device can be
    /// paired with an id of another kind.
    /// </summary>
    public enum TCommandType
    {
        DoorOpen, ReaderDefault, ReaderLock, ReaderUnlock, ReaderCardOnly,
        ReaderPinOrCard, ReaderPinAndCard, ReaderFacCodeOnly,
        InputMask, InputUnmask, OutputActivate, OutputDeactivate, OutputPulse,
        MaskGroupArm, MaskGroupDisarm
    };
}
