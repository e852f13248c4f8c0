/*
 * Gives access to an access-control server through WMI and two SqlAccess connections, and keeps
 * its panels, readers, doors, I/O control modules, inputs, outputs, pictures and credential
 * holders in a CacheMgr. start() opens both database connections and loads the caches. It then
 * launches a credential holder polling thread, a panel and reader polling thread, and a task that
 * starts the event handler. Until start() succeeds, the device, credential holder, command and
 * discovery calls log an error and return null or false through checkStarted. Lookups turn a
 * simple id into a WMI instance id through the cache manager, then either return the cached object
 * or, with forceLoad, rebuild it from WMI or SQL and write it back. getStates, getReaderMode and
 * getHardwareStatus share m_NeedPanelHardwareStatusRefreshed and m_RefreshedPanelIds, so that a
 * getStates call refreshes each panel's hardware status at most once.
 */
using elrevex.onguard.data;
using elrevex.onguard.eventing;
using elrevex.onguard.sql;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace elrevex.onguard
{
    /// <summary>
    /// Access to the OnGuard system through WMI and SQL. Devices and credential holders are cached and refreshed periodically.
    /// </summary>
    public class DataConduit : IElrevexOnGuard
    {
        #region Constructor

        /// <summary>
        /// Only in-memory objects are created here; no connection, cache or thread exists until
        /// start() runs. m_EventHandler is assigned nowhere else in this class, so internalStop and
        /// startEventHandlerAsynch can both lock on it and always lock the same object.
        /// </summary>
        internal DataConduit()
        {
            m_EventHandler = new eventing.EventHandler();
            // Probe object for getSupplInfoForWmiReader(wmiReader, set). Its panel and reader ids
            // are overwritten under a lock on itself for each lookup, rather than a new key being
            // built per reader.
            m_ReaderSupplInfoKey = new ReaderSupplInfo();
        }

        #endregion

        #region Public methods

        #region Public methods (from IElrevexOnGuard)

        /// <summary>
        /// Get the mapping of OnGuard event type to our event type.
        /// </summary>
        /// <returns>
        /// Event type map.
        /// </returns>
        public Dictionary<EventTypeMapKey, eventing.EventType> EventTypeMap
        {
            // The lock covers only reading the reference. Callers get the dictionary object
            // itself, not a copy, so later changes to its entries are not guarded by
            // m_EventTypeMapLock. The result is null until a map has been assigned.
            get
            {
                lock ( m_EventTypeMapLock )
                {
                    return m_EventTypeMap;
                }
            }
            // Setting swaps in the caller's dictionary as is; dictionaries already handed out by
            // the getter keep their own contents.
            set
            {
                lock ( m_EventTypeMapLock )
                {
                    m_EventTypeMap = value;
                }
            }
        }

        /// <summary>
        /// Check if the user is using the new ids.
        /// </summary>
        /// <returns>
        /// True if user chose to use new ids. False if they elected to use the legacy ids.
        /// </returns>
        public bool isUsingNewIds { get; private set; }

        /// <summary>
        /// Check if the credentials are valid.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns>
        /// Validity
        /// </returns>
        public bool isValidCredentials( string server, string userName, string password )
        {
            // Returns true for any server, user name and password, null or blank ones included,
            // without contacting the server.
            return true;
        }

        /// <summary>
        /// Check if we are connected to the server. This method returns true if the server is running.
        /// In other words, for v3 of this DLL we care less about the entire system being connected compared to the server being connected.
        /// </summary>
        /// <returns>
        /// Connection status.
        /// </returns>
        public bool isConnectedToServer()
        {
            // Both probes run on every call, whether or not start() has run. wmiServiceIsRunning
            // makes a live WMI static-method call, and databaseIsAccessible asks both SqlAccess
            // objects whether they are connected.
            bool wmiSvcIsRunning = wmiServiceIsRunning();
            bool dbIsAccessible = databaseIsAccessible();
            if ( Logger.IsTraceEnabled )
            {
                // Throttles the trace line. The first call logs because the time is still
                // DateTime.MinValue; later calls log only once STATUS_LOG_INTERVAL has passed
                // since the previous trace line, so frequent status polling does not flood the
                // log.
                if ( ( DateTime.MinValue == m_LastConnStatusLogTime ) || ( DateTime.Now >= m_LastConnStatusLogTime.Add( Constants.STATUS_LOG_INTERVAL ) ) )
                {
                    Logger.Trace( "DataConduit.isConnectedToServer() - m_Started = {0}, wmiSvcIsRunning = {1}, dbIsAccessible = {2}.", m_Started, wmiSvcIsRunning, dbIsAccessible );
                    m_LastConnStatusLogTime = DateTime.Now;
                }
            }
            // All three must hold. A running WMI service with open database connections still
            // reports false while m_Started is false, for example after a successful stop() or
            // before start().
            return ( m_Started && wmiSvcIsRunning && dbIsAccessible );
        }

        /// <summary>
        /// Check if the server is running.
        /// </summary>
        /// <returns>
        /// True if running, false otherwise.
        /// </returns>
        public bool isServerRunning()
        {
            // Same answer and same cost as isConnectedToServer, including its WMI call and
            // throttled trace line.
            return isConnectedToServer();
        }

        /// <summary>
        /// Check if the credential holders are available.
        /// This method is called when deciding whether or not to wait for the first credential holder update from the server.
        /// </summary>
        /// <returns>
        /// True if available false otherwise.
        /// </returns>
        public bool credHoldersAreAvailable()
        {
            // && short-circuits, so before start() the cache manager, still null then, is not
            // dereferenced. A non-empty credential holder cache with an unreachable server still
            // yields false.
            return ( isServerRunning() && m_CacheMgr.credentialHolderCacheIsNotEmpty() );
        }

        /// <summary>
        /// Wait for the data conduit to be started. This is intended to be called in each method that returns real-time LS data to the plugin at the end of plugin
        /// initialization. Since Task.Factory.StartNew() can be slow sometimes starting a thread, this method is useful before calling methods like getPanels(),
        /// where we could end up printing out error logs and return null if we are too early, and thus confuse the user as to what is going on.
        /// </summary>
        /// <returns>
        /// True if OK. False otherwise.
        /// </returns>
        public bool waitForDataConduitToBeStarted( string fnName, int timeout = -1 )
        {
            // Runs three waits in turn, each given the full timeout: the credential holder cache,
            // the device cache, and, when credHoldersAreAvailable is false, m_CredHoldersUpdated,
            // which the credential holder polling pass sets when it finishes. A failed wait is
            // logged but does not skip the later waits, so with a finite timeout the call can
            // block for up to three timeouts before returning false. It dereferences m_CacheMgr
            // and so depends on start() having created it.
            bool error = false;

            Logger.Info( "DataConduit.{0}() - Waiting for caches to be loaded...", fnName );
            if ( !m_CacheMgr.waitForCredHolderCacheToBeAvailable( timeout ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed waiting for cred holder cache to become available.", fnName );
                error = true;
            }
            if ( !m_CacheMgr.waitForDeviceCacheToBeAvailable( timeout ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed waiting for device cache to become available.", fnName );
                error = true;
            }

            // credHoldersAreAvailable also requires a live server connection. With the server
            // unreachable, the method waits for the next credential holder pass even when the
            // cache already holds entries.
            if ( !credHoldersAreAvailable() )
            {
                Logger.Info( "DataConduit.{0}() - Waiting for cred holders to be updated...", fnName );
                if ( !Utils.waitForEvent( m_CredHoldersUpdated, timeout ) )
                {
                    Logger.Error( "DataConduit.{0}() - Failed waiting for cred holders to be updated.", fnName );
                    error = true;
                }
            }
            else
            {
                Logger.Info( "DataConduit.{0}() - Will use existing cred holders. Will not wait for cred holder update to finish.", fnName );
            }

            if ( error )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Start the data conduit.
        /// </summary>
        /// <param name="rootCacheDir">Path to cache directory. This directory must exist but it does not need to contain any caches.</param>
        /// <param name="loggedEventDel">Logged event receiver.</param>
        /// <param name="eventDel">Event receiver.</param>
        /// <param name="instanceDel">Device instance change receiver.</param>
        /// <param name="properties">Name/value pairs.</param>
        /// <returns>
        /// Connection status.
        /// </returns>
        public bool start( string rootCacheDir, bool isUsingNewIds, LoggedEventFiredDelegate loggedEventDel, EventFiredDelegate eventDel, StateChangedDelegate stateDel, InstanceChangedDelegate instanceDel, Dictionary<string, object> properties )
        {
            // Steps run in a fixed order: validate the cache directory, stop a running instance,
            // connect the main SqlAccess, connect the eventing SqlAccess, then load the caches.
            // Each step runs only if the earlier ones succeeded, and a failure anywhere ends in a
            // forced internalStop so connections already opened are closed again.
            Logger.Trace( "DataConduit.start()" );

            bool error = false;

            if ( string.IsNullOrWhiteSpace( rootCacheDir ) )
            {
                Logger.Error( "DataConduit.start() - The root cache dir must not be null or blank." );
                return false;
            }

            // If the running instance cannot be stopped cleanly, the flag is cleared by hand and
            // start goes on. The old SqlAccess objects are simply replaced below, and internalStop
            // cancels the earlier polling token sources before it reaches any step that can fail.
            if ( m_Started && !stop() )
            {
                Logger.Error( "DataConduit.start() - Already started and failed to stop. Will attempt to restart anyway." );
                m_Started = false;
            }

            // Recorded before the connection attempts, so the property reflects the latest call
            // even when start returns false.
            this.isUsingNewIds = isUsingNewIds;

            // Two independent connections are built from the same properties. In this class the
            // eventing one serves only getHardwareLoggedEvents, which keeps event polling off the
            // connection used by cache loads and lookups.
            m_SqlAccess = new SqlAccess( properties );
            if ( !m_SqlAccess.connect() )
            {
                Logger.Error( "DataConduit.start() - Failed to establish a database connection." );
                error = true;
            }
            else
            {
                m_SqlAccess_Eventing = new SqlAccess( properties );
                if ( !m_SqlAccess_Eventing.connect() )
                {
                    Logger.Error( "DataConduit.start() - Failed to establish a database connection for eventing." );
                    error = true;
                }
                else
                {
                    // A new CacheMgr is created on every start, so caches loaded by an earlier
                    // start are dropped. loadCaches reads whatever is stored under rootCacheDir,
                    // which may hold no caches yet.
                    m_CacheMgr = new CacheMgr( rootCacheDir );
                    if ( !m_CacheMgr.loadCaches() )
                    {
                        Logger.Error( "DataConduit.start() - Failed to load caches." );
                        error = true;
                    }
                }
            }

            if ( !error )
            {
                // The flag must be set before the asynchronous work starts, because the polling
                // passes go through getCredentialHolders, getPanels and getDoors, which return
                // null while m_Started is false.
                m_Started = true;
                // Order matters: when properties is not null, this call creates
                // m_CredHolderAsynchTokenSrc. startEventHandlerAsynch, on the next line, reads
                // that token source to learn whether a stop has been requested.
                updateCredentialHolderCacheAsynch( properties );
                startEventHandlerAsynch( loggedEventDel, eventDel, stateDel, instanceDel, properties );
                // The reader pass is started with execImmediately false, so panels and doors are
                // first reloaded one polling interval after start, not right away.
                updateReaderCacheAsynch( properties );
            }
            else
            {
                // force true bypasses the started check. Connections opened before the failing
                // step are still disconnected, and token sources left from an earlier run are
                // cancelled.
                internalStop( true );
            }

            return ( !error );
        }

        /// <summary>
        /// Stop the data conduit
        /// </summary>
        /// <returns>
        /// Stop status.
        /// </returns>
        public bool stop()
        {
            Logger.Trace( "DataConduit.stop()" );
            // Non-forced stop: when the conduit is not started, internalStop logs the not-started
            // error and returns true, so stopping twice counts as success.
            return internalStop( false );
        }

        /// <summary>
        /// Get the panels.
        /// </summary>
        /// <param name="forceLoad">True to force a direct query. False to retrieve data from the cache. Defaults to false.</param>
        /// <returns>
        /// Panel list.
        /// </returns>
        public List<elrevex.onguard.data.Panel> getPanels( bool forceLoad = false )
        {
            // With forceLoad false the cached panels are returned. A forced load reads all panels
            // from WMI and asks the cache manager to persist the refreshed set.
            return internalGetPanels( "getPanels", forceLoad, true );
        }

        public List<elrevex.onguard.data.Reader> getReaders( bool forceLoad = false, bool saveCacheChanges = true )
        {
            // Unlike getPanels, the caller decides through saveCacheChanges whether a forced
            // reload is persisted.
            return internalGetReaders( "getReaders", forceLoad, saveCacheChanges );
        }

        /// <summary>
        /// Get the card holders.
        /// </summary>
        /// <param name="forceLoad">True to force a direct database query. False to retrieve data from the cache. Defaults to false.</param>
        /// <returns>
        /// List of card holders, or null if unable to access OnGuard or something else has gone wrong.
        /// </returns>
        public List<CredentialHolder> getCredentialHolders( bool forceLoad = false )
        {
            // Served from the credential holder cache unless forceLoad is true. In that case the
            // active holders are read from SQL and the cached set is refreshed with them.
            if ( !checkStarted( "getCredentialHolders" ) )
            {
                return null;
            }

            List<CredentialHolder> credHolders = null;
            if ( !forceLoad )
            {
                IEnumerable<BaseDataObject> cachedInstances = null;
                // A failed cache read is not answered from SQL; the caller gets null and must call
                // again with forceLoad to query the database.
                if ( m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.CredentialHolder, out cachedInstances ) )
                {
                    credHolders = new List<CredentialHolder>();
                    foreach ( BaseDataObject obj in cachedInstances )
                    {
                        credHolders.Add( (CredentialHolder)obj );
                    }
                    return credHolders;
                }
                else
                {
                    Logger.Error( "DataConduit.getCredentialHolders() - Failed to get instances from cache." );
                    return null;
                }
            }

            DateTime s = DateTime.Now;
            // One SQL call returns the active credential holders. This is the path the credential
            // holder polling thread takes on each pass.
            credHolders = m_SqlAccess.getActiveCredentialHolders();
            if ( null == credHolders )
            {
                Logger.Error( "DataConduit.getCredentialHolders() - Failed to get credential holders." );
                return null;
            }

            // refreshInstances only logs a failure, so the list read from SQL is returned even
            // when the cache could not be refreshed or saved.
            refreshInstances( "getCredentialHolders", CacheMgr.TCacheInstanceType.CredentialHolder, credHolders, true );

            DateTime e = DateTime.Now;
            Logger.Info( "DataConduit.getCredentialHolders() - Time to process {0} credential holders = {1} (ms).", credHolders.Count, e.Subtract( s ).TotalMilliseconds );

            return credHolders;
        }
        /// <summary>
        /// Get a credential holder.
        /// </summary>
        /// <param name="instanceId">Id of instance.</param>
        /// <param name="forceLoad">True to force a direct database query. False to retrieve data from the cache. Defaults to false.</param>
        /// <param name="saveCacheChanges">True to save resulting changes to the cache. False to not save changes. Defaults to true.</param>
        /// <returns>
        /// The instance, or null if unable to access OnGuard or something else has gone wrong.
        /// </returns>
        public CredentialHolder getCredentialHolder( string instanceId, bool forceLoad = false, bool saveCacheChanges = true )
        {
            // Requires start(). The simple id must map to a WMI instance id in the cache manager
            // even for a forced load, because the person id is parsed out of that WMI id.
            if ( !checkStarted( "getCredentialHolder" ) )
            {
                return null;
            }

            if ( string.IsNullOrWhiteSpace( instanceId ) )
            {
                Logger.Error( "DataConduit.getCredentialHolder() - Invalid args." );
                return null;
            }

            string wmiInstanceId = m_CacheMgr.simpleIdToWmiInstanceId( instanceId );
            if ( null == wmiInstanceId )
            {
                Logger.Error( "DataConduit.getCredentialHolder() - Failed to get WMI instance id for simple id = \"{0}\".", instanceId );
                return null;
            }

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.CredentialHolder, wmiInstanceId, out cachedInstance ) )
                {
                    return (CredentialHolder)cachedInstance;
                }
                else
                {
                    Logger.Error( "DataConduit.getCredentialHolder() - Failed to get instance from cache for instance id = \"{0}\".", wmiInstanceId );
                    return null;
                }
            }

            DateTime s = DateTime.Now;

            // parseId splits the WMI id. Its first part carries the key properties, which
            // getKeyProps turns into a name/value dictionary that must contain an Id entry.
            string[] parts = BaseDataObject.parseId( wmiInstanceId );
            if ( null == parts )
            {
                Logger.Error( "DataConduit.getCredentialHolder() - Failed to parse instance id = \"{0}\".", wmiInstanceId );
                return null;
            }

            string keyPropStr = parts[0];

            Dictionary<string, object> keyProps = Utils.getKeyProps( "DataConduit.getCredentialHolder", keyPropStr );
            if ( null == keyProps )
            {
                return null;
            }
            object id = null;
            if ( !keyProps.TryGetValue( "Id", out id ) )
            {
                Logger.Error( "DataConduit.getCredentialHolder() - Failed to get \"{0}\" value from instance id = \"{1}\".", "Id", keyPropStr );
                return null;
            }

            // The unboxing cast requires getKeyProps to have stored Id as a boxed Int32; another
            // numeric type throws InvalidCastException here.
            int personId = (int)id;

            bool foundInCache;
            CredentialHolder credHolder = null;
            // forceLoad is true at this point because the cached path returned earlier, so the
            // holder is rebuilt from SQL. createIfNotInCache and updateCache are false because the
            // cache write below applies the caller's saveCacheChanges choice. DateTime.MinValue
            // leaves LastModified as read from SQL.
            if ( !getCredentialHolderForCardHolder( "DataConduit.getCredentialHolder", personId, DateTime.MinValue, out foundInCache, out credHolder, forceLoad, false, false ) || ( null == credHolder ) )
            {
                Logger.Error( "DataConduit.getCredentialHolder() - Failed to construct the cred holder from instance id = \"{0}\".", wmiInstanceId );
                return null;
            }

            // addOrUpdateInstance logs but does not report failure, so the rebuilt holder is
            // returned even if caching it failed.
            addOrUpdateInstance( "getCredentialHolder", CacheMgr.TCacheInstanceType.CredentialHolder, credHolder, saveCacheChanges );

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.getCredentialHolder() - Time to get credential holder = {0} (ms).", e.Subtract( s ).TotalMilliseconds );

            return credHolder;
        }

        /// <summary>
        /// Get a picture.
        /// </summary>
        /// <param name="instanceId">Id of instance.</param>
        /// <param name="forceLoad">True to force a direct database query. False to retrieve data from the cache. Defaults to false.</param>
        /// <param name="saveCacheChanges">True to save resulting changes to the cache. False to not save changes. Defaults to true.</param>
        /// <returns>
        /// The instance, or null if unable to access OnGuard or something else has gone wrong.
        /// </returns>
        public Picture getPicture( string instanceId, bool forceLoad = false, bool saveCacheChanges = true )
        {
            // Same cache-or-load pattern as getCredentialHolder. A forced load, however, fetches
            // the picture straight from WMI by its instance id, not through SQL.
            if ( !checkStarted( "getPicture" ) )
            {
                return null;
            }

            if ( string.IsNullOrWhiteSpace( instanceId ) )
            {
                Logger.Error( "DataConduit.getPicture() - Invalid args." );
                return null;
            }

            string wmiInstanceId = m_CacheMgr.simpleIdToWmiInstanceId( instanceId );
            if ( null == wmiInstanceId )
            {
                Logger.Error( "DataConduit.getPicture() - Failed to get WMI instance id for simple id = \"{0}\".", instanceId );
                return null;
            }

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Picture, wmiInstanceId, out cachedInstance ) )
                {
                    return (Picture)cachedInstance;
                }
                else
                {
                    Logger.Error( "DataConduit.getPicture() - Failed to get instance from cache for instance id = \"{0}\".", wmiInstanceId );
                    return null;
                }
            }

            DateTime s = DateTime.Now;

            Picture picture = null;
            ManagementObject wmiPicture = null;
            // A lookup that reports success but yields a null object is treated as a failure, and
            // picture stays null.
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", wmiInstanceId, out wmiPicture ) || ( null == wmiPicture ) )
            {
                Logger.Error( "DataConduit.getPicture() - Failed to get the WMI picture instance with id = {0}.", wmiInstanceId );
            }
            else
            {
                picture = new Picture();
                if ( !picture.fromWmiPicture( wmiPicture ) )
                {
                    Logger.Error( "DataConduit.getPicture() - Failed to convert wmiPicture to Picture." );
                }
                else
                {
                    // The picture is cached only after a successful conversion.
                    addOrUpdateInstance( "getPicture", CacheMgr.TCacheInstanceType.Picture, picture, saveCacheChanges );
                    DateTime e = DateTime.Now;
                    Logger.Debug( "DataConduit.getPicture() - Time to get picture = {0} (ms).", e.Subtract( s ).TotalMilliseconds );
                }
            }

            // Single dispose point after both branches, so the WMI object is released whichever
            // branch ran. When the lookup failed, this is reached with a null reference.
            ManagementObjectDisposer.DisposeOne( wmiPicture );

            return picture;
        }

        /// <summary>
        /// Returns the cached doors by default. A forced load rebuilds them from freshly loaded
        /// readers and persists the result.
        /// </summary>
        public List<Door> getDoors( bool forceLoad = false )
        {
            return internalGetDoors( "getDoors", forceLoad, true );
        }

        /// <summary>
        /// A door's WMI instance id parses into parts that are used as reader instance ids. A
        /// forced load rebuilds each reader from WMI and SQL, then builds the door from those
        /// readers.
        /// </summary>
        public elrevex.onguard.data.Door getDoor( string instanceId, bool forceLoad = false, bool saveCacheChanges = true )
        {
            if ( !checkStarted( "getDoor" ) )
            {
                return null;
            }

            if ( string.IsNullOrWhiteSpace( instanceId ) )
            {
                Logger.Error( "DataConduit.getDoor() - Invalid args." );
                return null;
            }

            string wmiInstanceId = m_CacheMgr.simpleIdToWmiInstanceId( instanceId );
            if ( null == wmiInstanceId )
            {
                Logger.Error( "DataConduit.getDoor() - Failed to get WMI instance id for simple id = \"{0}\".", instanceId );
                return null;
            }

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Door, wmiInstanceId, out cachedInstance ) )
                {
                    return (Door)cachedInstance;
                }
                else
                {
                    Logger.Error( "DataConduit.getDoor() - Failed to get instance from cache for instance id = \"{0}\".", wmiInstanceId );
                    return null;
                }
            }

            DateTime s = DateTime.Now;

            // Each non-blank part is looked up below as a reader instance id in WMI.
            string[] instanceIdParts = BaseDataObject.parseId( wmiInstanceId );
            if ( null == instanceIdParts )
            {
                Logger.Error( "DataConduit.getDoor() - Failed to parse door instance id = \"{0}\".", wmiInstanceId );
                return null;
            }
            int instanceIdPartsCount = instanceIdParts.Length;
            // An id that parses into no parts names no reader, so it is rejected before any WMI
            // call.
            if ( 0 == instanceIdPartsCount )
            {
                Logger.Error( "DataConduit.getDoor() - Unexpected reader id count = {0} for door instance with id = \"{1}\".", instanceIdPartsCount, wmiInstanceId );
                return null;
            }

            elrevex.onguard.data.Door door = null;

            // The disposer collects each fetched reader ManagementObject, so they are released
            // together, at the end or on an early exit.
            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            ManagementObject wmiReader = null;
            elrevex.onguard.data.Reader reader = null;
            bool error = false;
            List<elrevex.onguard.data.Reader> readers = new List<elrevex.onguard.data.Reader>();
            foreach ( string part in instanceIdParts )
            {
                // Blank parts are skipped rather than treated as errors.
                if ( !string.IsNullOrWhiteSpace( part ) )
                {
                    // A WMI failure stops the loop with error set, so door stays null. The
                    // disposer is still called after the loop.
                    if ( !WmiUtils.getInstance( "ROOT\\OnGuard", part, out wmiReader ) || ( null == wmiReader ) )
                    {
                        Logger.Error( "DataConduit.getDoor() - Failed to get the WMI reader instance with id = {0}.", part );
                        disposer.Add( wmiReader );
                        error = true;
                        break;
                    }
                    disposer.Add( wmiReader );

                    // The ManagementObject overload of getReader reads the reader's supplemental
                    // info from SQL and caches the reader with saving on. A failure here returns
                    // null at once, after disposing what was collected.
                    if ( !getReader( "DataConduit.getDoor", wmiReader, out reader, true ) || ( null == reader ) )
                    {
                        Logger.Error( "DataConduit.getDoor() - Failed to construct the reader instance with id = {0}.", part );
                        disposer.Dispose();
                        return null;
                    }

                    readers.Add( reader );
                }
            }

            if ( !error )
            {
                // Readers are passed in the order their ids appear in the door id.
                door = new elrevex.onguard.data.Door( readers );

                addOrUpdateInstance( "getDoor", CacheMgr.TCacheInstanceType.Door, door, saveCacheChanges );

                DateTime e = DateTime.Now;
                Logger.Debug( "DataConduit.getDoor() - Time to get door = {0} (ms).", e.Subtract( s ).TotalMilliseconds );
            }

            disposer.Dispose();

            return door;
        }

        /// <summary>
        /// Get the I/O control modules.
        /// </summary>
        /// <param name="forceLoad">True to force a direct database query. False to retrieve data from the cache. Defaults to false.</param>
        /// <returns>
        /// List of I/O control modules, or null if unable to access OnGuard or something else has gone wrong.
        /// </returns>
        public List<IoControlModule> getIoControlModules( bool forceLoad = false )
        {
            // Returns the cached modules by default. A forced load re-reads every Lnl_AlarmPanel
            // instance and persists the refreshed set.
            return internalGetIoControlModules( "getIoControlModules", forceLoad, true );
        }

        /// <summary>
        /// Get State enums for each associated instance id.
        /// </summary>
        /// <remarks>
        /// The id parameter is meant to be the instance id we expect the Milestone core to use.
        /// </remarks>
        /// <param name="instanceIds">The instance ids of the device(s) which we would like to get the state enum for. 
        /// The id param is meant to be the instance id we expect the Milestone core to use.</param>
        /// <returns>State enums for each associated instance id</returns>
        public Dictionary<string, State> getStates( List<string> instanceIds )
        {
            // Requires start(). Null or empty input returns null rather than an empty dictionary.
            if ( !checkStarted( "getStates" ) )
            {
                return null;
            }

            if ( ( null == instanceIds ) || ( 0 == instanceIds.Count ) )
            {
                Logger.Error( "DataConduit.getStates() - Invalid args." );
                return null;
            }

            // The loop below pairs wmiInstanceIds[ind] with instanceIds[ind], so the two lists
            // must line up. A count mismatch therefore aborts the call instead of guessing the
            // pairing.
            List<string> wmiInstanceIds = m_CacheMgr.simpleIdsToWmiInstanceIds( instanceIds );
            if ( null == wmiInstanceIds )
            {
                Logger.Error( "DataConduit.GetStates() - Failed to convert simple ids to WMI instance ids." );
                return null;
            }
            else if ( wmiInstanceIds.Count != instanceIds.Count )
            {
                Logger.Error( "AcApi.GetStates() - Conversion of vanilla ids to instance ids did not return the correct number of ids. Vanilla id count = {0}, wmi instance id count = {1}.", instanceIds.Count, wmiInstanceIds.Count );
                return null;
            }

            DateTime s = DateTime.Now;

            Dictionary<string, State> states = new Dictionary<string, State>();

            // Serialises concurrent getStates calls, because the loop below mutates the shared
            // m_RefreshedPanelIds set and the m_NeedPanelHardwareStatusRefreshed flag.
            lock ( m_GetStatesLock )
            {
                // Keep track of whether or not a door/panel/input/output/I/O cont module has been updated. This way we can save caches only once if detected change instead
                // of saving caches after every cache update.
                m_RefreshedPanelIds.Clear();
                // While this flag is false, getReaderMode and getHardwareStatus do not refresh a
                // panel themselves. Panel refreshes during the loop come only from the
                // refreshPanelHardwareStatus calls below, which skip panels already in
                // m_RefreshedPanelIds. Example: three readers on panel 5 that need live data cause
                // one UpdateHardwareStatus call on that panel.
                m_NeedPanelHardwareStatusRefreshed = false;

                State state = null;
                string wmiInstId = null;
                string id = null;
                bool credHolderCacheModified = false;
                bool deviceCacheModified = false;
                bool tmpCredHolderCacheModified = false;
                bool tmpDeviceCacheModified = false;
                BaseDataObject refreshed = null;

                for ( int ind = 0; ind < wmiInstanceIds.Count; ind++ )
                {
                    wmiInstId = wmiInstanceIds[ind];
                    id = instanceIds[ind];

                    // Dispatch is by the WMI id's type prefix. The prefix tests come before the
                    // Lnl_Reader substring test at the end, so an id that starts with one of these
                    // prefixes but also contains Lnl_Reader is handled by its prefix branch.
                    if ( wmiInstId.StartsWith( "Server|" ) )
                    {
                        // The server entry is computed live from isConnectedToServer, which makes
                        // one WMI call per Server| id. It is never cached.
                        state = new State( State.TType.Server, id, ( isConnectedToServer() ? State.TValue.Online : State.TValue.Offline ) );
                        // Dictionary.Add throws ArgumentException if instanceIds contains the same
                        // simple id twice.
                        states.Add( id, state );
                        continue;
                    }

                    if ( wmiInstId.StartsWith( "Door|" ) )
                    {
                        // Cached door lookup with forceLoad false. A door that cannot be resolved
                        // gets no entry in the result.
                        Door door = getDoor( wmiInstId );
                        if ( null == door )
                        {
                            continue;
                        }
                        // shouldUpdateLiveProperties, given the event handler's
                        // LivePropertyUpdateIntervalInSec, decides whether the cached door is used
                        // as is or is first reloaded.
                        if ( door.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                        {
                            // The panel's hardware status is refreshed before the instance is
                            // reloaded, so the reload reads current status. m_RefreshedPanelIds
                            // limits this to once per panel in this call.
                            refreshPanelHardwareStatus( door.PanelId, m_RefreshedPanelIds );
                            refreshed = door;
                            // refreshInstance is asked to reload with forceLoad true and saving
                            // off. On success it reports the affected cache as modified, and the
                            // flags are OR-ed so the caches are written once after the loop.
                            if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                            {
                                door = (Door)refreshed;
                                credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                            }
                            else
                            {
                                Logger.Error( "DataConduit.getStates() - Failed to refresh door instance = {0}.", door.InstanceId );
                                // A failed refresh drops this id from the result instead of
                                // reporting stale cached state.
                                continue;
                            }
                        }
                        state = new State( id, door, getStateOfDoor( door ) );
                        states.Add( id, state );
                        continue;
                    }

                    if ( wmiInstId.StartsWith( "Panel|" ) )
                    {
                        Panel panel = null;
                        // Panels, inputs, outputs, I/O control modules and readers follow the door
                        // pattern. They are looked up from the cache through their internal
                        // getters, and a failed lookup also leaves the id out of the result.
                        if ( getPanel( "DataConduit.getStates", wmiInstId, out panel ) && ( null != panel ) )
                        {
                            if ( panel.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                            {
                                refreshPanelHardwareStatus( panel.PanelId, m_RefreshedPanelIds );
                                refreshed = panel;
                                if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                                {
                                    panel = (Panel)refreshed;
                                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                                }
                                else
                                {
                                    Logger.Error( "DataConduit.getStates() - Failed to refresh panel instance = {0}.", panel.InstanceId );
                                    continue;
                                }
                            }
                            // getStateOfPanel turns the panel's hardware-status bits into State
                            // flags.
                            state = new State( id, panel, getStateOfPanel( panel ) );
                            states.Add( id, state );
                        }
                        continue;
                    }

                    if ( wmiInstId.StartsWith( "Input|" ) )
                    {
                        Input input = null;
                        if ( getInput( "DataConduit.getStates", wmiInstId, out input ) && ( null != input ) )
                        {
                            if ( input.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                            {
                                refreshPanelHardwareStatus( input.PanelId, m_RefreshedPanelIds );
                                refreshed = input;
                                if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                                {
                                    input = (Input)refreshed;
                                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                                }
                                else
                                {
                                    Logger.Error( "DataConduit.getStates() - Failed to refresh input instance = {0}.", input.InstanceId );
                                    continue;
                                }
                            }
                            state = new State( id, input, getStateOfInput( input ) );
                            states.Add( id, state );
                        }
                        continue;
                    }

                    if ( wmiInstId.StartsWith( "Output|" ) )
                    {
                        Output output = null;
                        if ( getOutput( "DataConduit.getStates", wmiInstId, out output ) && ( null != output ) )
                        {
                            if ( output.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                            {
                                refreshPanelHardwareStatus( output.PanelId, m_RefreshedPanelIds );
                                refreshed = output;
                                if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                                {
                                    output = (Output)refreshed;
                                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                                }
                                else
                                {
                                    Logger.Error( "DataConduit.getStates() - Failed to refresh output instance = {0}.", output.InstanceId );
                                    continue;
                                }
                            }
                            state = new State( id, output, getStateOfOutput( output ) );
                            states.Add( id, state );
                        }
                        continue;
                    }

                    if ( wmiInstId.StartsWith( "IoControlModule|" ) )
                    {
                        IoControlModule ioControlModule = null;
                        if ( getIoControlModule( "DataConduit.getStates", wmiInstId, out ioControlModule ) && ( null != ioControlModule ) )
                        {
                            if ( ioControlModule.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                            {
                                refreshPanelHardwareStatus( ioControlModule.PanelId, m_RefreshedPanelIds );
                                refreshed = ioControlModule;
                                if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                                {
                                    ioControlModule = (IoControlModule)refreshed;
                                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                                }
                                else
                                {
                                    Logger.Error( "DataConduit.getStates() - Failed to refresh ioControlModule instance = {0}.", ioControlModule.InstanceId );
                                    continue;
                                }
                            }
                            state = new State( id, ioControlModule, getStateOfIoControlModule( ioControlModule ) );
                            states.Add( id, state );
                        }
                        continue;
                    }

                    // Reader ids have no type prefix here and are recognised by a case-insensitive
                    // Lnl_Reader substring.
                    if ( -1 != wmiInstId.IndexOf( "Lnl_Reader", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        elrevex.onguard.data.Reader reader = null;
                        if ( getReader( "DataConduit.getStates", wmiInstId, out reader ) && ( null != reader ) )
                        {
                            if ( reader.shouldUpdateLiveProperties( m_EventHandler.LivePropertyUpdateIntervalInSec ) )
                            {
                                refreshPanelHardwareStatus( reader.PanelId, m_RefreshedPanelIds );
                                refreshed = reader;
                                if ( refreshInstance( ref refreshed, true, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                                {
                                    reader = (elrevex.onguard.data.Reader)refreshed;
                                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                                }
                                else
                                {
                                    Logger.Error( "DataConduit.getStates() - Failed to refresh reader instance = {0}.", reader.InstanceId );
                                    continue;
                                }
                            }
                            state = new State( id, reader, getStateOfReader( reader ) );
                            states.Add( id, state );
                        }
                        continue;
                    }

                    // Ids that reach this point get no entry, so the result can hold fewer entries
                    // than instanceIds.
                    Logger.Error( "DataConduit.getStates() - Unexpected type of instance id = \"{0}\".", wmiInstId );
                }

                // Restored so that getReaderMode and getHardwareStatus, when called outside
                // getStates, refresh the panel themselves again.
                m_NeedPanelHardwareStatusRefreshed = true;

                // Save any changes to the caches.
                saveCaches( "getStates", credHolderCacheModified, deviceCacheModified );
            }

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.getStates() - Time to get states = {0} (ms).", e.Subtract( s ).TotalMilliseconds );

            return states;
        }

        /// <summary>
        /// Get the earliest events available from hardware including: Events, Errors, Statuses
        /// </summary>
        /// <param name="earliestTimestamp">The timestamp of the first record we should look for. 
        /// In the case of the Elrevex vendor specific API, this is also the latest timestamp we had 
        /// taken a snapshot, since hardware events arrive in the order they are processed in the 
        /// order they are sent to the Data conduit interface.</param>
        /// <param name="loggedEvents">Hardware logged events.</param>
        /// <returns>True if OK, false otherwise</returns>
        public bool getHardwareLoggedEvents( DateTime earliestTimestamp, ref List<LoggedEvent> loggedEvents )
        {
            // Unlike the device lookups, this call does not check m_Started; it uses
            // m_SqlAccess_Eventing, which start() creates. The caller supplies the list, and it is
            // filled in place.
            if ( null == loggedEvents )
            {
                Logger.Error( "DataConduit.getHardwareLoggedEvents() - Invalid args." );
                return false;
            }

            // The event handler's EventProcessBatchSize is passed as the batch size for events
            // from earliestTimestamp on, and the read goes through the eventing connection.
            if ( !m_SqlAccess_Eventing.getHardwareLoggedEvents( earliestTimestamp, m_EventHandler.EventProcessBatchSize, ref loggedEvents ) || ( null == loggedEvents ) )
            {
                Logger.Error( "DataConduit.getHardwareLoggedEvents() - Failed to get logged events." );
                return false;
            }

            if ( loggedEvents.Count > 0 )
            {
                // Enrichment resolves doors, readers, devices and credential holders from the
                // caches and SQL. It is skipped for an empty batch.
                populateLoggedEvents( loggedEvents );
            }

            return true;
        }

        /// <summary>
        /// Execute a position action for a device.
        /// </summary>
        /// <param name="instanceId">Device id.</param>
        /// <param name="cmdType">Command type.</param>
        /// <returns>Result of execution.</returns>
        public bool executeCommand( string instanceId, TCommandType cmdType )
        {
            // The simple id is mapped to a WMI instance id, the target object is fetched according
            // to cmdType, and the matching action is invoked on it.
            if ( !checkStarted( "executeCommand" ) )
            {
                return false;
            }

            if ( string.IsNullOrWhiteSpace( instanceId ) )
            {
                Logger.Error( "DataConduit.executeCommand() - Invalid args." );
                return false;
            }

            string wmiInstanceId = m_CacheMgr.simpleIdToWmiInstanceId( instanceId );
            if ( null == wmiInstanceId )
            {
                Logger.Error( "DataConduit.executeCommand() - Failed to get WMI instance id for simple id = \"{0}\".", instanceId );
                return false;
            }

            // getTargetOfCommand picks its lookup by cmdType and returns the Reader, Door, Output
            // or Input that the switch below casts to. A null target ends the call here.
            BaseDataObject target = getTargetOfCommand( wmiInstanceId, cmdType );
            if ( null == target )
            {
                Logger.Error( "DataConduit.executeCommand() - Failed to get target instance for id = \"{0}\" and command type = {1}.", wmiInstanceId, cmdType );
                return false;
            }

            // Whatever these device methods return is not inspected; true below means the command
            // was dispatched to a resolved target.
            switch ( cmdType )
            {
                case TCommandType.DoorOpen:
                    ( (elrevex.onguard.data.Door)target ).Open();
                    break;

                case TCommandType.ReaderDefault:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( ( (elrevex.onguard.data.Reader)target ).OnlineMode );
                    break;

                case TCommandType.ReaderLock:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.Locked );
                    break;

                case TCommandType.ReaderUnlock:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.Unlocked );
                    break;

                case TCommandType.ReaderCardOnly:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.CardOnly );
                    break;

                case TCommandType.ReaderPinOrCard:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.PinOrCard );
                    break;

                case TCommandType.ReaderPinAndCard:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.PinAndCard );
                    break;

                case TCommandType.ReaderFacCodeOnly:
                    ( (elrevex.onguard.data.Reader)target ).setReaderModeLive( elrevex.onguard.data.Reader.TReaderMode.FacCodeOnly );
                    break;

                case TCommandType.OutputActivate:
                    ( (elrevex.onguard.data.Output)target ).activate();
                    break;

                case TCommandType.OutputDeactivate:
                    ( (elrevex.onguard.data.Output)target ).deactivate();
                    break;

                case TCommandType.OutputPulse:
                    ( (elrevex.onguard.data.Output)target ).pulse();
                    break;

                case TCommandType.InputMask:
                    ( (elrevex.onguard.data.Input)target ).mask();
                    break;

                case TCommandType.InputUnmask:
                    ( (elrevex.onguard.data.Input)target ).unmask();
                    break;

                case TCommandType.MaskGroupArm:
                    ( (elrevex.onguard.data.MaskGroup)target ).arm();
                    break;

                case TCommandType.MaskGroupDisarm:
                    ( (elrevex.onguard.data.MaskGroup)target ).disarm();
                    break;

                default:
                    Logger.Error( "DataConduit.executeCommand() - Unexpected command type = {0}.", cmdType );
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Do device discovery.
        /// </summary>
        /// <param name="discResults">Discovery results.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>
        /// False if failed or cancelled, true otherwise.
        /// </returns>
        public bool doDiscovery( out DiscoveryResults discResults, CancellationToken? cancellationToken = null )
        {
            // m_DiscoveryInProgress stays signalled for the whole call, including early returns
            // and exceptions. While it is signalled, the reader polling thread skips its pass
            // instead of reloading the device caches at the same time.
            try
            {
                m_DiscoveryInProgress.Set();

                // Assigned first so the out parameter holds a value even when checkStarted fails
                // and false is returned.
                discResults = new DiscoveryResults();

                if ( !checkStarted( "doDiscovery" ) )
                {
                    return false;
                }

                Logger.Trace( "DataConduit.doDiscovery()" );

                DateTime s = DateTime.Now;

                bool succeeded = false;

                // checkCancelled throws OperationCanceledException when the token is cancelled. It
                // is not caught here, so cancellation leaves doDiscovery as an exception after the
                // finally block has reset the discovery flag.
                checkCancelled( cancellationToken );
                // Discovery forces fresh loads with saving off, in this order: panels, then doors
                // (which reload the readers), then I/O control modules. Each step runs only if the
                // previous one returned a list. The device cache is written once below, after all
                // three succeed.
                discResults.panels = internalGetPanels( "doDiscovery", true, false, cancellationToken );
                if ( null == discResults.panels )
                {
                    Logger.Error( "DataConduit.doDiscovery() - Failed to discover panels." );
                }
                else
                {
                    checkCancelled( cancellationToken );
                    discResults.doors = internalGetDoors( "doDiscovery", true, false, cancellationToken );
                    if ( null == discResults.doors )
                    {
                        Logger.Error( "DataConduit.doDiscovery() - Failed to discover doors." );
                    }
                    else
                    {
                        checkCancelled( cancellationToken );
                        discResults.ioControlModules = internalGetIoControlModules( "doDiscovery", true, false, cancellationToken );
                        if ( null == discResults.ioControlModules )
                        {
                            Logger.Error( "DataConduit.doDiscovery() - Failed to discover I/O control modules." );
                        }
                        else
                        {
                            checkCancelled( cancellationToken );
                            checkCancelled( cancellationToken );
                            m_CacheMgr.dumpIdMaps();
                            succeeded = true;
                        }
                    }
                }

                if ( succeeded )
                {
                    // Save changes to device cache.
                    if ( !m_CacheMgr.saveDeviceCache() )
                    {
                        Logger.Error( "DataConduit.doDiscovery() - Failed to save cache changes." );
                    }

                    DateTime e = DateTime.Now;
                    Logger.Debug( "DataConduit.doDiscovery() - Time to do discovery = {0} (ms).", e.Subtract( s ).TotalMilliseconds );

                    s = DateTime.Now;
                    // The results are re-created through DiscoveryResults' copy constructor, timed
                    // separately, before being handed back.
                    discResults = new DiscoveryResults( discResults );
                    e = DateTime.Now;
                    Logger.Debug( "DataConduit.doDiscovery() - Time to clone discovery results = {0} (ms).", e.Subtract( s ).TotalMilliseconds );
                }
                else
                {
                    // On failure the out parameter is nulled, which discards the lists gathered by
                    // the steps that did succeed.
                    discResults = null;
                }

                return succeeded;
            }
            finally
            {
                // Reset in finally, so a cancellation or other exception does not leave the reader
                // polling thread skipping its passes.
                m_DiscoveryInProgress.Reset();
            }
        }

        /// <summary>
        /// Get event categories.
        /// </summary>
        /// <returns>
        /// Event category map (id -> name).
        /// </returns>
        public Dictionary<int, string> getEventCategories()
        {
            // Exceptions from the SQL layer are caught and logged, so the caller sees only null on
            // failure.
            if ( !checkStarted( "getEventCategories" ) )
            {
                return null;
            }

            Dictionary<int, string> eventCategories = null;

            try
            {
                eventCategories = m_SqlAccess.getEventCategories();
                if ( null == eventCategories )
                {
                    Logger.Error( "DataConduit.getEventCategories() - Failed to get event categories." );
                }
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "DataConduit.getEventCategories() - Failed to get event categories." );
                eventCategories = null;
            }

            return eventCategories;
        }

        /// <summary>
        /// Get event types.
        /// </summary>
        /// <returns>
        /// List of event types.
        /// </returns>
        public List<eventing.EventType> getEventTypes()
        {
            // Same pattern as getEventCategories: a SQL failure or an exception yields null.
            if ( !checkStarted( "getEventTypes" ) )
            {
                return null;
            }

            List<eventing.EventType> eventTypes = null;

            try
            {
                eventTypes = m_SqlAccess.getEventTypes();
                if ( null == eventTypes )
                {
                    Logger.Error( "DataConduit.getEventTypes() - Failed to get event types." );
                }
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "DataConduit.getEventTypes() - Failed to get event types." );
                eventTypes = null;
            }

            return eventTypes;
        }

        /// <summary>
        /// Acknowledge an alarm event.
        /// </summary>
        /// <param name="serialNumber">Event serial number.</param>
        /// <param name="panelID">Event panel id.</param>
        /// <param name="eventType">Event type.</param>
        /// <param name="alarmId">Event alarm id.</param>
        /// <param name="alarmTime">Event time.</param>
        /// <param name="notes">Acknowledgement notes.</param>
        /// <returns>True if the alarm was acknowledged.</returns>
        public bool ackEvent( int serialNumber, int panelID, int eventType, int alarmId, DateTime alarmTime, string notes )
        {
            if ( !checkStarted( "ackEvent" ) )
            {
                return false;
            }

            // Blank or whitespace-only notes count as none, which sends AckStatus Acked with null
            // AckNotes. Otherwise AckWithText is sent together with the notes.
            bool hasNotes = !string.IsNullOrWhiteSpace( notes );

            // The entries below become the arguments of the AcknowledgeAlarm static method of
            // Lnl_IncomingEvent.
            var args = new Dictionary<string, object>();

            // In parameter
            args.Add( "CurrentAckStatus", (int)elrevex.onguard.data.Alarm.TAckStatus.NotAckable );

            // In-out parameters
            args.Add( "SerialNumber", serialNumber );
            // The acknowledgement is attributed to this machine's name.
            args.Add( "CommServerHostName", System.Environment.MachineName );
            args.Add( "PanelID", panelID );
            args.Add( "AlarmID", alarmId );
            // The alarm time is passed as a WMI date-time string produced by
            // WmiUtils.toDateTimeStr.
            args.Add( "AlarmTime", WmiUtils.toDateTimeStr( alarmTime ) );
            args.Add( "AckStatus", (int)( hasNotes ? elrevex.onguard.data.Alarm.TAckStatus.AckWithText : elrevex.onguard.data.Alarm.TAckStatus.Acked ) );
            args.Add( "AckNotes", ( hasNotes ? notes : null ) );
            args.Add( "SimultaneousAckStatus", (int)elrevex.onguard.data.Alarm.TAckStatus.NotAckable );

            ManagementBaseObject wmiObj = null;
            if ( !WmiUtils.execStaticMethod( "ROOT\\OnGuard", "Lnl_IncomingEvent", "AcknowledgeAlarm", args, out wmiObj ) )
            {
                Logger.Error( "DataConduit.ackEvent() - Failed to acknowledge alarm with panel id = {0}, serial number = {1}.", panelID, serialNumber );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            // Success requires the method's ReturnValue to equal TParamReturnValue.Success. The
            // (int) unboxing needs ReturnValue to be a boxed Int32.
            object val = WmiUtils.getProperty( wmiObj, "DataConduit.ackEvent", "ReturnValue" );
            if ( null != val )
            {
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return ( (int)elrevex.onguard.data.Alarm.TParamReturnValue.Success == ( (int)val ) );
            }
            else
            {
                // With no ReturnValue, the acknowledgement is counted as failed and
                // SimultaneousAckStatus is logged for diagnosis.
                Logger.Error( "DataConduit.ackEvent() - Failed to get return value. Will assume that alarm acknowledgment failed. SimultaneousAckStatus = {0}.", WmiUtils.getProperty( wmiObj, "DataConduit.ackEvent", "SimultaneousAckStatus" ) );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }
        }

        /// <summary>
        /// Get the badge type name corresponding to id passed in
        /// </summary>
        /// <param name="badgeTypeId"></param>
        /// <returns>name of a badge type</returns>
        public string getBadgeType( int badgeTypeId )
        {
            // Requires start(). The name is read through m_SqlAccess, and any exception is logged
            // and turned into null.
            if ( !checkStarted( "ackEvent" ) )
            {
                return null;
            }

            string badgeTypeName = null;

            try
            {
                badgeTypeName = m_SqlAccess.getBadgeTypeName( badgeTypeId );
                if ( null == badgeTypeName )
                {
                    Logger.Error( "DataConduit.getBadgeType() - Failed to get badge type name for id = {0}.", badgeTypeId );
                }
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "DataConduit.getBadgeType() - Failed to get badge type name for id = {0}.", badgeTypeId );
                badgeTypeName = null;
            }

            return badgeTypeName;
        }

        #endregion

        #region Public methods (internal to this project)

        /// <summary>
        /// Collects the devices on one panel from the cached doors and I/O control modules. A
        /// matching reader brings its aux inputs and outputs, and a door is added once, after its
        /// readers, when at least one of its readers is on the panel. A cache read that fails
        /// contributes nothing rather than causing an error.
        /// </summary>
        internal List<BaseDataObject> getPanelDevices( int panelId )
        {
            List<Door> doors = getDoors( false );
            List<IoControlModule> ioControlModules = getIoControlModules( false );

            List<BaseDataObject> devices = new List<BaseDataObject>();

            if ( null != doors )
            {
                bool panelIdFound = false;
                foreach ( Door door in doors )
                {
                    panelIdFound = false;
                    foreach ( elrevex.onguard.data.Reader reader in door.Readers )
                    {
                        // The readers of one door are checked separately, so a door with readers
                        // on two panels contributes only the readers on panelId, plus the door
                        // itself.
                        if ( reader.PanelId == panelId )
                        {
                            panelIdFound = true;
                            devices.Add( reader );
                            devices.AddRange( reader.AuxInputs );
                            devices.AddRange( reader.AuxOutputs );
                        }
                    }
                    if ( panelIdFound )
                    {
                        devices.Add( door );
                    }
                }
            }
            if ( null != ioControlModules )
            {
                foreach ( IoControlModule ioControlModule in ioControlModules )
                {
                    // A module on the panel is followed by its own inputs and then its outputs.
                    if ( ioControlModule.PanelId == panelId )
                    {
                        devices.Add( ioControlModule );
                        devices.AddRange( ioControlModule.Inputs );
                        devices.AddRange( ioControlModule.Outputs );
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Pure cache lookup keyed by panel id, device id and input device id. Null is returned and
        /// logged when nothing is cached for that triple.
        /// </summary>
        internal BaseDataObject getPanelDevice( int panelId, int deviceId, int inputDeviceId )
        {
            BaseDataObject instance = null;
            if ( !m_CacheMgr.getDevice( panelId, deviceId, inputDeviceId, out instance ) || ( null == instance ) )
            {
                Logger.Error( "DataConduit.getPanelDevice() - Failed to get instance from cache for panelId = {0}, deviceId = {1}.", panelId, deviceId );
            }
            return instance;
        }

        /// <summary>
        /// Two-step lookup. SQL maps the card number to a card holder id; the credential holder
        /// then comes from the cache or, when absent there, from SQL, in which case it is added to
        /// the cache with saving on.
        /// </summary>
        internal CredentialHolder getCredentialHolderForCardNumber( string fnName, long cardNumber )
        {
            int cardHolderId = m_SqlAccess.getCardHolderIdForCardNumber( cardNumber );
            // NO_ID from SQL means no card holder matched the card number; it is logged only as a
            // warning.
            if ( Constants.NO_ID == cardHolderId )
            {
                // Can happen if, for example, user is still typing in card number. Just log a warning in this case (vs an error).
                Logger.Warn( "DataConduit.{0}() - Failed to get card holder id for card number = {1}.", fnName, cardNumber );
                return null;
            }

            bool foundInCache;
            CredentialHolder credHolder = null;
            // lastChanged (now) is stamped on LastModified only when the holder is read from SQL;
            // a cache hit is returned unchanged.
            if ( !getCredentialHolderForCardHolder( fnName, cardHolderId, DateTime.Now, out foundInCache, out credHolder, false, true, true ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get credential holder for card holder id = {1}.", fnName, cardHolderId );
                return null;
            }

            return credHolder;
        }

        /// <summary>
        /// Both lists are required. If inputs cannot be read, outputs stays null and false is
        /// returned. The reader queries treat an empty result as failure, so a reader with no
        /// instances of any one of Lnl_ReaderInput1, Lnl_ReaderInput2, Lnl_ReaderOutput1 or
        /// Lnl_ReaderOutput2 makes this return false.
        /// </summary>
        internal bool getInputsOutputsForReader( string fnName, elrevex.onguard.data.Reader reader, out List<Input> inputs, out List<Output> outputs )
        {
            inputs = null;
            outputs = null;

            if ( null == reader )
            {
                Logger.Error( "DataConduit.getInputsOutputsForReader() - Invalid args." );
                return false;
            }

            if ( !getInputsForReader( reader, out inputs ) )
            {
                Logger.Error( "DataConduit.getInputsOutputsForReader() - Failed to get input instances for reader with id = \"{0}\".", reader.InstanceId );
                return false;
            }

            if ( !getOutputsForReader( reader, out outputs ) )
            {
                Logger.Error( "DataConduit.getInputsOutputsForReader() - Failed to get output instances for reader with id = \"{0}\".", reader.InstanceId );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same shape as getInputsOutputsForReader. The I/O control module queries accept an empty
        /// result, however, so a module with no alarm inputs or outputs yields empty lists and
        /// true.
        /// </summary>
        internal bool getInputsOutputsForIoControlModule( string fnName, IoControlModule ioControlModule, out List<Input> inputs, out List<Output> outputs )
        {
            inputs = null;
            outputs = null;

            if ( null == ioControlModule )
            {
                Logger.Error( "DataConduit.getInputsOutputsForIoControlModule() - Invalid args." );
                return false;
            }

            if ( !getInputsForIoControlModule( ioControlModule, out inputs ) )
            {
                Logger.Error( "DataConduit.getInputsOutputsForIoControlModule() - Failed to get {0} instances for I/O control module with id = \"{1}\".", "Lnl_AlarmInput", ioControlModule.InstanceId );
                return false;
            }

            if ( !getOutputsForIoControlModule( ioControlModule, out outputs ) )
            {
                Logger.Error( "DataConduit.getInputsOutputsForIoControlModule() - Failed to get {0} instances for I/O control module with id = \"{1}\".", "Lnl_AlarmOutput", ioControlModule.InstanceId );
                return false;
            }

            return true;
        }

        /// <summary>
        /// mode starts at Unlocked and keeps that value on every failure path and when the server
        /// returns no Mode value.
        /// </summary>
        internal bool getReaderMode( elrevex.onguard.data.Reader reader, out elrevex.onguard.data.Reader.TReaderMode mode )
        {
            mode = elrevex.onguard.data.Reader.TReaderMode.Unlocked;

            if ( !checkStarted( "getReaderMode" ) )
            {
                return false;
            }

            if ( null == reader )
            {
                Logger.Error( "DataConduit.getReaderMode() - Invalid args." );
                return false;
            }

            // Outside getStates the flag is true, and the reader's panel is refreshed here before
            // every read. Inside getStates the flag is false, and getStates handles the panel
            // refresh.
            if ( m_NeedPanelHardwareStatusRefreshed )
            {
                refreshPanelHardwareStatus( reader.PanelId, null );
            }

            ManagementBaseObject wmiObj = null;
            // GetMode is invoked on the reader's InstanceId as stored, without stripPrefixOffId.
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", reader.InstanceId, "GetMode", null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.getReaderMode() - Failed to get mode." );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            try
            {
                object val = WmiUtils.getProperty( wmiObj, "Mode" );
                // Disposed before the cast, so the catch block has nothing left to release. An
                // InvalidCastException from a Mode that is not a boxed Int32 is caught and returns
                // false.
                ManagementObjectDisposer.DisposeOne( wmiObj );
                if ( null != val )
                {
                    mode = (elrevex.onguard.data.Reader.TReaderMode)(int)val;
                }
                // A null Mode still returns true, with mode left at Unlocked.
                return true;
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "DataConduit.getReaderMode() - Failed to get reader Mode value." );
                return false;
            }
        }

        internal bool setReaderMode( elrevex.onguard.data.Reader reader, elrevex.onguard.data.Reader.TReaderMode mode )
        {
            if ( !checkStarted( "setReaderMode" ) )
            {
                return false;
            }

            if ( null == reader )
            {
                Logger.Error( "DataConduit.setReaderMode() - Invalid args." );
                return false;
            }

            var args = new Dictionary<string, object>();

            // SetMode receives the mode as a 16-bit integer taken from the enum's numeric value.
            args.Add( "Mode", (short)mode );

            ManagementBaseObject wmiObj = null;
            // No return value of SetMode is inspected; true means execInstanceMethod reported
            // success.
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", reader.InstanceId, "SetMode", args, out wmiObj ) )
            {
                Logger.Error( "DataConduit.setReaderMode() - Failed to set mode to \"{0}\".", mode );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiObj );
            return true;
        }

        /// <summary>
        /// Invokes the reader's OpenDoor WMI method. Only whether the call itself succeeded is
        /// reported.
        /// </summary>
        internal bool readerOpenDoor( elrevex.onguard.data.Reader reader )
        {
            if ( !checkStarted( "readerOpenDoor" ) )
            {
                return false;
            }

            if ( null == reader )
            {
                Logger.Error( "DataConduit.readerOpenDoor() - Invalid args." );
                return false;
            }

            ManagementBaseObject wmiObj = null;
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", reader.InstanceId, "OpenDoor", null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.readerOpenDoor() - Failed to open the reader's door." );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiObj );
            return true;
        }

        internal bool maskInput( elrevex.onguard.data.Input input, bool mask )
        {
            if ( !checkStarted( "maskInput" ) )
            {
                return false;
            }

            if ( null == input )
            {
                Logger.Error( "DataConduit.maskInput() - Invalid args." );
                return false;
            }

            // The prefix is stripped off the instance id before it is handed to WMI, as getInput
            // and getOutput also do for their forced lookups.
            string strippedInstanceId = BaseDataObject.stripPrefixOffId( input.InstanceId );

            ManagementBaseObject wmiObj = null;
            // The same WMI object receives Mask or Unmask, chosen by the flag.
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", strippedInstanceId, ( mask ? "Mask" : "Unmask" ), null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.maskInput() - Failed to {0} input with instance id = \"{1}\".", ( mask ? "mask" : "unmask" ), input.InstanceId );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiObj );
            return true;
        }

        internal bool activateOutput( elrevex.onguard.data.Output output, bool activate )
        {
            if ( !checkStarted( "activateOutput" ) )
            {
                return false;
            }

            if ( null == output )
            {
                Logger.Error( "DataConduit.activateOutput() - Invalid args." );
                return false;
            }

            string strippedInstanceId = BaseDataObject.stripPrefixOffId( output.InstanceId );

            ManagementBaseObject wmiObj = null;
            // Activate or Deactivate is invoked on the stripped id, chosen by the flag.
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", strippedInstanceId, ( activate ? "Activate" : "Deactivate" ), null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.activateOutput() - Failed to {0} output with instance id = \"{1}\".", ( activate ? "activate" : "deactivate" ), output.InstanceId );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiObj );
            return true;
        }

        internal bool pulseOutput( elrevex.onguard.data.Output output )
        {
            if ( !checkStarted( "pulseOutput" ) )
            {
                return false;
            }

            if ( null == output )
            {
                Logger.Error( "DataConduit.pulseOutput() - Invalid args." );
                return false;
            }

            string strippedInstanceId = BaseDataObject.stripPrefixOffId( output.InstanceId );

            ManagementBaseObject wmiObj = null;
            // Pulse is invoked without arguments. Only the success of the call is reported.
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", strippedInstanceId, "Pulse", null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.pulseOutput() - Failed to pulse output with instance id = \"{0}\".", output.InstanceId );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiObj );
            return true;
        }

        /// <summary>
        /// TStatusType is the device's status enum, filled from the WMI Status value. status starts
        /// at defaultValue and keeps it on every failure path.
        /// </summary>
        internal bool getHardwareStatus<TStatusType>( BaseDataObject device, TStatusType defaultValue, out TStatusType status )
        {
            status = defaultValue;

            if ( !checkStarted( "getHardwareStatus" ) )
            {
                return false;
            }

            if ( null == device )
            {
                Logger.Error( "DataConduit.getHardwareStatus() - Invalid args." );
                return false;
            }

            // An unrecognised device type gives NO_ID. The panel lookup below then fails, which is
            // logged only at debug level.
            int panelId = getPanelIdForDevice( device );

            Panel panel = null;
            if ( getPanel( panelId, out panel ) && ( null != panel ) )
            {
                // In order to prevent needless api calls, first check if the panel is appears to be online from the point of view of the data conduit.
                if ( !panel.IsOnlineInSysAdminApp )
                {
                    // A panel marked offline in the system administration app skips the WMI call,
                    // and the device gets its own type's Offline value. The int from
                    // getOfflineStatusForDevice is boxed and unboxed to TStatusType, which
                    // requires TStatusType to be int or an enum whose underlying type is int.
                    status = (TStatusType)(object)getOfflineStatusForDevice( device );
                    return true;
                }
            }
            else
            {
                Logger.Debug( "DataConduit.getHardwareStatus() - Failed to get panel for panel id = {0}. Cannot check if panel is marked offline in the OnGuard Sys Admin app.", panelId );
            }

            if ( m_NeedPanelHardwareStatusRefreshed )
            {
                if ( Constants.NO_ID != panelId )
                {
                    // Refreshes the panel's hardware status first, so GetHardwareStatus reads
                    // current values. This is skipped inside getStates, which refreshes panels
                    // itself, and when the panel id is unknown.
                    refreshPanelHardwareStatus( panelId, null );
                }
            }

            string strippedInstanceId = BaseDataObject.stripPrefixOffId( device.InstanceId );

            ManagementBaseObject wmiObj = null;
            if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", strippedInstanceId, "GetHardwareStatus", null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.getHardwareStatus() - Failed to get status for instance id = \"{0}\".", strippedInstanceId );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            bool disposed = false;
            try
            {
                // Indexing Properties with a name the result lacks throws, and the catch turns
                // that into false.
                object val = wmiObj.Properties["Status"].Value;

                // At this point, we don't need the return value object any more. Dispose it to give resources to whatever is will happen next.
                ManagementObjectDisposer.DisposeOne( wmiObj );
                // The flag tells the catch block whether wmiObj still needs disposing, so it is
                // released exactly once.
                disposed = true;

                if ( null != val )
                {
                    // Enum.Parse works on the value's text. A numeric string such as "2" gives the
                    // enum value 2, even when no member is defined for it. A TStatusType that is
                    // not an enum throws ArgumentException, which is caught below.
                    status = (TStatusType)Enum.Parse( typeof( TStatusType ), val.ToString() );
                }
                return true;
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "DataConduit.getHardwareStatus() - Failed to get status value for instance id = \"{0}\".", strippedInstanceId );
                if ( !disposed )
                {
                    ManagementObjectDisposer.DisposeOne( wmiObj );
                }
                return false;
            }
        }

        /// <summary>
        /// Linear scan of the cached doors, with forceLoad false, for a reader with the given panel
        /// id and reader id. The return value reports whether a match was found.
        /// </summary>
        internal bool getDoorForReader( int panelId, int readerId, out Door door, out elrevex.onguard.data.Reader reader )
        {
            door = null;
            reader = null;
            bool found = false;
            List<Door> doors = getDoors( false );
            if ( null != doors )
            {
                foreach ( Door d in doors )
                {
                    if ( ( null != d ) && ( null != d.Readers ) )
                    {
                        foreach ( elrevex.onguard.data.Reader r in d.Readers )
                        {
                            if ( ( null != r ) && ( r.PanelId == panelId ) && ( r.ReaderId == readerId ) )
                            {
                                door = d;
                                reader = r;
                                found = true;
                                break;
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// With forceLoad false, the panel comes from the cache keyed by the id as given. A forced
        /// load strips the prefix, reads the panel from WMI, and caches it with the caller's
        /// saveCacheChanges.
        /// </summary>
        internal bool getPanel( string fnName, string wmiInstanceId, out Panel instance, bool forceLoad = false, bool saveCacheChanges = true )
        {
            instance = null;

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Panel, wmiInstanceId, out cachedInstance ) )
                {
                    instance = (Panel)cachedInstance;
                    return true;
                }
                else
                {
                    Logger.Error( "{0}( wmiInstanceId ) - Failed to get instance from cache for instance id = \"{1}\".", fnName, wmiInstanceId );
                    return false;
                }
            }

            wmiInstanceId = BaseDataObject.stripPrefixOffId( wmiInstanceId );

            ManagementObject wmiPanel = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", wmiInstanceId, out wmiPanel ) )
            {
                Logger.Error( "{0}( wmiInstanceId ) - Failed to get panel for instance id = \"{1}\".", fnName, wmiInstanceId );
                ManagementObjectDisposer.DisposeOne( wmiPanel );
                return false;
            }

            instance = new Panel();
            if ( instance.fromWmiPanel( wmiPanel ) )
            {
                addOrUpdateInstance( string.Format( "{0}( wmiInstanceId )", fnName ), CacheMgr.TCacheInstanceType.Panel, instance, saveCacheChanges );
                ManagementObjectDisposer.DisposeOne( wmiPanel );
                return true;
            }
            else
            {
                Logger.Error( "{0}( wmiInstanceId ) - Failed to construct panel from WMI instance.", fnName );
                instance = null;
                ManagementObjectDisposer.DisposeOne( wmiPanel );
                return false;
            }
        }

        /// <summary>
        /// Reader ids are used as given, with no prefix stripping, both as the cache key and for
        /// the WMI lookup.
        /// </summary>
        internal bool getReader( string fnName, string instanceId, out elrevex.onguard.data.Reader instance, bool forceLoad = false, bool saveCacheChanges = true )
        {
            instance = null;

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Reader, instanceId, out cachedInstance ) )
                {
                    instance = (elrevex.onguard.data.Reader)cachedInstance;
                    return true;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instance from cache for instance id = \"{1}\".", fnName, instanceId );
                    return false;
                }
            }

            if ( !forceLoad )
            {
                Logger.Debug( "DataConduit.{0}() - Reloading reader since reader supplemental info polling interval has been exceeded.", fnName );
            }

            ManagementObject wmiReader = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", instanceId, out wmiReader ) )
            {
                Logger.Error( "{0}( instanceId ) - Failed to get reader for instance id = \"{1}\".", fnName, instanceId );
                ManagementObjectDisposer.DisposeOne( wmiReader );
                return false;
            }

            // The ManagementObject overload rebuilds the reader with its supplemental info from
            // SQL and caches it with saving on.
            bool result = getReader( fnName, wmiReader, out instance, true );

            ManagementObjectDisposer.DisposeOne( wmiReader );
            return result;
        }

        /// <summary>
        /// Cached lookup by default. A forced load strips the prefix, fetches the WMI object, and
        /// picks the conversion by the class name in the id.
        /// </summary>
        internal bool getInput( string fnName, string wmiInstanceId, out Input instance, bool forceLoad = false, bool saveCacheChanges = true )
        {
            instance = null;

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Input, wmiInstanceId, out cachedInstance ) )
                {
                    instance = (Input)cachedInstance;
                    return true;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instance from cache for instance id = \"{1}\".", fnName, wmiInstanceId );
                    return false;
                }
            }

            wmiInstanceId = BaseDataObject.stripPrefixOffId( wmiInstanceId );

            ManagementObject wmiInput = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", wmiInstanceId, out wmiInput ) )
            {
                Logger.Error( "DataConduit.getInput() - Failed to get Input for instance id = \"{0}\".", wmiInstanceId );
                ManagementObjectDisposer.DisposeOne( wmiInput );
                return false;
            }

            instance = new Input();
            bool result = false;
            // Reader inputs and alarm inputs share this method. The stripped id is tested
            // case-insensitively for Lnl_Reader first, then for Lnl_Alarm, and an id with neither
            // leaves result false. A reader input built here gets a null reader display name.
            if ( -1 != wmiInstanceId.IndexOf( "Lnl_Reader", StringComparison.InvariantCultureIgnoreCase ) )
            {
                result = instance.fromWmiReaderInput( null, wmiInput );
            }
            else if ( -1 != wmiInstanceId.IndexOf( "Lnl_Alarm", StringComparison.InvariantCultureIgnoreCase ) )
            {
                result = instance.fromWmiAlarm( wmiInput );
            }

            ManagementObjectDisposer.DisposeOne( wmiInput );

            if ( result )
            {
                addOrUpdateInstance( fnName, CacheMgr.TCacheInstanceType.Input, instance, saveCacheChanges );
                return true;
            }
            else
            {
                Logger.Error( "DataConduit.getInput() - Unexpected type of Input with WMI instance id = \"{0}\".", wmiInstanceId );
                instance = null;
                return false;
            }
        }

        /// <summary>
        /// Same pattern as getInput, but every output is converted through fromWmiAlarm, whatever
        /// its class.
        /// </summary>
        internal bool getOutput( string fnName, string wmiInstanceId, out Output instance, bool forceLoad = false, bool saveCacheChanges = true )
        {
            instance = null;

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.Output, wmiInstanceId, out cachedInstance ) )
                {
                    instance = (Output)cachedInstance;
                    return true;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instance from cache for instance id = \"{1}\".", fnName, wmiInstanceId );
                    return false;
                }
            }

            wmiInstanceId = BaseDataObject.stripPrefixOffId( wmiInstanceId );

            ManagementObject wmiOutput = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", wmiInstanceId, out wmiOutput ) )
            {
                Logger.Error( "DataConduit.getOutput() - Failed to get Output for instance id = \"{0}\".", wmiInstanceId );
                ManagementObjectDisposer.DisposeOne( wmiOutput );
                return false;
            }

            instance = new Output();
            if ( instance.fromWmiAlarm( wmiOutput ) )
            {
                addOrUpdateInstance( fnName, CacheMgr.TCacheInstanceType.Output, instance, saveCacheChanges );
                ManagementObjectDisposer.DisposeOne( wmiOutput );
                return true;
            }
            else
            {
                Logger.Error( "DataConduit.getOutput() - Failed to construct Output from WMI instance." );
                instance = null;
                ManagementObjectDisposer.DisposeOne( wmiOutput );
                return false;
            }
        }

        /// <summary>
        /// Same pattern for I/O control modules, converted through fromWmiIoControlModule.
        /// </summary>
        internal bool getIoControlModule( string fnName, string wmiInstanceId, out IoControlModule instance, bool forceLoad = false, bool saveCacheChanges = true )
        {
            instance = null;

            if ( !forceLoad )
            {
                BaseDataObject cachedInstance = null;
                if ( m_CacheMgr.getInstance( CacheMgr.TCacheInstanceType.IoControlModule, wmiInstanceId, out cachedInstance ) )
                {
                    instance = (IoControlModule)cachedInstance;
                    return true;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instance from cache for instance id = \"{1}\".", fnName, wmiInstanceId );
                    return false;
                }
            }

            wmiInstanceId = BaseDataObject.stripPrefixOffId( wmiInstanceId );

            ManagementObject wmiIoControlModule = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", wmiInstanceId, out wmiIoControlModule ) )
            {
                Logger.Error( "DataConduit.getOutput() - Failed to get I/O control module for instance id = \"{0}\".", wmiInstanceId );
                ManagementObjectDisposer.DisposeOne( wmiIoControlModule );
                return false;
            }

            instance = new IoControlModule();
            if ( instance.fromWmiIoControlModule( wmiIoControlModule ) )
            {
                addOrUpdateInstance( fnName, CacheMgr.TCacheInstanceType.IoControlModule, instance, saveCacheChanges );
                ManagementObjectDisposer.DisposeOne( wmiIoControlModule );
                return true;
            }
            else
            {
                Logger.Error( "DataConduit.getOutput() - Failed to construct I/O control module from WMI instance." );
                instance = null;
                ManagementObjectDisposer.DisposeOne( wmiIoControlModule );
                return false;
            }
        }

        /// <summary>
        /// Check for updates to an instance.
        /// </summary>
        /// <param name="instance">Instance to check for updates on.</param>
        /// <param name="forceLoad">True to force a direct database query. False to retrieve data from the cache (if data needs to be pulled from the OnGuard server in the first place
        /// - as is the case with I/O panels, inputs, outputs and readers - this parameter indicates whether or not to check if cached data should be used vs directly querying
        /// the OnGuard service.</param>
        /// <param name="saveCacheChanges">True to save resulting changes to the cache. False to not save changes. Defaults to true.</param>
        /// <param name="credHolderCacheModified">Set to true if the credential holder cache was modified.</param>
        /// <param name="deviceCacheModified">Set to true if the device cache was modified.</param>
        /// <returns>True if refresh was successful and no errors were encountered, false otherwise.</returns>
        internal bool refreshInstance( ref BaseDataObject instance, bool forceLoad, bool saveCacheChanges, out bool credHolderCacheModified, out bool deviceCacheModified )
        {
            // Dispatches on the runtime type and replaces instance with the reloaded object. The
            // modified flags are set to !saveCacheChanges: when the getter was told to save,
            // nothing is left for the caller to save; when it was not, the caller learns which
            // cache needs writing.
            credHolderCacheModified = false;
            deviceCacheModified = false;
            bool error = false;
            BaseDataObject updated = null;

            if ( null == instance )
            {
                Logger.Error( "DataConduit.refreshInstance()s() - Null instance." );
                // A null instance is logged and counted as success.
                return true;
            }

            // The order of these type tests decides which branch an object takes if it matches
            // more than one type.
            if ( instance is CredentialHolder )
            {
                updated = getCredentialHolder( instance.InstanceId, forceLoad, saveCacheChanges );
                if ( null == updated )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh credential holder instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = updated;
                credHolderCacheModified = !saveCacheChanges;
            }
            else if ( instance is CardHolder )
            {
                // Card holders and badges are not reloaded on their own; passing one makes the
                // refresh fail.
                Logger.Error( "DataConduit.refreshInstance() - Refreshing card holders is not implemented. Will skip instance = {0}.", instance.InstanceId );
                return false;
            }
            else if ( instance is Picture )
            {
                updated = getPicture( instance.InstanceId, forceLoad, saveCacheChanges );
                if ( null == updated )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh picture instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = updated;
                credHolderCacheModified = !saveCacheChanges;
            }
            else if ( instance is Badge )
            {
                Logger.Error( "DataConduit.refreshInstance() - Refreshing badges is not implemented. Will skip instance = {0}.", instance.InstanceId );
                return false;
            }
            else if ( instance is elrevex.onguard.data.Panel )
            {
                Panel newInstance = null;
                if ( !getPanel( "DataConduit.refreshInstance()", instance.InstanceId, out newInstance, forceLoad, saveCacheChanges ) || ( null == newInstance ) )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh panel instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = newInstance;
                deviceCacheModified = !saveCacheChanges;
            }
            else if ( instance is Door )
            {
                updated = getDoor( instance.InstanceId, forceLoad, saveCacheChanges );
                if ( null == updated )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh door instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = updated;
                deviceCacheModified = !saveCacheChanges;
            }
            else if ( instance is elrevex.onguard.data.Reader )
            {
                elrevex.onguard.data.Reader newInstance = null;
                if ( !getReader( "DataConduit.refreshInstance()", instance.InstanceId, out newInstance, forceLoad, saveCacheChanges ) || ( null == newInstance ) )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh reader instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = newInstance;
                deviceCacheModified = !saveCacheChanges;
            }
            else if ( instance is Input )
            {
                Input newInstance = null;
                if ( !getInput( "DataConduit.refreshInstance()", instance.InstanceId, out newInstance, forceLoad, saveCacheChanges ) || ( null == newInstance ) )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh input instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = newInstance;
                deviceCacheModified = !saveCacheChanges;
            }
            else if ( instance is Output )
            {
                Output newInstance = null;
                if ( !getOutput( "DataConduit.refreshInstance()", instance.InstanceId, out newInstance, forceLoad, saveCacheChanges ) || ( null == newInstance ) )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh output instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = newInstance;
                deviceCacheModified = !saveCacheChanges;
            }
            else if ( instance is IoControlModule )
            {
                IoControlModule newInstance = null;
                if ( !getIoControlModule( "DataConduit.refreshInstance()", instance.InstanceId, out newInstance, forceLoad, saveCacheChanges ) || ( null == newInstance ) )
                {
                    Logger.Error( "DataConduit.refreshInstance() - Failed to refresh IoControlModule instance = {0}.", instance.InstanceId );
                    return false;
                }
                instance = newInstance;
                deviceCacheModified = !saveCacheChanges;
            }
            else
            {
                Logger.Error( "DataConduit.refreshInstance() - Will skip unexpected type of instance = {0}.", instance.InstanceId );
                return false;
            }

            // Save any changes to the caches.
            if ( saveCacheChanges )
            {
                // When saveCacheChanges is true both flags are false, so this call writes nothing
                // and returns true; the saving was already requested through the getters.
                error = !saveCaches( "refreshInstance", credHolderCacheModified, deviceCacheModified );
            }

            return ( !error );
        }

        /// <summary>
        /// Refreshes a list in place, replacing each element with its reloaded object. Null
        /// elements and failures are skipped so the rest of the list is still refreshed, and the
        /// caches are written once at the end. A null list counts as success.
        /// </summary>
        internal bool refreshInstances( List<BaseDataObject> instances, bool forceLoad )
        {
            if ( null == instances )
            {
                return true;
            }

            bool error = false;
            bool credHolderCacheModified = false;
            bool deviceCacheModified = false;
            bool tmpCredHolderCacheModified = false;
            bool tmpDeviceCacheModified = false;
            BaseDataObject instance = null;
            for ( int instInd = 0; instInd < instances.Count; instInd++ )
            {
                instance = instances[instInd];
                if ( null == instance )
                {
                    Logger.Error( "DataConduit.refreshInstances(List) - Null instance." );
                    continue;
                }

                if ( refreshInstance( ref instance, forceLoad, false, out tmpCredHolderCacheModified, out tmpDeviceCacheModified ) )
                {
                    instances[instInd] = instance;
                    credHolderCacheModified = ( credHolderCacheModified || tmpCredHolderCacheModified );
                    deviceCacheModified = ( deviceCacheModified || tmpDeviceCacheModified );
                }
                else
                {
                    error = true;
                    continue;
                }
            }

            // Save any changes to the caches.
            bool success = saveCaches( "refreshInstances(List)", credHolderCacheModified, deviceCacheModified );

            // False if any element failed to refresh or the final save failed.
            return ( !error & success );
        }

        /// <summary>
        /// A new card holder is loaded from SQL by its Id (forceLoad true), stamped with
        /// LastModified set to now, and added to the cache with saving on.
        /// </summary>
        internal bool handleNewCardHolder( ManagementBaseObject wmiBaseCardHolder, out CredentialHolder instance )
        {
            instance = null;
            bool foundInCache = false;
            return getCredentialHolderForCardHolder( "handleNewCardHolder", WmiUtils.getProperty( wmiBaseCardHolder, "Id" ), DateTime.Now, out foundInCache, out instance, true, true, true );
        }

        /// <summary>
        /// Handled like a new card holder: a fresh SQL load overwrites the cached entry.
        /// </summary>
        internal bool handleModifiedCardHolder( ManagementBaseObject wmiBaseCardHolder, out CredentialHolder instance )
        {
            instance = null;
            bool foundInCache = false;
            return getCredentialHolderForCardHolder( "handleModifiedCardHolder", WmiUtils.getProperty( wmiBaseCardHolder, "Id" ), DateTime.Now, out foundInCache, out instance, true, true, true );
        }

        /// <summary>
        /// Deletion consults only the cache. Nothing is created or loaded, and a holder that is not
        /// cached makes the call return false.
        /// </summary>
        internal bool handleDeletedCardHolder( ManagementBaseObject wmiBaseCardHolder, out CredentialHolder instance )
        {
            instance = null;
            bool foundInCache = false;
            if ( !getCredentialHolderForCardHolder( "handleModifiedCardHolder", WmiUtils.getProperty( wmiBaseCardHolder, "Id" ), DateTime.Now, out foundInCache, out instance, false, false, false ) )
            {
                return false;
            }

            bool success = false;
            if ( foundInCache )
            {
                // The cached holder found above is removed; otherwise success stays false.
                success = m_CacheMgr.removeInstance( CacheMgr.TCacheInstanceType.CredentialHolder, instance );
                if ( !success )
                {
                    Logger.Error( "DataConduit.handleModifiedCardHolder() - Failed to remove instance from cache." );
                    instance = null;
                }
            }

            return success;
        }

        /// <summary>
        /// The three badge handlers share internalHandleChangedBadge. They differ only in the
        /// operation and the mutator passed, which adds, replaces or removes a badge on the owning
        /// credential holder.
        /// </summary>
        internal bool handleNewBadge( ManagementBaseObject wmiBaseBadge, out CredentialHolder instance )
        {
            instance = null;

            return internalHandleChangedBadge( "handleNewBadge", TOperation.Add, wmiBaseBadge, internalHandleNewBadge, out instance );
        }

        internal bool handleModifiedBadge( ManagementBaseObject wmiBaseBadge, out CredentialHolder instance )
        {
            instance = null;

            return internalHandleChangedBadge( "handleModifiedBadge", TOperation.Update, wmiBaseBadge, internalHandleModifiedBadge, out instance );
        }

        internal bool handleDeletedBadge( ManagementBaseObject wmiBaseBadge, out CredentialHolder instance )
        {
            instance = null;

            return internalHandleChangedBadge( "handleDeletedBadge", TOperation.Delete, wmiBaseBadge, internalHandleDeletedBadge, out instance );
        }

        #endregion

        #endregion

        #region Private methods

        /// <summary>
        /// Guard used by the public calls; the log line names the function that was called too
        /// early.
        /// </summary>
        private bool checkStarted( string fnName )
        {
            if ( !m_Started )
            {
                Logger.Error( string.Format( "DataConduit.{0}() - Not started. Call start() first.", fnName ) );
                return false;
            }
            return true;
        }

        /// <summary>
        /// The service counts as running when the static GetCurrentUser method of
        /// Lnl_DataConduITManager succeeds and returns a non-blank string. A failed call, a blank
        /// or non-string value, or a missing property yields false.
        /// </summary>
        private bool wmiServiceIsRunning()
        {
            ManagementBaseObject wmiObj = null;
            if ( !WmiUtils.execStaticMethod( "ROOT\\OnGuard", "Lnl_DataConduITManager", "GetCurrentUser", null, out wmiObj ) )
            {
                Logger.Error( "DataConduit.wmiServiceIsRunning() - Failed to get current user." );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }

            try
            {
                object val = wmiObj.Properties["ReturnValue"].Value;
                ManagementObjectDisposer.DisposeOne( wmiObj );
                // The (string) cast throws InvalidCastException for a non-string ReturnValue,
                // which the catch handles.
                return ( !string.IsNullOrWhiteSpace( (string)val ) );
            }
            catch ( Exception e )
            {
                Logger.Error( e, "DataConduit.wmiServiceIsRunning() - Failed to get return value." );
                ManagementObjectDisposer.DisposeOne( wmiObj );
                return false;
            }
        }

        private bool databaseIsAccessible()
        {
            // Both connections must exist and report connected. Before start() they are null, so
            // this returns false.
            return ( ( null != m_SqlAccess ) && m_SqlAccess.isConnected() && ( null != m_SqlAccess_Eventing ) && m_SqlAccess_Eventing.isConnected() );
        }

        /// <summary>
        /// Cancels both polling threads, stops the event handler, then disconnects both SqlAccess
        /// objects. A failure in one step is logged and the later steps still run. m_Started is
        /// cleared only if every step succeeded, so a partial failure leaves the conduit marked
        /// started.
        /// </summary>
        private bool internalStop( bool force )
        {
            Logger.Trace( "DataConduit.internalStop() - force = {0}", force );

            bool error = false;

            // Without force, stopping a conduit that is not started is treated as already done.
            if ( !force && !checkStarted( "internalStop" ) )
            {
                return true;
            }

            if ( null != m_CredHolderAsynchTokenSrc )
            {
                // Cancelling wakes the polling thread from its WaitOne, so it exits without
                // waiting out its sleep interval; a pass already running finishes first.
                m_CredHolderAsynchTokenSrc.Cancel();
            }

            if ( null != m_ReaderAsynchTokenSrc )
            {
                m_ReaderAsynchTokenSrc.Cancel();
            }

            if ( m_EventHandler != null )
            {
                // Same lock as the event handler start task, so a stop cannot interleave with
                // event handling being started.
                lock ( m_EventHandler )
                {
                    if ( !m_EventHandler.stop() )
                    {
                        Logger.Error( "DataConduit.internalStop() - Failed to stop the event handler." );
                        error = true;
                    }
                }
            }

            if ( m_SqlAccess != null )
            {
                if ( !m_SqlAccess.disconnect() )
                {
                    Logger.Error( "DataConduit.internalStop() - Failed to stop the database access." );
                    error = true;
                }
            }

            if ( m_SqlAccess_Eventing != null )
            {
                if ( !m_SqlAccess_Eventing.disconnect() )
                {
                    Logger.Error( "DataConduit.internalStop() - Failed to stop the database access for eventing." );
                    error = true;
                }
            }

            if ( !error )
            {
                m_Started = false;
            }

            return ( !error );
        }

        /// <summary>
        /// Builds the WMI path from the class name and key properties and fetches the instance.
        /// When lastChanged is not DateTime.MinValue, it writes that value into the LastChanged
        /// property of the returned object. The caller owns the returned ManagementObject and must
        /// dispose it.
        /// </summary>
        private ManagementObject getWmiInstance( string fnName, string className, DateTime lastChanged, Dictionary<string, object> keyProps, bool logErrors = true )
        {
            string instanceId = WmiUtils.constructUniqueIdStr( "ROOT\\OnGuard", className, keyProps );
            ManagementObject wmiInstance = null;
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", instanceId, out wmiInstance ) || ( null == wmiInstance ) )
            {
                if ( logErrors )
                {
                    Logger.Error( "{0}() - Failed to get the WMI {1} instance with id = {2}.", fnName, className, instanceId );
                }
                return null;
            }

            setLastChanged( fnName, wmiInstance, lastChanged );

            return wmiInstance;
        }

        /// <summary>
        /// The association property holds the path of the referenced object, which is then fetched
        /// from WMI. The caller owns the returned instance.
        /// </summary>
        private bool getInstanceFromReference( ManagementObject wmiAssociation, string associationPropName, string className, out ManagementObject wmiInstance )
        {
            wmiInstance = null;

            if ( null == wmiAssociation )
            {
                Logger.Error( "DataConduit.getInstanceFromReference() - Invalid args." );
                return false;
            }

            // The cast requires the property to hold a string path; a missing property throws out
            // of this method.
            string instanceId = (string)wmiAssociation[associationPropName];
            if ( !WmiUtils.getInstance( "ROOT\\OnGuard", instanceId, out wmiInstance ) || ( null == wmiInstance ) )
            {
                Logger.Error( "DataConduit.getInstanceFromReference() - Failed to get the instance with id = {0}.", instanceId );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queries the Lnl_CardholderBadge associations whose Person matches this card holder's
        /// path, then follows each one to its Lnl_Badge. A holder with no badges returns true with
        /// wmiBadges null. Only the association collection is disposed here; the badge objects in
        /// wmiBadges belong to the caller.
        /// </summary>
        private bool getBadgesForCardHolder( ManagementObject wmiCardHolder, out List<ManagementObject> wmiBadges )
        {
            wmiBadges = null;

            if ( null == wmiCardHolder )
            {
                Logger.Error( "DataConduit.getBadgesForCardHolder() - Invalid args." );
                return false;
            }

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            // The card holder's path has its namespace stripped and its id quotes removed by
            // removeIdQuotes before it is embedded in the WQL where clause.
            string cardHolderInstId = WmiUtils.stripNamespace( wmiCardHolder.Path.Path );
            cardHolderInstId = WmiUtils.removeIdQuotes( cardHolderInstId );
            string whereClause = string.Format( "where Person = '{0}'", cardHolderInstId );
            ManagementObjectCollection wmiCardHolderBadgeAssocs = null;
            if ( !WmiUtils.execObjectQuery( "ROOT\\OnGuard", "Lnl_CardholderBadge", whereClause, out wmiCardHolderBadgeAssocs ) || ( null == wmiCardHolderBadgeAssocs ) )
            {
                Logger.Error( "DataConduit.getBadgesForCardHolder() - Failed to get the badge instances for card holder with id = \"{0}\".", wmiCardHolder.Path.Path );
                disposer.Add( wmiCardHolderBadgeAssocs );
                return false;
            }
            disposer.Add( wmiCardHolderBadgeAssocs );
            if ( 0 == wmiCardHolderBadgeAssocs.Count )
            {
                // It is totally OK for a card holder to have no badges.
                Logger.Info( "DataConduit.getBadgesForCardHolder() - There were no badges linked to card holder with id = \"{0}\".", wmiCardHolder.Path.Path );
                disposer.Dispose();
                return true;
            }

            wmiBadges = new List<ManagementObject>();
            ManagementObject wmiBadge = null;
            foreach ( ManagementObject wmiCardHolderBadgeAssoc in wmiCardHolderBadgeAssocs )
            {
                // One unreadable badge fails the whole call.
                if ( !getInstanceFromReference( wmiCardHolderBadgeAssoc, "Badge", "Lnl_Badge", out wmiBadge ) )
                {
                    Logger.Error( "DataConduit.getBadgesForCardHolder() - Failed to get the badge instance from card holder-badge association." );
                    wmiBadge = null;
                    disposer.Dispose();
                    return false;
                }
                wmiBadges.Add( wmiBadge );
            }

            disposer.Dispose();
            return true;
        }

        /// <summary>
        /// Writes LastChanged only on the local copy of the WMI object. DateTime.MinValue means no
        /// value and is skipped.
        /// </summary>
        private void setLastChanged( string fnName, ManagementObject wmiInstance, DateTime lastChanged )
        {
            if ( null == wmiInstance )
            {
                Logger.Error( "DataConduit.setLastChanged() - Invalid args." );
                return;
            }

            try
            {
                if ( DateTime.MinValue != lastChanged )
                {
                    wmiInstance["LastChanged"] = WmiUtils.toDateTimeStr( lastChanged );
                }
            }
            catch ( Exception e )
            {
                // Errors are sorted by message text. A "not found" error is ignored, a "type
                // mismatch" is logged at debug level, and any other exception is rethrown to the
                // caller.
                if ( -1 == e.Message.IndexOf( "not found", StringComparison.InvariantCultureIgnoreCase ) )
                {
                    if ( -1 != e.Message.IndexOf( "type mismatch", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        // This could happen if the caller is setting LastUpdated= instead of LastChanged=. For now, we don't care.
                        Logger.Debug( e, "{0}() - Type mismatch exception while attempting to set the \"last changed\" property on \"{1}\".", fnName, wmiInstance.Path.Path );
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Get the panel id of a device.
        /// </summary>
        /// <param name="device">Device object.</param>
        /// <returns>
        /// Panel id of device, or -1 if unknown.
        /// </returns>
        private int getPanelIdForDevice( BaseDataObject device )
        {
            // Type tests on the concrete device. A null or unrecognised device yields
            // Constants.NO_ID, which getHardwareStatus uses to skip the panel refresh.
            if ( null == device )
            {
                return Constants.NO_ID;
            }
            if ( device is Door )
            {
                return ( (Door)device ).PanelId;
            }
            else if ( device is Panel )
            {
                return ( (Panel)device ).PanelId;
            }
            else if ( device is Input )
            {
                return ( (Input)device ).PanelId;
            }
            else if ( device is Output )
            {
                return ( (Output)device ).PanelId;
            }
            else if ( device is IoControlModule )
            {
                return ( (IoControlModule)device ).PanelId;
            }
            else if ( device is elrevex.onguard.data.Reader )
            {
                return ( (elrevex.onguard.data.Reader)device ).PanelId;
            }

            Logger.Error( "DataConduit.getPanelIdForDevice() - Unexpected type of device = {0}.", device.GetType().ToString() );
            return Constants.NO_ID;
        }

        /// <summary>
        /// Maps a device to the numeric Offline value of its own status enum, so getHardwareStatus
        /// can return it without a WMI call. Anything deriving from BaseInputOutput uses that
        /// class's enum. A device matching none of the tests gets Panel's Unknown value, with an
        /// error log.
        /// </summary>
        private int getOfflineStatusForDevice( BaseDataObject device )
        {
            if ( device is Panel )
            {
                return ( (int)Panel.THardwareStatus.Offline );
            }
            else if ( device is BaseInputOutput )
            {
                return ( (int)BaseInputOutput.THardwareStatus.Offline );
            }
            else if ( device is IoControlModule )
            {
                return ( (int)IoControlModule.THardwareStatus.Offline );
            }
            else if ( device is elrevex.onguard.data.Reader )
            {
                return ( (int)elrevex.onguard.data.Reader.THardwareStatus.Offline );
            }

            Logger.Error( "DataConduit.getOfflineStatusForDevice() - Unexpected type of device = {0}.", device.GetType().ToString() );
            return (int)Panel.THardwareStatus.Unknown;
        }

        /// <summary>
        /// Looks up the panel itself in the cache by panel id, with device and input ids 0. A
        /// cached object under that key that is not a Panel is rejected.
        /// </summary>
        private bool getPanel( int panelId, out Panel panel )
        {
            panel = null;

            BaseDataObject instance = null;
            if ( m_CacheMgr.getDevice( panelId, 0, 0, out instance ) && ( null != instance ) && ( instance is Panel ) )
            {
                panel = (Panel)instance;
                return true;
            }
            else
            {
                Logger.Debug( "DataConduit.getPanel() - Failed to get panel from cache for panelId = {0}.", panelId );
                panel = null;
                return false;
            }
        }

        /// <summary>
        /// Linear scan of the cached credential holders, matching each card holder's instance id
        /// against the person id in quoted or unquoted form. Example for person id 42: an id
        /// containing Lnl_Cardholder.ID="42" or ending with Lnl_Cardholder.ID=42 matches. The
        /// closing quote and the EndsWith test keep 420 or 142 from matching 42.
        /// </summary>
        private bool getCredentialHolderForCardHolderFromCache( string fnName, object personId, out CredentialHolder instance, bool logErrorIfNotFound = true )
        {
            instance = null;

            if ( null == personId )
            {
                Logger.Error( "DataConduit.{0}() - Null person id.", fnName );
                return false;
            }

            IEnumerable<BaseDataObject> cachedCredHolders = null;
            if ( !m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.CredentialHolder, out cachedCredHolders ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get credential holders.", fnName );
                return false;
            }

            string quotedIdStr = string.Format( "Lnl_Cardholder.ID=\"{0}\"", personId );
            string unquotedIdStr = string.Format( "Lnl_Cardholder.ID={0}", personId );
            foreach ( CredentialHolder credHolder in cachedCredHolders )
            {
                if ( ( -1 != credHolder.CardHolder.InstanceId.IndexOf( quotedIdStr ) )
                    || credHolder.CardHolder.InstanceId.EndsWith( unquotedIdStr ) )
                {
                    instance = credHolder;
                    return true;
                }
            }

            if ( logErrorIfNotFound )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get credential holder for person id = {1}.", fnName, personId );
            }
            return false;
        }

        /// <summary>
        /// Central credential holder fetch; personId must be a boxed Int32 or Int64. With forceLoad
        /// false the cache is searched first, and a hit is returned unchanged with foundInCache
        /// true. Otherwise, or on a miss when createIfNotInCache is set, the holder is read from
        /// SQL, stamped with lastChanged unless that is DateTime.MinValue, and stored in the cache
        /// with saving on if updateCache is set.
        /// </summary>
        private bool getCredentialHolderForCardHolder( string fnName, object personId, DateTime lastChanged, out bool foundInCache, out CredentialHolder instance, bool forceLoad = false, bool createIfNotInCache = true, bool updateCache = true )
        {
            foundInCache = false;
            instance = null;

            if ( ( null == personId ) || !( ( personId is Int64 ) || ( personId is Int32 ) ) )
            {
                Logger.Error( "{0}() - Invalid person id = {1}.", fnName, personId );
                return false;
            }

            if ( !forceLoad )
            {
                if ( getCredentialHolderForCardHolderFromCache( fnName, personId, out instance, false ) && ( null != instance ) )
                {
                    foundInCache = true;
                    return true;
                }
                else if ( !createIfNotInCache )
                {
                    // With createIfNotInCache false, a cache miss is a plain failure that does not
                    // touch SQL; the deletion handlers rely on this.
                    return false;
                }
            }

            // Convert.ToInt32 throws OverflowException for an Int64 outside the Int32 range, and
            // it is not caught here.
            instance = m_SqlAccess.getCredentialHolder( Convert.ToInt32( personId ) );
            if ( null == instance )
            {
                Logger.Error( "{0}() - Failed to construct credential holder.", fnName );
                return false;
            }

            if ( ( DateTime.MinValue != lastChanged ) && ( null != instance ) )
            {
                instance.CardHolder.LastModified = lastChanged;
            }

            if ( updateCache )
            {
                addOrUpdateInstance( "getCredentialHolderForCardHolder", CacheMgr.TCacheInstanceType.CredentialHolder, instance, true );
            }

            return true;
        }

        /// <summary>
        /// Adds the badge unless a badge with the same BadgeNum is already linked, creating the
        /// Badges list first if it is null. A duplicate is not an error: true is returned and
        /// nothing changes.
        /// </summary>
        private bool internalHandleNewBadge( CredentialHolder credHolder, Badge badge, out bool madeChanges )
        {
            madeChanges = false;

            if ( ( null == credHolder ) || ( null == badge ) )
            {
                Logger.Error( "DataConduit.internalHandleNewBadge() - Null credential holder and/or badge." );
                return false;
            }

            if ( null == credHolder.Badges )
            {
                credHolder.Badges = new List<Badge>();
            }

            int badgeCount = credHolder.Badges.Count;
            if ( 0 == badgeCount )
            {
                credHolder.Badges.Add( badge );
            }
            else
            {
                bool badgeAlreadyLinked = false;
                foreach ( Badge existingBadge in credHolder.Badges )
                {
                    if ( existingBadge.BadgeNum == badge.BadgeNum )
                    {
                        badgeAlreadyLinked = true;
                        break;
                    }
                }
                if ( !badgeAlreadyLinked )
                {
                    credHolder.Badges.Add( badge );
                    madeChanges = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the first badge with a matching BadgeNum, skipping null entries, and returns
        /// false when no badge matches. A null Badges list throws NullReferenceException here.
        /// </summary>
        private bool internalHandleModifiedBadge( CredentialHolder credHolder, Badge badge, out bool madeChanges )
        {
            madeChanges = false;

            if ( ( null == credHolder ) || ( null == badge ) )
            {
                Logger.Error( "DataConduit.internalHandleModifiedBadge() - Null credential holder and/or badge." );
                return false;
            }

            bool found = false;
            Badge existingBadge = null;
            for ( int ind = 0; ind < credHolder.Badges.Count; ind++ )
            {
                existingBadge = credHolder.Badges[ind];
                if ( null == existingBadge )
                {
                    Logger.Error( "DataConduit.internalHandleModifiedBadge() - Null badge in credential holder. Will continue with next badge." );
                    continue;
                }
                else if ( existingBadge.BadgeNum == badge.BadgeNum )
                {
                    found = true;
                    credHolder.Badges[ind] = badge;
                    madeChanges = true;
                    break;
                }
            }

            if ( !found )
            {
                Logger.Error( "DataConduit.internalHandleModifiedBadge() - The credential holder did not contain a badge with badge number = {0}.", badge.BadgeNum );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the first badge with a matching BadgeNum. Null entries are skipped, and false is
        /// returned when no badge matches.
        /// </summary>
        private bool internalHandleDeletedBadge( CredentialHolder credHolder, Badge badge, out bool madeChanges )
        {
            madeChanges = false;

            if ( ( null == credHolder ) || ( null == badge ) )
            {
                Logger.Error( "DataConduit.internalHandleDeletedBadge() - Null credential holder and/or badge." );
                return false;
            }

            bool found = false;
            Badge existingBadge = null;
            for ( int ind = 0; ind < credHolder.Badges.Count; ind++ )
            {
                existingBadge = credHolder.Badges[ind];
                if ( null == existingBadge )
                {
                    Logger.Error( "DataConduit.internalHandleDeletedBadge() - Null badge in credential holder. Will continue with next badge." );
                    continue;
                }
                else if ( existingBadge.BadgeNum == badge.BadgeNum )
                {
                    found = true;
                    // The loop breaks right after RemoveAt, so the shifted indices are never
                    // walked.
                    credHolder.Badges.RemoveAt( ind );
                    madeChanges = true;
                    break;
                }
            }

            if ( !found )
            {
                Logger.Error( "DataConduit.internalHandleDeletedBadge() - The credential holder did not contain a badge with badge number = {0}.", badge.BadgeNum );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared path for badge events. It finds the owning holder by the badge's PersonId,
        /// converts the event's base object into a Badge, applies exec, and stores the holder with
        /// saving on if exec reports a change. For Delete, the holder lookup neither creates nor
        /// caches anything.
        /// </summary>
        private bool internalHandleChangedBadge( string fnName, TOperation operation, ManagementBaseObject wmiBaseBadge, HandleChangedBadgeDelegate exec, out CredentialHolder instance )
        {
            instance = null;

            bool forceLoad = false;
            bool createIfNotInCache = ( TOperation.Delete != operation );
            bool updateCache = ( TOperation.Delete != operation );

            bool foundInCache = false;
            if ( !getCredentialHolderForCardHolder( fnName, WmiUtils.getProperty( wmiBaseBadge, "PersonId" ), DateTime.Now, out foundInCache, out instance, forceLoad, createIfNotInCache, updateCache ) )
            {
                if ( TOperation.Delete != operation )
                {
                    return false;
                }
                else
                {
                    // It is totally OK for the caller to be removing a badge for a card holder that has already been deleted.
                    return true;
                }
            }

            ManagementObject wmiNewBadge = null;
            // toMgtObject produces the ManagementObject that fromWmiBadge needs from the event's
            // base object. It is disposed on every path once the Badge has been built.
            if ( !WmiUtils.toMgtObject( "ROOT\\OnGuard", wmiBaseBadge, out wmiNewBadge ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to construct WMI badge from base object.", fnName );
                ManagementObjectDisposer.DisposeOne( wmiNewBadge );
                return false;
            }

            Badge newBadge = new Badge();
            if ( !newBadge.fromWmiBadge( wmiNewBadge ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to construct badge from WMI instance.", fnName );
                ManagementObjectDisposer.DisposeOne( wmiNewBadge );
                return false;
            }

            ManagementObjectDisposer.DisposeOne( wmiNewBadge );
            bool madeChanges = false;
            if ( !exec( instance, newBadge, out madeChanges ) )
            {
                Logger.Error( "DataConduit.{0}() - Operation = \"{1}\" failed.", fnName, operation );
                return false;
            }

            bool success = true;
            if ( madeChanges )
            {
                // The whole credential holder is written back under the CredentialHolder type with
                // saving on. A failed write nulls instance.
                success = m_CacheMgr.addOrUpdateInstance( CacheMgr.TCacheInstanceType.CredentialHolder, instance, true );
                if ( !success )
                {
                    Logger.Error( "DataConduit.{0}() - Failed to {1} instance to cache.", fnName, operation );
                    instance = null;
                }
            }

            return success;
        }

        /// <summary>
        /// A single SQL query returns the supplemental info for all readers, so a forced reader
        /// load needs one query rather than one per reader.
        /// </summary>
        private SortedSet<ReaderSupplInfo> getAllReaderSupplementalInfos( string fnName )
        {
            SortedSet<ReaderSupplInfo> readerSupplInfos = m_SqlAccess.getAllReaderSupplementalInfo();
            if ( null == readerSupplInfos )
            {
                Logger.Error( "{0}() - Failed to get reader supplemental info.", fnName );
            }
            return readerSupplInfos;
        }

        /// <summary>
        /// Finds a reader's supplemental info in the pre-loaded set by the reader's panel id and
        /// reader id. An empty set or unreadable ids give null.
        /// </summary>
        private ReaderSupplInfo getSupplInfoForWmiReader( ManagementObject wmiReader, SortedSet<ReaderSupplInfo> readerSupplInfos )
        {
            if ( ( null == wmiReader ) || ( null == readerSupplInfos ) )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - Invalid args." );
                return null;
            }

            if ( 0 == readerSupplInfos.Count )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - No supplemental reader information." );
                return null;
            }

            int panelId = 0;
            int readerId = 0;
            if ( !getReaderIds( "DataConduit.getSupplInfoForWmiReader", wmiReader, out panelId, out readerId ) )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - Failed to get reader ids." );
                return null;
            }

            ReaderSupplInfo info = null;
            // The shared key is set and read under its own lock, so concurrent lookups do not
            // overwrite each other's ids.
            lock ( m_ReaderSupplInfoKey )
            {
                m_ReaderSupplInfoKey.PanelId = panelId;
                m_ReaderSupplInfoKey.ReaderId = readerId;
                // FirstOrDefault walks the set in order and calls Equals against the shared key,
                // so the cost of each lookup grows with the number of readers.
                info = readerSupplInfos.FirstOrDefault( delegate ( ReaderSupplInfo candidate )
                {
                    return candidate.Equals( m_ReaderSupplInfoKey );
                } );
            }
            if ( null == info )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - Failed to get supplemental reader info for reader with panel id = {0} and reader id = {1}.", panelId, readerId );
            }
            return info;
        }

        /// <summary>
        /// Single-reader variant that issues one SQL query for this reader's panel id and reader
        /// id.
        /// </summary>
        private ReaderSupplInfo getSupplInfoForWmiReader( string fnName, ManagementObject wmiReader )
        {
            if ( null == wmiReader )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - Invalid args." );
                return null;
            }

            int panelId = 0;
            int readerId = 0;
            if ( !getReaderIds( fnName, wmiReader, out panelId, out readerId ) )
            {
                Logger.Error( "DataConduit.getSupplInfoForWmiReader() - Failed to get reader ids." );
                return null;
            }

            ReaderSupplInfo info = m_SqlAccess.getReaderSupplementalInfo( panelId, readerId );
            if ( null == info )
            {
                Logger.Error( "{0}() - No reader supplemental info for WMI reader with reader Id = {1} and panel Id = {2}.", fnName, readerId, panelId );
            }
            return info;
        }

        /// <summary>
        /// Reads PanelId and ReaderId from the WMI reader, and either one being null returns false.
        /// The (int) unboxing throws InvalidCastException for a value that is not a boxed Int32;
        /// that exception is not caught here.
        /// </summary>
        private bool getReaderIds( string fnName, ManagementObject wmiReader, out int panelId, out int readerId )
        {
            panelId = 0;
            readerId = 0;

            if ( null == wmiReader )
            {
                Logger.Error( "DataConduit.getReaderIds() - Invalid args." );
                return false;
            }

            object val = WmiUtils.getProperty( wmiReader, "PanelId" );
            if ( null != val )
            {
                panelId = (int)val;
            }
            else
            {
                Logger.Error( "{0}() - Reader had null panel Id.", fnName );
                return false;
            }

            val = WmiUtils.getProperty( wmiReader, "ReaderId" );
            if ( null != val )
            {
                readerId = (int)val;
            }
            else
            {
                Logger.Error( "{0}() - Reader has null reader Id.", fnName );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a Reader from its WMI object and its SQL supplemental info and caches it. A
        /// reader without supplemental info is rejected.
        /// </summary>
        private bool getReader( string fnName, ManagementObject wmiReader, out elrevex.onguard.data.Reader instance, bool saveCacheChanges = true )
        {
            instance = null;

            if ( null == wmiReader )
            {
                Logger.Error( "DataConduit.getReader( wmiReader ) - Invalid args." );
                return false;
            }

            ReaderSupplInfo readerSupplInfo = getSupplInfoForWmiReader( "DataConduit.getReader", wmiReader );
            if ( null == readerSupplInfo )
            {
                Logger.Error( "DataConduit.getReader( wmiReader ) - Failed to get supplemental info for reader." );
                return false;
            }

            instance = new elrevex.onguard.data.Reader();
            if ( instance.fromWmiReader( wmiReader, readerSupplInfo ) )
            {
                addOrUpdateInstance( fnName, CacheMgr.TCacheInstanceType.Reader, instance, saveCacheChanges );
                return true;
            }
            else
            {
                Logger.Error( "{0}( wmiReader ) - Failed to construct reader from WMI instance.", fnName );
                instance = null;
                return false;
            }
        }

        /// <summary>
        /// Maps input hardware status to State: Offline to Offline, Secure to Cancelled, Active to
        /// Triggered, Masked to Masked. Any other status gives Unknown.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfInput( Input input )
        {
            if ( null == input )
            {
                Logger.Error( "DataConduit.getStateOfInput() - Invalid args." );
                return State.TValue.Unknown;
            }

            BaseInputOutput.THardwareStatus hardwareStatus = input.HardwareStatus;
            Logger.Trace( "DataConduit.getStateOfInput() - Input h/w status = {0} for {1}.", hardwareStatus, input.InstanceId );
            if ( BaseInputOutput.THardwareStatus.Offline == hardwareStatus )
            {
                return State.TValue.Offline;
            }
            else if ( BaseInputOutput.THardwareStatus.Secure == hardwareStatus )
            {
                return State.TValue.Cancelled;
            }
            else if ( BaseInputOutput.THardwareStatus.Active == hardwareStatus )
            {
                return State.TValue.Triggered;
            }
            else if ( BaseInputOutput.THardwareStatus.Masked == hardwareStatus )
            {
                return State.TValue.Masked;
            }

            return State.TValue.Unknown;
        }

        /// <summary>
        /// Same mapping as for inputs without the Masked case, so a masked output gives Unknown.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfOutput( Output output )
        {
            if ( null == output )
            {
                Logger.Error( "DataConduit.getStateOfOutput() - Invalid args." );
                return State.TValue.Unknown;
            }

            BaseInputOutput.THardwareStatus hardwareStatus = output.HardwareStatus;
            Logger.Trace( "DataConduit.getStateOfOutput() - Output h/w status = {0} for {1}.", hardwareStatus, output.InstanceId );
            if ( BaseInputOutput.THardwareStatus.Offline == hardwareStatus )
            {
                return State.TValue.Offline;
            }
            else if ( BaseInputOutput.THardwareStatus.Secure == hardwareStatus )
            {
                return State.TValue.Cancelled;
            }
            else if ( BaseInputOutput.THardwareStatus.Active == hardwareStatus )
            {
                return State.TValue.Triggered;
            }

            return State.TValue.Unknown;
        }

        /// <summary>
        /// A status of 0, or any status with the Offline bit set, returns Offline alone. Otherwise
        /// each recognised bit adds its flag to Unknown. Example: the Online and CabinetTamper bits
        /// give Unknown | Online | Tampered.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfIoControlModule( IoControlModule ioControlModule )
        {
            if ( null == ioControlModule )
            {
                Logger.Error( "DataConduit.getStateOfIoControlModule() - Invalid args." );
                return State.TValue.Unknown;
            }

            State.TValue state = State.TValue.Unknown;

            IoControlModule.THardwareStatus hardwareStatus = ioControlModule.HardwareStatus;
            Logger.Trace( "DataConduit.getStateOfIoControlModule() - IoControlModule h/w status = {0} for {1}.", hardwareStatus, ioControlModule.InstanceId );
            if ( ( 0 == (int)hardwareStatus )
                || ( (int)IoControlModule.THardwareStatus.Offline == ( (int)hardwareStatus & (int)IoControlModule.THardwareStatus.Offline ) ) )
            {
                return State.TValue.Offline;
            }
            if ( ( (int)hardwareStatus & (int)IoControlModule.THardwareStatus.Online ) == (int)IoControlModule.THardwareStatus.Online )
            {
                state |= State.TValue.Online;
            }
            if ( ( (int)hardwareStatus & (int)IoControlModule.THardwareStatus.OptionsMismatch ) == (int)IoControlModule.THardwareStatus.OptionsMismatch )
            {
                state |= State.TValue.OptionsMismatch;
            }
            if ( ( (int)hardwareStatus & (int)IoControlModule.THardwareStatus.CabinetTamper ) == (int)IoControlModule.THardwareStatus.CabinetTamper )
            {
                state |= State.TValue.Tampered;
            }
            if ( ( (int)hardwareStatus & (int)IoControlModule.THardwareStatus.PowerFailure ) == (int)IoControlModule.THardwareStatus.PowerFailure )
            {
                state |= State.TValue.PowerFailure;
            }

            return state;
        }

        /// <summary>
        /// Offline is matched here by equality, not by a bit test as for I/O control modules, and
        /// any other value is decoded bit by bit. DownloadFirmware is a flag only panels add.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfPanel( Panel panel )
        {
            if ( null == panel )
            {
                Logger.Error( "DataConduit.getStateOfPanel() - Invalid args." );
                return State.TValue.Unknown;
            }

            State.TValue state = State.TValue.Unknown;

            Panel.THardwareStatus hardwareStatus = panel.HardwareStatus;
            Logger.Trace( "DataConduit.getStateOfPanel() - Panel h/w status = {0} for {1}.", hardwareStatus, panel.InstanceId );
            if ( (int)Panel.THardwareStatus.Offline == (int)hardwareStatus )
            {
                return State.TValue.Offline;
            }
            if ( ( (int)hardwareStatus & (int)Panel.THardwareStatus.Online ) == (int)Panel.THardwareStatus.Online )
            {
                state |= State.TValue.Online;
            }
            if ( ( (int)hardwareStatus & (int)Panel.THardwareStatus.OptionsMismatch ) == (int)Panel.THardwareStatus.OptionsMismatch )
            {
                state |= State.TValue.OptionsMismatch;
            }
            if ( ( (int)hardwareStatus & (int)Panel.THardwareStatus.CabinetTamper ) == (int)Panel.THardwareStatus.CabinetTamper )
            {
                state |= State.TValue.Tampered;
            }
            if ( ( (int)hardwareStatus & (int)Panel.THardwareStatus.PowerFailure ) == (int)Panel.THardwareStatus.PowerFailure )
            {
                state |= State.TValue.PowerFailure;
            }
            if ( ( (int)hardwareStatus & (int)Panel.THardwareStatus.DownloadFirmware ) == (int)Panel.THardwareStatus.DownloadFirmware )
            {
                state |= State.TValue.DownloadFirmware;
            }

            return state;
        }

        /// <summary>
        /// Combines the reader mode with the hardware status. Locked adds Locked and Closed,
        /// Unlocked adds Unlocked and Open, and the card and PIN modes add nothing. Each hardware
        /// bit is then OR-ed in, and Online and Offline can both appear when both bits are set.
        /// Example: Locked mode with the Online and DoorHeldOpen bits gives Locked | Closed |
        /// Online | Held.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfReader( elrevex.onguard.data.Reader reader )
        {
            if ( null == reader )
            {
                Logger.Error( "DataConduit.getStateOfReader() - Invalid args." );
                return State.TValue.Unknown;
            }

            State.TValue state = State.TValue.Unknown;

            elrevex.onguard.data.Reader.TReaderMode mode = reader.Mode;
            Logger.Trace( "DataConduit.getStateOfReader() - Reader mode = {0} for {1}.", mode, reader.InstanceId );
            switch ( mode )
            {
                case elrevex.onguard.data.Reader.TReaderMode.Locked:
                    state |= State.TValue.Locked;
                    state |= State.TValue.Closed;
                    break;

                case elrevex.onguard.data.Reader.TReaderMode.Unlocked:
                    state |= State.TValue.Unlocked;
                    state |= State.TValue.Open;
                    break;

                case elrevex.onguard.data.Reader.TReaderMode.CardOnly:
                case elrevex.onguard.data.Reader.TReaderMode.PinOrCard:
                case elrevex.onguard.data.Reader.TReaderMode.PinAndCard:
                case elrevex.onguard.data.Reader.TReaderMode.FacCodeOnly:
                default:
                    break;
            }

            elrevex.onguard.data.Reader.THardwareStatus hardwareStatus = reader.HardwareStatus;
            Logger.Trace( "DataConduit.getStateOfReader() - Reader h/w status = {0} for {1}.", hardwareStatus, reader.InstanceId );
            if ( (int)elrevex.onguard.data.Reader.THardwareStatus.Online == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.Online ) )
            {
                state |= State.TValue.Online;
            }
            if ( (int)elrevex.onguard.data.Reader.THardwareStatus.Offline == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.Offline ) )
            {
                state |= State.TValue.Offline;
            }
            if ( (int)elrevex.onguard.data.Reader.THardwareStatus.PowerFailure == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.PowerFailure ) )
            {
                state |= State.TValue.PowerFailure;
            }
            if ( (int)elrevex.onguard.data.Reader.THardwareStatus.DoorForcedOpen == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.DoorForcedOpen ) )
            {
                state |= State.TValue.Forced;
            }
            if ( (int)elrevex.onguard.data.Reader.THardwareStatus.DoorHeldOpen == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.DoorHeldOpen ) )
            {
                state |= State.TValue.Held;
            }
            // Either tamper bit, reader or cabinet, maps to the single Tampered flag.
            if ( ( (int)elrevex.onguard.data.Reader.THardwareStatus.ReaderTamper == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.ReaderTamper ) ) ||
                ( (int)elrevex.onguard.data.Reader.THardwareStatus.CabinetTamper == ( (int)hardwareStatus & (int)elrevex.onguard.data.Reader.THardwareStatus.CabinetTamper ) ) )
            {
                state |= State.TValue.Tampered;
            }

            return state;
        }

        /// <summary>
        /// A door's state is the state of its first reader; a door with no readers is Unknown.
        /// </summary>
        private elrevex.onguard.data.State.TValue getStateOfDoor( elrevex.onguard.data.Door door )
        {
            if ( null == door )
            {
                Logger.Error( "DataConduit.getStateOfDoor() - Invalid args." );
                return State.TValue.Unknown;
            }

            State.TValue state = State.TValue.Unknown;

            List<elrevex.onguard.data.Reader> readers = door.Readers;
            if ( readers.Count > 0 )
            {
                state = getStateOfReader( readers[0] );
            }

            return state;
        }

        /// <summary>
        /// Resolves the command target from the caches. Reader commands need a Reader, DoorOpen a
        /// Door, output commands an Output and input commands an Input; other command types return
        /// null.
        /// </summary>
        private elrevex.onguard.data.BaseDataObject getTargetOfCommand( string wmiInstanceId, TCommandType cmdType )
        {
            elrevex.onguard.data.Door door = null;
            elrevex.onguard.data.Reader reader = null;
            Output output = null;
            Input input = null;

            switch ( cmdType )
            {
                case TCommandType.ReaderDefault:
                case TCommandType.ReaderLock:
                case TCommandType.ReaderUnlock:
                case TCommandType.ReaderCardOnly:
                case TCommandType.ReaderPinOrCard:
                case TCommandType.ReaderPinAndCard:
                case TCommandType.ReaderFacCodeOnly:
                    // Cached reader lookup, using the id as given.
                    if ( !getReader( "DataConduit.getTargetOfCommand", wmiInstanceId, out reader ) || ( null == reader ) )
                    {
                        Logger.Error( "DataConduit.getTargetOfCommand() - Failed to get Reader instance for id = \"{0}\".", wmiInstanceId );
                        return null;
                    }
                    return reader;

                case TCommandType.DoorOpen:
                    // getDoor is given the WMI id and maps it once more through the cache manager
                    // before its cached lookup.
                    door = getDoor( wmiInstanceId );
                    if ( null == door )
                    {
                        Logger.Error( "DataConduit.getTargetOfCommand() - Failed to get Door instance for id = \"{0}\".", wmiInstanceId );
                        return null;
                    }
                    return door;

                case TCommandType.OutputActivate:
                case TCommandType.OutputDeactivate:
                case TCommandType.OutputPulse:
                    if ( !getOutput( "DataConduit.getTargetOfCommand", wmiInstanceId, out output ) )
                    {
                        Logger.Error( "DataConduit.getTargetOfCommand() - Failed to get Output instance for id = \"{0}\".", wmiInstanceId );
                        return null;
                    }
                    return output;

                case TCommandType.InputMask:
                case TCommandType.InputUnmask:
                    if ( !getInput( "DataConduit.getTargetOfCommand", wmiInstanceId, out input ) )
                    {
                        Logger.Error( "DataConduit.getTargetOfCommand() - Failed to get Input instance for id = \"{0}\".", wmiInstanceId );
                        return null;
                    }
                    return input;

                default:
                    Logger.Error( "DataConduit.getTargetOfCommand() - Unexpected command type = {0}.", cmdType );
                    return null;
            }
        }

        /// <summary>
        /// Converts every Lnl_AlarmInput instance on this module's panel and alarm panel id into an
        /// Input. One failed conversion discards the list and returns false.
        /// </summary>
        private bool getInputsForIoControlModule( IoControlModule ioControlModule, out List<Input> instances )
        {
            instances = null;

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            ManagementObjectCollection wmiInstances = null;
            // On a failed query nothing has been added to the disposer yet, and the query helper
            // has already released the collection.
            if ( !queryInputsOutputsForIoControlModule( "getInputsForIoControlModule", true, ioControlModule, out wmiInstances ) )
            {
                return false;
            }
            disposer.Add( wmiInstances );

            instances = new List<Input>();
            Input instance = null;
            foreach ( ManagementObject wmiInput in wmiInstances )
            {
                instance = new Input();
                if ( instance.fromWmiAlarm( wmiInput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getInputsForIoControlModule() - Failed to convert wmi alarm input to Input." );
                    disposer.Dispose();
                    return false;
                }
            }

            disposer.Dispose();
            return true;
        }

        /// <summary>
        /// Output counterpart of getInputsForIoControlModule, using Lnl_AlarmOutput.
        /// </summary>
        private bool getOutputsForIoControlModule( IoControlModule ioControlModule, out List<Output> instances )
        {
            instances = null;

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            ManagementObjectCollection wmiInstances = null;
            if ( !queryInputsOutputsForIoControlModule( "getOutputsForIoControlModule", false, ioControlModule, out wmiInstances ) )
            {
                return false;
            }
            disposer.Add( wmiInstances );

            instances = new List<Output>();
            Output instance = null;
            foreach ( ManagementObject wmiOutput in wmiInstances )
            {
                instance = new Output();
                if ( instance.fromWmiAlarm( wmiOutput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getOutputsForIoControlModule() - Failed to convert wmi alarm output to Output." );
                    disposer.Dispose();
                    return false;
                }
            }

            disposer.Dispose();
            return true;
        }

        /// <summary>
        /// Reader inputs come from two classes, Lnl_ReaderInput1 then Lnl_ReaderInput2,
        /// concatenated in that order. Both queries must return instances, and one failed
        /// conversion fails the whole call.
        /// </summary>
        private bool getInputsForReader( elrevex.onguard.data.Reader reader, out List<Input> instances )
        {
            instances = null;

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            ManagementObjectCollection wmiInstances1 = null;
            if ( !queryInputsOutputsForReader( reader, "Lnl_ReaderInput1", out wmiInstances1 ) )
            {
                return false;
            }
            disposer.Add( wmiInstances1 );
            ManagementObjectCollection wmiInstances2 = null;
            if ( !queryInputsOutputsForReader( reader, "Lnl_ReaderInput2", out wmiInstances2 ) )
            {
                disposer.Dispose();
                return false;
            }
            disposer.Add( wmiInstances2 );

            instances = new List<Input>();
            Input instance = null;
            foreach ( ManagementObject wmiInput in wmiInstances1 )
            {
                instance = new Input();
                // The reader's display name is handed to each Input it owns.
                if ( instance.fromWmiReaderInput( reader.DisplayName, wmiInput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getInputsForReader() - Failed to convert wmi reader input #1 to Input." );
                    disposer.Dispose();
                    return false;
                }
            }
            foreach ( ManagementObject wmiInput in wmiInstances2 )
            {
                instance = new Input();
                if ( instance.fromWmiReaderInput( reader.DisplayName, wmiInput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getInputsForReader() - Failed to convert wmi reader input #2 to Input." );
                    disposer.Dispose();
                    return false;
                }
            }

            disposer.Dispose();
            return true;
        }

        /// <summary>
        /// Output counterpart of getInputsForReader, using Lnl_ReaderOutput1 and Lnl_ReaderOutput2.
        /// </summary>
        private bool getOutputsForReader( elrevex.onguard.data.Reader reader, out List<Output> instances )
        {
            instances = null;

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            ManagementObjectCollection wmiInstances1 = null;
            if ( !queryInputsOutputsForReader( reader, "Lnl_ReaderOutput1", out wmiInstances1 ) )
            {
                return false;
            }
            disposer.Add( wmiInstances1 );
            ManagementObjectCollection wmiInstances2 = null;
            if ( !queryInputsOutputsForReader( reader, "Lnl_ReaderOutput2", out wmiInstances2 ) )
            {
                disposer.Dispose();
                return false;
            }
            disposer.Add( wmiInstances2 );

            instances = new List<Output>();
            Output instance = null;
            foreach ( ManagementObject wmiOutput in wmiInstances1 )
            {
                instance = new Output();
                if ( instance.fromWmiReaderOutput( reader.DisplayName, wmiOutput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getOutputsForReader() - Failed to convert wmi reader output #1 to Output." );
                    disposer.Dispose();
                    return false;
                }
            }
            foreach ( ManagementObject wmiOutput in wmiInstances2 )
            {
                instance = new Output();
                if ( instance.fromWmiReaderOutput( reader.DisplayName, wmiOutput ) )
                {
                    instances.Add( instance );
                }
                else
                {
                    Logger.Error( "getOutputsForReader() - Failed to convert wmi reader output #2 to Output." );
                    disposer.Dispose();
                    return false;
                }
            }

            disposer.Dispose();
            return true;
        }

        /// <summary>
        /// Builds a WQL where clause on PanelId and AlarmPanelID, the latter being the module's
        /// WmiId. Example: a module on panel 3 with WmiId 7 queries "where PanelId = 3 and
        /// AlarmPanelID = 7". An empty result is accepted.
        /// </summary>
        private bool queryInputsOutputsForIoControlModule( string fnName, bool wantInputs, IoControlModule ioControlModule, out ManagementObjectCollection queryResults )
        {
            queryResults = null;
            if ( null == ioControlModule )
            {
                Logger.Error( "queryInputsOutputsForIoControlModule() - Invalid args." );
                return false;
            }

            string className = ( wantInputs ? "Lnl_AlarmInput" : "Lnl_AlarmOutput" );
            string whereClause = string.Format( "where PanelId = {0} and AlarmPanelID = {1}", ioControlModule.PanelId, ioControlModule.WmiId );
            bool success = WmiUtils.execObjectQuery( "ROOT\\OnGuard", className, whereClause, out queryResults );
            // Logged before the success check, so a failed query logs a count of zero.
            Logger.Debug( "{0}() - Found {1} {2} for class {3} for I/O control module with id = \"{4}\".", fnName, ( null != queryResults ? queryResults.Count : 0 ), ( wantInputs ? "inputs" : "outputs" ), className, ioControlModule.InstanceId );
            if ( !success || ( null == queryResults ) )
            {
                Logger.Error( "{0}() - Failed to get the {1} for I/O control module with id = \"{2}\".", fnName, ( wantInputs ? "inputs" : "outputs" ), ioControlModule.InstanceId );
                ManagementObjectDisposer.DisposeOne( queryResults );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Queries one reader I/O class on the reader's panel id and reader id. Unlike the I/O
        /// control module query, an empty result counts as failure, and the collection is released.
        /// </summary>
        private bool queryInputsOutputsForReader( elrevex.onguard.data.Reader reader, string className, out ManagementObjectCollection queryResults )
        {
            queryResults = null;

            if ( ( null == reader ) || string.IsNullOrWhiteSpace( className ) )
            {
                Logger.Error( "DataConduit.queryInputsOutputsForReader() - Invalid args." );
                return false;
            }

            queryResults = null;
            string whereClause = string.Format( "where PanelId = {0} and ReaderId = {1}", reader.PanelId, reader.ReaderId );
            bool success = WmiUtils.execObjectQuery( "ROOT\\OnGuard", className, whereClause, out queryResults );

            Logger.Trace( "DataConduit.queryInputsOutputsForReader() - Found {0} instances for class {1} for reader with id = \"{2}\".", ( null != queryResults ? queryResults.Count : 0 ), className, reader.InstanceId );
            if ( !success || ( null == queryResults ) || ( 0 == queryResults.Count ) )
            {
                Logger.Error( "DataConduit.queryInputsOutputsForReader() - Failed to get the {0} instances for reader with id = \"{1}\".", className, reader.InstanceId );
                ManagementObjectDisposer.DisposeOne( queryResults );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Start the asynchronous credential holder update thread.
        /// </summary>
        /// <param name="properties">Properties built during initialization.</param>
        private void updateCredentialHolderCacheAsynch( Dictionary<string, object> properties )
        {
            // One credential holder pass. m_CredHoldersUpdated is reset, a forced load refreshes
            // the cached holders from SQL, and the event is set again in finally, so waiters in
            // waitForDataConduitToBeStarted are released even when the load throws.
            Action asynchAction = delegate
            {
                m_CredHoldersUpdated.Reset();
                try
                {
                    List<CredentialHolder> credHolders = getCredentialHolders( true );
                    if ( credHolders != null )
                    {
                        Logger.Info( "DataConduit.updateCredentialHolderCacheAsynch() - Credential holders updated." );
                    }
                    else
                    {
                        Logger.Error( "DataConduit.updateCredentialHolderCacheAsynch() - Failed to fetch cred holders." );
                    }
                }
                finally
                {
                    m_CredHoldersUpdated.Set();
                }
                // Runs after the event is set, so waiters may proceed before the id maps are
                // dumped.
                m_CacheMgr.dumpIdMaps();
            };
            // With execImmediately true, the first pass runs at once; it is what first reloads the
            // credential holder cache after start(). The interval comes from the
            // CardHolderProcessSleepInterval property.
            startPollingAsynchThread( "updateCredentialHolderCacheAsynch", "Cred holder", true, Constants.CRED_HOLDER_PROCESS_SLEEP_INTERVAL_DEFAULT, "CardHolderProcessSleepInterval", properties, asynchAction, ref m_CredHolderAsynchTokenSrc );
        }

        /// <summary>
        /// Start the asynchronous reader configuration update thread.
        /// </summary>
        /// <param name="properties">Properties built during initialization.</param>
        private void updateReaderCacheAsynch( Dictionary<string, object> properties )
        {
            Action asynchAction = delegate
            {
                // A pass is skipped while doDiscovery holds m_DiscoveryInProgress, and the next
                // attempt comes one interval later.
                if ( Utils.isSignalled( m_DiscoveryInProgress ) )
                {
                    Logger.Debug( "DataConduit.updateReaderCacheAsynch() - Discovery is already in progress. Will go back to sleep." );
                    return;
                }

                // Panels are reloaded before doors, and the door reload also reloads all readers
                // with their supplemental info. A failure in one is logged and the other still
                // runs.
                List<Panel> panels = getPanels( true );
                if ( panels != null )
                {
                    Logger.Info( "DataConduit.updateReaderCacheAsynch() - Panels updated." );
                }
                else
                {
                    Logger.Error( "DataConduit.updateReaderCacheAsynch() - Failed to fetch panels." );
                }

                List<Door> doors = getDoors( true );
                if ( doors != null )
                {
                    Logger.Info( "DataConduit.updateReaderCacheAsynch() - Readers updated." );
                }
                else
                {
                    Logger.Error( "DataConduit.updateReaderCacheAsynch() - Failed to fetch readers." );
                }
            };

            // With execImmediately false, the first reload happens one interval after start(). The
            // interval comes from the ReaderPollingInterval property.
            startPollingAsynchThread( "updateReaderCacheAsynch", "Reader", false, Constants.READER_POLLING_INTERVAL_DEFAULT, "ReaderPollingInterval", properties, asynchAction, ref m_ReaderAsynchTokenSrc );
        }

        /// <summary>
        /// Starts one polling loop. exec runs (on the first turn only when execImmediately is set),
        /// then the thread sleeps for the interval or until the token is cancelled. The new token
        /// source is stored through the ref parameter so internalStop can cancel it.
        /// </summary>
        private void startPollingAsynchThread( string fnName, string entityDescr, bool execImmediately, uint defaultSleepInterval, string sleepIntervalPropName, Dictionary<string, object> properties, Action exec, ref CancellationTokenSource cancelTokenSrc )
        {
            if ( null == m_CacheMgr )
            {
                Logger.Error( "DataConduit.{0}() - Null cache manager.", fnName );
                return;
            }

            if ( null == properties )
            {
                Logger.Error( "DataConduit.{0}() - Null properties.", fnName );
                return;
            }

            int sleepInterval = (int)defaultSleepInterval;
            object val = null;
            if ( properties.TryGetValue( sleepIntervalPropName, out val ) && ( null != val ) )
            {
                try
                {
                    // The property must hold a boxed uint, measured in minutes. Unboxing any other
                    // type, a boxed int included, throws, and the default is used instead.
                    sleepInterval = (int)(uint)val;
                }
                catch ( Exception e )
                {
                    Logger.Error( e, "DataConduit.{0}() - Failed to convert sleep interval property value = \"{1}\" to an int. Will use default value of {2} minutes.", fnName, val.ToString(), defaultSleepInterval );
                    sleepInterval = (int)defaultSleepInterval;
                }
            }
            else
            {
                Logger.Error( "DataConduit.{0}() - No \"{1}\" property. Will use default value of {2} minutes.", fnName, sleepIntervalPropName, defaultSleepInterval );
            }
            // The logged value is still in minutes; it is converted to milliseconds just below.
            Logger.Info( "DataConduit.{0}() - Sleep interval = {1} minutes.", fnName, sleepInterval );
            // Convert minutes to milliseconds.
            sleepInterval = ( sleepInterval * Constants.MINUTES_TO_MILLISECS );

            // This asynchronous thread does periodic refreshes of cached data.
            cancelTokenSrc = new CancellationTokenSource();
            CancellationToken cancellationToken = cancelTokenSrc.Token;
            // The task is given the same token, so a cancellation that comes before the task
            // starts keeps it from running at all.
            Task.Factory.StartNew( () =>
            {
                try
                {
                    bool firstTime = true;
                    while ( !cancellationToken.IsCancellationRequested )
                    {
                        // On the first turn exec runs only for an immediate thread; on every later
                        // turn it runs.
                        if ( ( !firstTime ) || ( firstTime & execImmediately ) )
                        {
                            Logger.Trace( "DataConduit.{0}() - Asynch thread starting.", fnName );
                            exec();
                            Logger.Trace( "DataConduit.{0}() - Asynch thread done.", fnName );
                        }
                        firstTime = false;

                        // WaitOne on the token's wait handle returns as soon as cancellation is
                        // signalled, so stop() does not wait out the interval.
                        cancellationToken.WaitHandle.WaitOne( sleepInterval );
                    }

                    if ( cancellationToken.IsCancellationRequested )
                    {
                        Logger.Debug( "DataConduit.{0}() - Cancellation requested.", fnName );
                    }
                    Logger.Trace( "DataConduit.{0}() - {1} refresh thread was told to stop.", fnName, entityDescr );
                }
                catch ( Exception e )
                {
                    // An exception from exec ends the loop after being logged, so that polling
                    // thread stays stopped until the next start().
                    Logger.Error( e, "DataConduit.{0}()", fnName );
                }
            },
            cancellationToken );
        }

        /// <summary>
        /// Start the asynchronous event handling thread.
        /// </summary>
        /// <param name="loggedEventDel">Logged event notification delegate.</param>
        /// <param name="eventDel">Event notification delegate.</param>
        /// <param name="instanceDel">Instance change delegate.</param>
        /// <param name="properties">Miscellaneous property/value pairs.</param>
        private void startEventHandlerAsynch( LoggedEventFiredDelegate loggedEventDel, EventFiredDelegate eventDel, StateChangedDelegate stateDel, InstanceChangedDelegate instanceDel, Dictionary<string, object> properties )
        {
            // Starts event handling on a background task once the caches are ready. It reads
            // m_CredHolderAsynchTokenSrc, so it must run after updateCredentialHolderCacheAsynch
            // has created that source for this start.
            if ( null == m_CacheMgr )
            {
                Logger.Error( "DataConduit.startEventHandlerAsynch() - Null cache manager." );
                return;
            }

            // A stop that comes before this task runs leaves event handling off: the stop cancels
            // this token, and the task checks it under the lock that internalStop takes.
            CancellationToken stopToken = m_CredHolderAsynchTokenSrc.Token;
            Task.Factory.StartNew( () =>
            {
                // The wait below uses the default timeout, and its result is not checked, so event
                // handling starts once it returns whether or not the caches became available.
                Logger.Trace( "DataConduit.startEventHandlerAsynch() - Asynch thread starting." );
                // Wait for the DataConduit to be started before initializing and polling the event logs.
                waitForDataConduitToBeStarted( "startEventHandlerAsynch" );

                lock ( m_EventHandler )
                {
                    if ( stopToken.IsCancellationRequested )
                    {
                        Logger.Info( "DataConduit.startEventHandlerAsynch() - Stopped before event handling started." );
                        return;
                    }
                    Logger.Info( "DataConduit.startEventHandlerAsynch() - Starting event handling..." );
                    // The event handler receives the caller's delegates and properties. Starting
                    // it inside the lock keeps internalStop from running while it is half started.
                    if ( m_EventHandler.start( loggedEventDel, eventDel, stateDel, instanceDel, properties ) )
                    {
                        Logger.Info( "DataConduit.startEventHandlerAsynch() - Event handling started." );
                    }
                    else
                    {
                        Logger.Error( "DataConduit.startEventHandlerAsynch() - Failed to start the event handler." );
                    }
                }
                Logger.Trace( "DataConduit.startEventHandlerAsynch() - Asynch thread done." );
            } );
        }

        /// <summary>
        /// Thin wrapper that logs a failed cache refresh instead of returning it.
        /// </summary>
        private void refreshInstances( string fnName, CacheMgr.TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveCacheChanges = true )
        {
            if ( !m_CacheMgr.refreshInstances( type, instances, saveCacheChanges ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to refresh instances in cache.", fnName );
            }
        }

        /// <summary>
        /// Thin wrapper that logs a failed add or update; callers carry on regardless.
        /// </summary>
        private void addOrUpdateInstance( string fnName, CacheMgr.TCacheInstanceType type, BaseDataObject instance, bool saveCacheChanges = true )
        {
            if ( !m_CacheMgr.addOrUpdateInstance( type, instance, saveCacheChanges ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to add/update instance \"{1}\" in cache.", fnName, instance.InstanceId );
            }
        }

        /// <summary>
        /// The cache path copies the cached panels into a new list. The forced path reads every
        /// Lnl_Panel from WMI, skips panels that fail conversion, and refreshes the panel cache set
        /// with the rest.
        /// </summary>
        private List<elrevex.onguard.data.Panel> internalGetPanels( string fnName, bool forceLoad, bool saveCacheChanges, CancellationToken? cancellationToken = null )
        {
            if ( !checkStarted( fnName ) )
            {
                return null;
            }

            List<elrevex.onguard.data.Panel> panels = null;
            if ( !forceLoad )
            {
                IEnumerable<BaseDataObject> cachedInstances = null;
                if ( m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.Panel, out cachedInstances ) )
                {
                    panels = new List<elrevex.onguard.data.Panel>();
                    foreach ( BaseDataObject obj in cachedInstances )
                    {
                        panels.Add( (elrevex.onguard.data.Panel)obj );
                    }
                    return panels;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instances from cache.", fnName );
                    return null;
                }
            }

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            DateTime s = DateTime.Now;
            ManagementObjectCollection wmiPanels = null;
            if ( !WmiUtils.getAllInstances( "ROOT\\OnGuard", "Lnl_Panel", null, out wmiPanels ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get instances.", fnName );
                return null;
            }
            disposer.Add( wmiPanels );

            // Each checkCancelled may throw OperationCanceledException to the caller. Only
            // doDiscovery passes a token here; getPanels passes none, so for it these checks do
            // nothing.
            checkCancelled( cancellationToken );

            panels = new List<elrevex.onguard.data.Panel>();
            elrevex.onguard.data.Panel panel = null;
            foreach ( ManagementObject wmiPanel in wmiPanels )
            {
                checkCancelled( cancellationToken );

                panel = new elrevex.onguard.data.Panel();
                if ( panel.fromWmiPanel( wmiPanel ) )
                {
                    panels.Add( panel );
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to convert wmiPanel to Panel.", fnName );
                }
            }

            checkCancelled( cancellationToken );

            // Save any changes to the caches.
            refreshInstances( "getPanels", CacheMgr.TCacheInstanceType.Panel, panels, saveCacheChanges );

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.{0}() - Time to get panels = {1} (ms).", fnName, e.Subtract( s ).TotalMilliseconds );

            disposer.Dispose();
            return panels;
        }

        /// <summary>
        /// The forced path reloads all readers, sorts them, then groups neighbouring readers into
        /// doors. Zero readers give an empty list, not null.
        /// </summary>
        private List<elrevex.onguard.data.Door> internalGetDoors( string fnName, bool forceLoad, bool saveCacheChanges, CancellationToken? cancellationToken = null )
        {
            if ( !checkStarted( fnName ) )
            {
                return null;
            }

            List<elrevex.onguard.data.Door> doors = null;
            if ( !forceLoad )
            {
                IEnumerable<BaseDataObject> cachedInstances = null;
                if ( m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.Door, out cachedInstances ) )
                {
                    doors = new List<elrevex.onguard.data.Door>();
                    foreach ( BaseDataObject obj in cachedInstances )
                    {
                        doors.Add( (elrevex.onguard.data.Door)obj );
                    }
                    return doors;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instances from cache.", fnName );
                    return null;
                }
            }

            DateTime s = DateTime.Now;
            // Pull down reader instances from the server.

            List<Reader> readers = internalGetReaders( fnName, forceLoad, saveCacheChanges, cancellationToken );
            if ( null == readers )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get readers.", fnName );
                return null;
            }
            checkCancelled( cancellationToken );

            // Walk the readers and build up doors.
            int readerCount = readers.Count;
            if ( 0 == readerCount )
            {
                Logger.Info( "DataConduit.{0}() - There are no readers in the system.", fnName );
                return new List<elrevex.onguard.data.Door>();
            }
            // The grouping below relies on this order, since it compares each reader only with the
            // first reader of the door being built.
            if ( readerCount > 1 )
            {
                readers.Sort();
            }

            doors = new List<elrevex.onguard.data.Door>();
            elrevex.onguard.data.Reader reader = null;
            elrevex.onguard.data.Reader firstDoorReader = null;
            int index = 0;
            List<Reader> doorReaders = new List<Reader>();
            while ( index < readerCount )
            {
                checkCancelled( cancellationToken );
                reader = readers[index++];
                if ( null == reader )
                {
                    Logger.Warn( "DataConduit.{0}() - Skipping null reader.", fnName );
                    continue;
                }
                if ( 0 == doorReaders.Count() )
                {
                    doorReaders.Add( reader );
                }
                else
                {
                    firstDoorReader = doorReaders[0];
                    // A reader joins the current door when it shares PanelId, Port and
                    // PanelAddress with that door's first reader and is itself a pair master or
                    // slave. Example: sorted readers A (panel 1, port 2, address 0), B (same
                    // place, pair slave) and C (panel 1, port 3) give doors [A, B] and [C].
                    if ( ( reader.PanelId == firstDoorReader.PanelId )
                        && ( reader.Port == firstDoorReader.Port )
                        && ( reader.PanelAddress == firstDoorReader.PanelAddress )
                        && ( reader.PairMaster || reader.PairSlave ) )
                    {
                        doorReaders.Add( reader );
                    }
                    else
                    {
                        doors.Add( new elrevex.onguard.data.Door( doorReaders ) );
                        doorReaders.Clear();
                        doorReaders.Add( reader );
                    }
                }
                // After the last reader, the group still being built is closed into a door.
                if ( index >= readerCount )
                {
                    doors.Add( new elrevex.onguard.data.Door( doorReaders ) );
                }
            }

            checkCancelled( cancellationToken );

            // The door cache set is refreshed with the doors just built and saved only if
            // saveCacheChanges is set.
            refreshInstances( fnName, CacheMgr.TCacheInstanceType.Door, doors, saveCacheChanges );

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.{0}() - Time to get doors = {1} (ms).", fnName, e.Subtract( s ).TotalMilliseconds );

            return doors;
        }

        /// <summary>
        /// Same pattern as internalGetPanels, applied to Lnl_AlarmPanel instances converted into
        /// I/O control modules.
        /// </summary>
        private List<elrevex.onguard.data.IoControlModule> internalGetIoControlModules( string fnName, bool forceLoad, bool saveCacheChanges, CancellationToken? cancellationToken = null )
        {
            if ( !checkStarted( fnName ) )
            {
                return null;
            }

            List<elrevex.onguard.data.IoControlModule> ioControlModules = null;
            if ( !forceLoad )
            {
                IEnumerable<BaseDataObject> cachedInstances = null;
                if ( m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.IoControlModule, out cachedInstances ) )
                {
                    ioControlModules = new List<elrevex.onguard.data.IoControlModule>();
                    foreach ( BaseDataObject obj in cachedInstances )
                    {
                        ioControlModules.Add( (elrevex.onguard.data.IoControlModule)obj );
                    }
                    return ioControlModules;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instances from cache.", fnName );
                    return null;
                }
            }

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            DateTime s = DateTime.Now;
            ManagementObjectCollection wmiInstances = null;
            if ( !WmiUtils.getAllInstances( "ROOT\\OnGuard", "Lnl_AlarmPanel", null, out wmiInstances ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get instances.", fnName );
                return null;
            }
            disposer.Add( wmiInstances );

            checkCancelled( cancellationToken );

            ioControlModules = new List<elrevex.onguard.data.IoControlModule>();
            elrevex.onguard.data.IoControlModule ioControlModule = null;
            foreach ( ManagementObject wmiIoControlModule in wmiInstances )
            {
                checkCancelled( cancellationToken );

                ioControlModule = new elrevex.onguard.data.IoControlModule();
                if ( ioControlModule.fromWmiIoControlModule( wmiIoControlModule ) )
                {
                    ioControlModules.Add( ioControlModule );
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to convert wmiIoControlModule to IoControlModule.", fnName );
                }
            }

            // Save any changes to the caches.
            refreshInstances( "getIoControlModules", CacheMgr.TCacheInstanceType.IoControlModule, ioControlModules, saveCacheChanges );

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.{0}() - Time to get I/O control modules = {1} (ms).", fnName, e.Subtract( s ).TotalMilliseconds );

            disposer.Dispose();
            return ioControlModules;
        }

        /// <summary>
        /// The forced path reads all Lnl_Reader objects, fetches supplemental info for all readers
        /// in one SQL query, matches each reader to its info, and adds or updates the converted
        /// readers in the reader cache. Readers without info, or that fail conversion, are left
        /// out.
        /// </summary>
        private List<elrevex.onguard.data.Reader> internalGetReaders( string fnName, bool forceLoad, bool saveCacheChanges, CancellationToken? cancellationToken = null )
        {
            if ( !checkStarted( fnName ) )
            {
                return null;
            }

            List<elrevex.onguard.data.Reader> readers = null;
            if ( !forceLoad )
            {
                IEnumerable<BaseDataObject> cachedInstances = null;
                if ( m_CacheMgr.getInstances( CacheMgr.TCacheInstanceType.Reader, out cachedInstances ) )
                {
                    readers = new List<elrevex.onguard.data.Reader>();
                    foreach ( BaseDataObject obj in cachedInstances )
                    {
                        readers.Add( (elrevex.onguard.data.Reader)obj );
                    }
                    return readers;
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get instances from cache.", fnName );
                    return null;
                }
            }

            if ( !forceLoad )
            {
                Logger.Debug( "DataConduit.{0}() - Reloading readers since reader supplemental info polling interval has been exceeded.", fnName );
            }

            ManagementObjectDisposer disposer = new ManagementObjectDisposer();
            DateTime s = DateTime.Now;
            ManagementObjectCollection wmiReaders = null;
            if ( !WmiUtils.getAllInstances( "ROOT\\OnGuard", "Lnl_Reader", null, out wmiReaders ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to get instances.", fnName );
                return null;
            }
            disposer.Add( wmiReaders );
            checkCancelled( cancellationToken );

            // Without the supplemental info set no reader can be built, so the whole call fails.
            SortedSet<ReaderSupplInfo> allReaderSupplInfos = getAllReaderSupplementalInfos( "DataConduit.getReaders" );
            if ( null == allReaderSupplInfos )
            {
                disposer.Dispose();
                return null;
            }

            readers = new List<elrevex.onguard.data.Reader>();
            elrevex.onguard.data.Reader reader = null;
            ReaderSupplInfo readerSupplInfo = null;
            foreach ( ManagementObject wmiReader in wmiReaders )
            {
                checkCancelled( cancellationToken );
                readerSupplInfo = getSupplInfoForWmiReader( wmiReader, allReaderSupplInfos );
                if ( null == readerSupplInfo )
                {
                    Logger.Error( "DataConduit.{0}() - Failed to get supplemental info for reader. Will continue with next reader.", fnName );
                    continue;
                }
                reader = new elrevex.onguard.data.Reader();
                if ( reader.fromWmiReader( wmiReader, readerSupplInfo ) )
                {
                    readers.Add( reader );
                }
                else
                {
                    Logger.Error( "DataConduit.{0}() - Failed to convert wmiReader to Reader.", fnName );
                }
            }

            // Save any changes to the caches.
            if ( ( readers.Count > 0 ) && !m_CacheMgr.addOrUpdateInstances( CacheMgr.TCacheInstanceType.Reader, readers, saveCacheChanges ) )
            {
                Logger.Error( "DataConduit.{0}() - Failed to add/update instances to cache.", fnName );
            }

            DateTime e = DateTime.Now;
            Logger.Debug( "DataConduit.{0}() - Time to get readers = {1} (ms).", fnName, e.Subtract( s ).TotalMilliseconds );

            disposer.Dispose();
            return readers;
        }

        /// <summary>
        /// Fills in device, door and credential holder on each logged event in place. Events with
        /// panel id 0 are left untouched, and a lookup failure is logged while the event stays in
        /// the list, only partly filled.
        /// </summary>
        private void populateLoggedEvents( List<LoggedEvent> loggedEvents )
        {
            foreach ( LoggedEvent le in loggedEvents )
            {
                if ( null == le )
                {
                    Logger.Error( "DataConduit.populateLoggedEvents() - Null logged event." );
                    continue;
                }
                if ( 0 == le.PanelId )
                {
                    continue;
                }

                switch ( le.Type )
                {
                    // Access events are resolved through the cached doors by panel id and reader
                    // id, which sets both Device (the reader) and Door. A positive badge id is
                    // then looked up as a card number.
                    case LoggedEvent.TEventType.AccessGranted:
                    case LoggedEvent.TEventType.AccessDenied:
                        Door door = null;
                        elrevex.onguard.data.Reader reader = null;
                        if ( getDoorForReader( le.PanelId, le.DeviceId, out door, out reader ) && ( null != door ) )
                        {
                            le.Device = reader;
                            le.Door = door;
                        }
                        else
                        {
                            Logger.Error( "DataConduit.populateLoggedEvents() - Failed to get door for access-related event = {0}.", le );
                            continue;
                        }
                        if ( le.BadgeId > 0 )
                        {
                            // This lookup may query SQL and add the holder to the cache with
                            // saving on, once for each access event that carries a badge.
                            CredentialHolder credHolder = getCredentialHolderForCardNumber( "populateLoggedEvents", le.BadgeId );
                            if ( null != credHolder )
                            {
                                le.CredHolder = credHolder;
                            }
                            else
                            {
                                Logger.Error( "DataConduit.populateLoggedEvents() - Failed to get credential holder for access-related event = {0}.", le );
                            }
                        }
                        break;

                    default:
                        // Other events take their device from the cache by panel, device and input
                        // device ids; reader events also get their door.
                        le.Device = getPanelDevice( le.PanelId, le.DeviceId, le.InputDeviceId );
                        if ( null == le.Device )
                        {
                            Logger.Error( "DataConduit.populateLoggedEvents() - Failed to get hardware device for logged event = {0}.", le );
                            continue;
                        }

                        if ( LoggedEvent.TDeviceType.Reader == le.DeviceType )
                        {
                            // For now just want the door. Once it comes time to have a device model, we'll need to add code below to store the reader.
                            door = null;
                            reader = null;
                            if ( getDoorForReader( le.PanelId, le.DeviceId, out door, out reader ) && ( null != door ) )
                            {
                                le.Door = door;
                            }
                            else
                            {
                                Logger.Error( "DataConduit.populateLoggedEvents() - Failed to get door for reader-related event = {0}.", le );
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Asks the server to refresh one panel's hardware status through its UpdateHardwareStatus
        /// WMI method. Negative and zero ids are rejected, and a panel already in refreshedPanelIds
        /// is skipped, which gives one refresh per panel per getStates call. A null set turns that
        /// check off.
        /// </summary>
        private void refreshPanelHardwareStatus( int panelId, HashSet<int> refreshedPanelIds )
        {
            if ( panelId < 0 )
            {
                Logger.Error( "DataConduit.refreshPanelHardwareStatus() - Invalid args." );
                return;
            }
            else if ( 0 == panelId )
            {
                Logger.Warn( "DataConduit.refreshPanelHardwareStatus() - Called with a zero panel id." );
                return;
            }
            else if ( ( null != refreshedPanelIds ) && refreshedPanelIds.Contains( panelId ) )
            {
                return;
            }

            Panel panel = null;
            if ( !getPanel( panelId, out panel ) )
            {
                Logger.Debug( "DataConduit.refreshPanelHardwareStatus() - Failed to get panel for panel id = {0}.", panelId );
                return;
            }

            // A panel marked offline in the system administration app gets no WMI call, but it is
            // still recorded below, so later devices on it in the same pass do not look it up
            // again.
            if ( panel.IsOnlineInSysAdminApp )
            {
                string strippedInstanceId = BaseDataObject.stripPrefixOffId( panel.InstanceId );
                ManagementBaseObject refreshRetVal = null;
                if ( !WmiUtils.execInstanceMethod( "ROOT\\OnGuard", strippedInstanceId, "UpdateHardwareStatus", null, out refreshRetVal ) )
                {
                    Logger.Error( "DataConduit.refreshPanelHardwareStatus() - Failed to update hardware status for panel \"{0}\".", panel.InstanceId );
                    // Still need to dispose the ManagementObject.
                    ManagementObjectDisposer.DisposeOne( refreshRetVal );
                    // Returning before the set is updated lets a later device on the same panel
                    // retry the refresh in the same pass.
                    return;
                }
                ManagementObjectDisposer.DisposeOne( refreshRetVal );
            }
            if ( null != refreshedPanelIds )
            {
                refreshedPanelIds.Add( panelId );
            }
        }

        /// <summary>
        /// A badge counts as active only when its Status equals Badge.TStatus.Active; a null object
        /// or null Status gives false. The unboxing needs Status to be a boxed Int32.
        /// </summary>
        private bool wmiBadgeIsActive( ManagementBaseObject wmiBadge )
        {
            if ( null == wmiBadge )
            {
                return false;
            }
            object val = WmiUtils.getProperty( wmiBadge, "Status" );
            if ( null == val )
            {
                return false;
            }
            return ( (int)elrevex.onguard.data.Badge.TStatus.Active == (int)val );
        }

        /// <summary>
        /// Makes two passes over the holder's badge ids. The first checks that at least one badge
        /// is active, and only then does the second convert all of them, inactive ones included.
        /// Example: badges X (inactive) and Y (active) give [X, Y], while only inactive badges give
        /// null.
        /// </summary>
        private List<Badge> getCardHoldersBadges( string fnName, string wmiCardHolderId, Dictionary<string, List<string>> wmiCardHolderBadgeMap, Dictionary<string, ManagementBaseObject> wmiBadgeMap )
        {
            List<string> badgeIds = null;
            if ( !wmiCardHolderBadgeMap.TryGetValue( wmiCardHolderId, out badgeIds ) || ( null == badgeIds ) )
            {
                Logger.Trace( "DataConduit.{0}() - No badge for card holder id = {1}.", fnName, wmiCardHolderId );
                return null;
            }

            ManagementBaseObject wmiBadge = null;
            List<Badge> badges = null;
            elrevex.onguard.data.Badge badge = null;
            bool found = false;

            foreach ( string badgeId in badgeIds )
            {
                wmiBadge = null;
                if ( !wmiBadgeMap.TryGetValue( badgeId, out wmiBadge ) || ( null == wmiBadge ) )
                {
                    Logger.Trace( "DataConduit.{0}() - No wmi badge for badge id = {1}.", fnName, badgeId );
                    continue;
                }
                if ( wmiBadgeIsActive( wmiBadge ) )
                {
                    found = true;
                    break;
                }
            }

            if ( found )
            {
                foreach ( string badgeId in badgeIds )
                {
                    wmiBadge = null;
                    if ( !wmiBadgeMap.TryGetValue( badgeId, out wmiBadge ) || ( null == wmiBadge ) )
                    {
                        Logger.Trace( "DataConduit.{0}() - No wmi badge #2 for badge id = {1}.", fnName, badgeId );
                        continue;
                    }
                    badge = new elrevex.onguard.data.Badge();
                    // The map holds ManagementBaseObject values; this cast requires them to be
                    // ManagementObject instances and throws otherwise.
                    if ( badge.fromWmiBadge( (ManagementObject)wmiBadge ) )
                    {
                        if ( null == badges )
                        {
                            badges = new List<Badge>();
                        }
                        badges.Add( badge );
                    }
                    else
                    {
                        Logger.Error( "DataConduit.{0}() - Failed to convert wmiBadge to Badge.", fnName );
                    }
                }
            }

            if ( ( null == badges ) || ( 0 == badges.Count ) )
            {
                Logger.Trace( "DataConduit.{0}() - No active badge for card holder id = {1}.", fnName, wmiCardHolderId );
                return null;
            }

            return badges;
        }

        /// <summary>
        /// Writes only the caches flagged as modified: both through saveCaches, or one through its
        /// own save method. With neither flagged, no call is made and true is returned.
        /// </summary>
        private bool saveCaches( string fnName, bool credHolderCacheModified, bool deviceCacheModified )
        {
            bool success = true;
            if ( credHolderCacheModified & deviceCacheModified )
            {
                success = m_CacheMgr.saveCaches();
            }
            else if ( credHolderCacheModified )
            {
                success = m_CacheMgr.saveCredentialHolderCache();
            }
            else if ( deviceCacheModified )
            {
                success = m_CacheMgr.saveDeviceCache();
            }

            if ( !success )
            {
                Logger.Error( "DataConduit.{0}() - Failed to save the modified caches. credHolderCacheModified = {1}, deviceCacheModified = {2}.", fnName, credHolderCacheModified, deviceCacheModified );
            }
            return success;
        }

        /// <summary>
        /// A null token means no cancellation. A cancelled token throws OperationCanceledException,
        /// which the callers here let propagate.
        /// </summary>
        private void checkCancelled( CancellationToken? cancellationToken )
        {
            if ( cancellationToken != null )
                cancellationToken.Value.ThrowIfCancellationRequested();
        }

        #endregion


        #region Public nested classes

        /// <summary>
        /// Contract for badge mutators: return false when the change cannot be applied, and set
        /// madeChanges when the credential holder was modified and must be written back to the
        /// cache.
        /// </summary>
        public delegate bool HandleChangedBadgeDelegate( CredentialHolder credHolder, Badge badge, out bool madeChanges );

        #endregion


        #region Member variables

        /// <summary>
        /// Logger (use the fully-qualified class name).
        /// </summary>
        static private ILog Logger = LogManager.GetLogger( typeof( DataConduit ) );

        /// <summary>
        /// Event handler instance.
        /// </summary>
        private eventing.EventHandler m_EventHandler;

        /// <summary>
        /// Flag indicating whether or not the conduit has been started.
        /// </summary>
        private bool m_Started = false;

        /// <summary>
        /// Time of last connection status log.
        /// </summary>
        private DateTime m_LastConnStatusLogTime = DateTime.MinValue;

        /// <summary>
        /// Vendor access.
        /// </summary>
        private SqlAccess m_SqlAccess = null;

        /// <summary>
        /// Vendor access for eventing.
        /// </summary>
        private SqlAccess m_SqlAccess_Eventing = null;

        /// <summary>
        /// Shared probe for getSupplInfoForWmiReader, created in the constructor and used only
        /// while locked on itself.
        /// </summary>
        private ReaderSupplInfo m_ReaderSupplInfoKey;

        /// <summary>
        /// Cache manager.
        /// </summary>
        private CacheMgr m_CacheMgr;

        /// <summary>
        /// Cancellation token source for the asynchronous credential holder thread.
        /// </summary>
        private CancellationTokenSource m_CredHolderAsynchTokenSrc = null;

        /// <summary>
        /// Cancellation token source for the reader configuration asynchronous thread.
        /// </summary>
        private CancellationTokenSource m_ReaderAsynchTokenSrc = null;

        /// <summary>
        /// True if credential holders have been updated.
        /// </summary>
        private ManualResetEvent m_CredHoldersUpdated = new ManualResetEvent( false );

        /// <summary>
        /// Signalled while discovery is in progress.
        /// </summary>
        private ManualResetEvent m_DiscoveryInProgress = new ManualResetEvent( false );

        /// <summary>
        /// Map of OnGuard event type to our event type.
        /// </summary>
        private Dictionary<EventTypeMapKey, eventing.EventType> m_EventTypeMap = null;

        /// <summary>
        /// Lock for m_EventTypeMap.
        /// </summary>
        private object m_EventTypeMapLock = new object();

        /// <summary>
        /// True except while a getStates loop runs; it is false then so that getReaderMode and
        /// getHardwareStatus leave panel refreshes to getStates.
        /// </summary>
        private bool m_NeedPanelHardwareStatusRefreshed = true;
        /// <summary>
        /// Serialises getStates calls around the shared refresh state below.
        /// </summary>
        private object m_GetStatesLock = new object();
        /// <summary>
        /// Panel ids refreshed during the current getStates call; cleared at the start of each
        /// call.
        /// </summary>
        private HashSet<int> m_RefreshedPanelIds = new HashSet<int>();

        #endregion
    }
}
