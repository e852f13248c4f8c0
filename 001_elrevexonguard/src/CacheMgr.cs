using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using AutoMapper;

using Milestone.DotNet.Logging;
using Milestone.DotNet.Json;
using Milestone.DotNet.Serialization.Formatters;

using elrevex.onguard.data;

namespace elrevex.onguard
{
    /// <summary>
    /// Manages a LS plug-in cache that contains a snapshot, of sorts, of the device/object information in the LS system
    /// that is being consumed by Ocularis.
    /// </summary>
    public class CacheMgr
    {
        /// <summary>
        /// Defines the cache entity types.
        /// </summary>
        public enum TCacheInstanceType { CredentialHolder, CardHolder, Picture, Badge, Panel, Door, Reader, Input, Output, IoControlModule };

        #region Data

        /// <summary>
        /// Object for logging diagnostic messages.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger( typeof( CacheMgr ) );

        /// <summary>
        /// The serialization binder applied for serializing and deserializing the cache to/from disk.
        /// </summary>
        private static TypeNameSerializationBinder m_SerializationBinder = new TypeNameSerializationBinder( "{0}" );

        /// <summary>
        /// The root (local) directory where the cache file(s) are stored.
        /// </summary>
        private string m_RootPath;

        /// <summary>
        /// A lock object for protecting the credential holder cache during multithreaded access.
        /// </summary>
        private object m_CredHolderCacheLock = new object();

        /// <summary>
        /// A manual reset event that is signalled when the credential holder cache is available for use and nonsignalled when
        /// the cache is null or is invalid and being (re)loaded.
        /// </summary>
        private ManualResetEvent m_CredHolderCacheEvent = new ManualResetEvent( false );

        /// <summary>
        /// The credential holder cache.
        /// </summary>
        /// <remarks>
        /// List of credential holder cached entities. The list contains BasData aka Entity) derived
        /// entities, such as, CredentialHolder and Badge objects. Each Entity object has a unique instance id. The cache is stored in
        /// a local file.
        /// </remarks>
        private Dictionary<string, BaseDataObject> m_CredHolderCache;

        /// <summary>
        /// A lock object for protecting the device cache during multithreaded access.
        /// </summary>
        private object m_DeviceCacheLock = new object();

        /// <summary>
        /// A manual reset event that is signalled when the device cache is available for use and nonsignalled when the cache
        /// is null or is invalid and being (re)loaded.
        /// </summary>
        private ManualResetEvent m_DeviceCacheEvent = new ManualResetEvent( false );

        /// <summary>
        /// The device cache.
        /// </summary>
        /// <remarks>
        /// List of device cached entities. The list contains BasData aka Entity) derived
        /// entities, such as, Panel and Device objects. Each Entity object has a unique instance id. The cache is stored in
        /// a local file.
        /// </remarks>
        private Dictionary<string, BaseDataObject> m_DeviceCache;

        /// <summary>
        /// Map that associates the LS vanilla identifier that uniquely identifies an entity instance in the LS system with the
        /// corresponding WMI instance identifier that uniquely identifies an entity instance as determined by both the LS system
        /// and the the WMI subsystem hardware.
        /// </summary>
        private Dictionary<InstanceIdInfo, InstanceIdInfo> m_InstanceIdMap = new Dictionary<InstanceIdInfo, InstanceIdInfo>();

        /// <summary>
        /// Reusable instance id info structure.
        /// </summary>
        private InstanceIdInfo m_InstanceIdInfo = new InstanceIdInfo();

        /// <summary>
        /// Reusable instance id info structure, a second probe beside m_InstanceIdInfo.
        /// </summary>
        private InstanceIdInfo m_InstanceIdProbe = new InstanceIdInfo();

        /// <summary>
        /// Reusable device id key.
        /// </summary>
        private DeviceIdKey m_DeviceIdKey = new DeviceIdKey();

        /// <summary>
        /// Map that allows us to look up a WMI instance id from a device id.
        /// </summary>
        private Dictionary<DeviceIdKey, string> m_DeviceIdCache = new Dictionary<DeviceIdKey, string>();

        /// <summary>
        /// Map that allows us to look up a WMI instance id from a badge id.
        /// </summary>
        private Dictionary<long, string> m_BadgeIdCache = new Dictionary<long, string>();

        /// <summary>
        /// Format string used in id map logging.
        /// </summary>
        private const string FMT_INSTANCE_ID_INFO = "{0}, {1}";

        /// <summary>
        /// Format string used in id map logging.
        /// </summary>
        private const string FMT_ID_MAP_LINE = "\tKey = \"{0}\", Value = \"{1}\"";

        /// <summary>
        /// The characters that appear in a valid WMI instance identifier.
        /// </summary>
        private static char[] WMI_INSTANCE_ID_CHARS = new char[] { '.', '\\', '/', '|' };

        /// <summary>
        /// Local data
        /// </summary>
        private const string DIR_CACHE = "cache";
        private const string FILE_CRED_HOLDER_CACHE = "CredHolders.dat";
        private const string FILE_DEVICE_CACHE = "Devices.dat";

        #endregion //Data

        /// <summary>
        /// Initializes the mappings between the cached entities and their serializable dtos.
        /// </summary>
        static CacheMgr()
        {
            // Mapper.Initialize configures the static mapper for the whole AppDomain. This runs
            // once per type load, and any other Initialize call replaces these maps.
            Mapper.Initialize( cfg =>
            {
                cfg.CreateMap<CardHolder, CardHolderDto>();
                cfg.CreateMap<Badge, BadgeDto>();
                cfg.CreateMap<CredentialHolder, CredentialHolderDto>();
                cfg.CreateMap<Panel, PanelDto>();
                cfg.CreateMap<Door, DoorDto>();
                cfg.CreateMap<Reader, ReaderDto>();
                cfg.CreateMap<Input, InputDto>();
                cfg.CreateMap<Output, OutputDto>();
                cfg.CreateMap<IoControlModule, IoControlModuleDto>();
                // Readers carry supplementary info, so its maps are needed for reader DTOs nested
                // inside doors to convert in both directions.
                cfg.CreateMap<sql.ReaderSupplInfo, ReaderSupplInfoDto>();
                cfg.CreateMap<CardHolderDto, CardHolder>();
                cfg.CreateMap<BadgeDto, Badge>();
                cfg.CreateMap<CredentialHolderDto, CredentialHolder>();
                cfg.CreateMap<PanelDto, Panel>();
                cfg.CreateMap<DoorDto, Door>();
                cfg.CreateMap<ReaderDto, Reader>();
                cfg.CreateMap<InputDto, Input>();
                cfg.CreateMap<OutputDto, Output>();
                cfg.CreateMap<IoControlModuleDto, IoControlModule>();
                cfg.CreateMap<ReaderSupplInfoDto, sql.ReaderSupplInfo>();
            } );
        }

        /// <summary>
        /// Initializes a new object.
        /// </summary>
        /// <param name="rootPath">The root (local) directory where the cache file(s) are stored.</param>
        public CacheMgr( string rootPath )
        {
            if ( String.IsNullOrWhiteSpace( rootPath ) )
            {
                throw new ArgumentException( "The root path must not be null or blank." );
            }
            // The trimmed path is used for both creation and storage, so surrounding spaces never
            // become part of the directory name.
            rootPath = rootPath.Trim();
            // Create the local path if it doesn't already exist.
            Directory.CreateDirectory( rootPath );
            // CreateDirectory throws rather than returning on failure, so this is a second guard
            // after it.
            if ( !Directory.Exists( rootPath ) )
            {
                throw new ArgumentException( string.Format( "The root path \"{0}\" does not exist.", rootPath ) );
            }
            m_RootPath = rootPath;
        }

        /// <summary>
        /// Gets a value indicating if the credential holder cache is available for use.
        /// </summary>
        public bool credentialHolderCacheIsAvailable { get { return Utils.isSignalled(m_CredHolderCacheEvent); } }

        /// <summary>
        /// Gets a value indicating if the device cache is available for use.
        /// </summary>
        public bool deviceCacheIsAvailable { get { return Utils.isSignalled(m_DeviceCacheEvent); } }

        /// <summary>
        /// Waits for the credential holder cache to be available for use.
        /// <param name="timeout">
        /// The maximum amount of time, in milliseconds, to wait for the cache to be available.
        /// </param>
        /// <returns>True if and only if the cache is available0.</returns>
        /// </summary>
        public bool waitForCredHolderCacheToBeAvailable( int timeout ) { return Utils.waitForEvent( m_CredHolderCacheEvent, timeout ); }

        /// <summary>
        /// Waits for the device cache to be available for use.
        /// <param name="timeout">
        /// The maximum amount of time, in milliseconds, to wait for the cache to be available.
        /// </param>
        /// <returns>True if and only if the cache is available0.</returns>
        /// </summary>
        public bool waitForDeviceCacheToBeAvailable( int timeout ) { return Utils.waitForEvent( m_DeviceCacheEvent, timeout ); }

        /// <summary>
        /// Is the credentical holder cache initialized and not empty?
        /// </summary>
        /// <returns>True if and only if the credential holder cache is initialized and not empty.</returns>
        public bool credentialHolderCacheIsNotEmpty()
        {
            // The check without the lock returns early while a load is running. The count is then
            // read under the lock.
            if ( !this.credentialHolderCacheIsAvailable )
            {
                return false;
            }
            lock ( m_CredHolderCacheLock )
            {
                return ( null != m_CredHolderCache ) && ( 0 < m_CredHolderCache.Count );
            }
        }

        /// <summary>
        /// Loads all caches from disk and (re)initializes them, therefore waiting for them to be available for use.
        /// </summary>
        /// <returns>True if and only if the caches have been loaded.</returns>
        public bool loadCaches()
        {
            Logger.Trace( "CacheMgr.loadCaches()" );

            // The device cache loads only after the credential holder cache loads successfully.
            // The id maps are dumped either way.
            bool b = loadCredentialHolderCache();
            if ( b )
            {
                b = loadDeviceCache();
            }
            dumpIdMaps();

            return b;
        }

        /// <summary>
        /// Saves all cache to disk.
        /// </summary>
        /// <returns>True if and only if the caches were saved.</returns>
        public bool saveCaches()
        {
            Logger.Trace( "CacheMgr.saveCaches()" );

            // The device cache is not saved if the credential holder save fails.
            return saveCredentialHolderCache() && saveDeviceCache();
        }

        /// <summary>
        /// Saves the credential holder cache (file) from memory (and throws away the memory-based cache) and then loads the
        /// updated cache (file) from disk,
        /// </summary>
        /// <returns>True if and only if the credential holder cache is successfully refreshed.</returns>
        public bool saveCredentialHolderCache()
        {
            Logger.Trace( "CacheMgr.saveCredentialHolderCache()" );

            // This writes the current in-memory cache without reloading. It fails if the cache has
            // not become available.
            bool b = saveCache( FILE_CRED_HOLDER_CACHE, m_CredHolderCacheLock, m_CredHolderCacheEvent, m_CredHolderCache );
            if ( !b )
            {
                Logger.Error( "CacheMgr.saveCredentialHolderCache() - Failed to save cache." );
            }
            return b;
        }

        /// <summary>
        /// Saves the device cache (file) from memory (and throws away the memory-based cache) and then loads the updated cache
        /// (file) from disk,
        /// </summary>
        /// <returns>True if and only if the device cache is successfully refreshed.</returns>
        public bool saveDeviceCache()
        {
            Logger.Trace( "CacheMgr.saveDeviceCache()" );

            bool b = saveCache( FILE_DEVICE_CACHE, m_DeviceCacheLock, m_DeviceCacheEvent, m_DeviceCache );
            if ( !b )
            {
                Logger.Error( "CacheMgr.saveDeviceCache() - Failed to save cache." );
            }
            return b;
        }

        /// <summary>
        /// Gets a list of cache instances of the specified type that are in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances of the specified type.
        /// </param>
        /// <returns>
        /// True if and only if the cache is working and is not empty. If this function returns true, but the 'instances'
        /// argument equals null then it just means the cache is empty and doesn't contain an instances of the
        /// specified type. If this function returns false, then some sort of failure occurred.
        /// </returns>
        public bool getInstances( TCacheInstanceType type, out IEnumerable<BaseDataObject> instances )
        {
            Logger.Trace( "CacheMgr.getInstances() - Type = {0}", type );

            // A null result means either an empty type or an unavailable cache. Both return false.
            instances = getInstances( type );
            return ( null != instances );
        }

        /// <summary>
        /// Gets the instance of the specified type having a particular instance id, if it exists in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="wmiInstanceId">
        /// The vanilla LS identifier that uniquely identifies the device from all instances of the same class.
        /// </param>
        /// <param name="instance">
        /// An instance of the specified type having the specified instance id; else null if the instance is no found.
        /// If this function returns true, but the 'instance' argument equals null then it just means the cache doesn't
        /// have a instance of the specified type with the specified id. If this function returns false, then some sort
        /// of failure occurred.
        /// </param>
        /// <returns>
        /// True if and only if the cache is working and is not empty.
        /// </returns>
        public bool getInstance( TCacheInstanceType type, string wmiInstanceId, out BaseDataObject instance )
        {
            Logger.Trace( "CacheMgr.getInstance() - Instance id = \"{0}\"", wmiInstanceId );

            instance = null;

            // Type mismatches, missing ids and an unavailable cache all give null and false.
            instance = getInstance( type, wmiInstanceId );
            return ( null != instance );
        }

        /// <summary>
        /// Gets the device type instance having a particular panel id, device id, and input device id, (if a device type), if
        /// it exists in the cache. For panels (which are not devices), input devices, (which are a subtype of devices),
        /// and credential holders (which have a badge number) use this function with zeros for the device arguments and the
        /// badge id argument.
        /// </summary>
        /// <param name="panelId">
        /// The LS identifier that uniquely identifies the panel to which the the device is wired.
        /// </param>
        /// <param name="deviceId">
        /// The LS identifier that uniquely identifies the device type instance relative to the panel to which it is wired.
        /// </param>
        /// <param name="inputDeviceId">
        /// The LS identifier that uniquely identifies an input type instance relative to the device to which it is wired
        /// or to which it is a constituent part. Set to zero if not an input device type.
        /// </param>
        /// <param name="instance">
        /// A device type instance having the specified ids; else null if the instance is not found.
        /// If this function returns true, but the 'instance' argument equals null then it just means the cache doesn't
        /// have a device type instance with the specified panel and device ids. If this function returns false, then some
        /// some sort of failure occurred.
        /// </param>
        /// <returns>
        /// True if and only if the cache is working and is not empty.
        /// </returns>
        public bool getDevice( int panelId, int deviceId, int inputDeviceId, out BaseDataObject instance )
        {
            Logger.Trace( "CacheMgr.getDevice() - PanelId = {0}, DeviceId = {1}, InputDeviceId = {2}.", panelId, deviceId,
                    inputDeviceId );
            instance = null;

            instance = getInstance( panelId, deviceId, inputDeviceId );
            return ( null != instance );
        }

        /// <summary>
        /// Gets the credential holder whose badge number equals the specified badge id.
        /// </summary>
        /// <param name="badgeId">
        /// The badge number of a credential holder's badge.
        /// </param>
        /// <param name="instance">
        /// A credential holder instance whose badge number equals equals the badge id; else null if a credential
        /// holder is not found in the cache.
        /// </param>
        /// <returns>
        /// True if and only if the cache is working and is not empty.
        /// </returns>
        public bool getCredentialHolder( long badgeId, out CredentialHolder instance )
        {
            Logger.Trace( "CacheMgr.getCredentialHolder() - BadgeId = {0}.", badgeId );

            instance = null;

            instance = getCredHolderInstance( badgeId );
            return ( null != instance );
        }

        /// <summary>
        /// Adds or updates a list of instances of the specified type to/in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances of the specified type to be added/updated.
        /// </param>
        /// <param name="saveChanges">Save the cache changes to disk?</param>
        /// <returns>True if and only if the cache is working.</returns>
        public bool addOrUpdateInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveChanges = true )
        {
            Logger.Trace( "CacheMgr.addOrUpdateInstances() - Type = {0}", type );

            return internalAddOrUpdateInstances( type, instances, saveChanges );
        }

        /// <summary>
        /// Adds or updates an instance of the specified type from/in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance of the specified type to be added.
        /// </param>
        /// <param name="saveChanges">Save the cache changes to disk?</param>
        public bool addOrUpdateInstance( TCacheInstanceType type, BaseDataObject instance, bool saveChanges = true )
        {
            // A null instance throws in this trace call before the null check in
            // internalAddOrUpdateInstance runs.
            Logger.Trace( "CacheMgr.addOrUpdateInstance() - Instance id = \"{0}\"", instance.InstanceId );

            return internalAddOrUpdateInstance( type, instance, saveChanges );
        }

        /// <summary>
        /// Removes all instances of the specified type from the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        public bool removeInstances( TCacheInstanceType type )
        {
            Logger.Trace( "CacheMgr.removeInstances( type ) - Type = {0}", type );

            return removeInstances( type, true );
        }

        /// <summary>
        /// Removes instances of the specified type from the cache that match the instances in the specified list.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances to be removed. Only instances in the list that match instances of the specified type in
        /// the cache are removed.
        /// </param>
        /// <returns>True if and only if the cache is working and is not empty.</returns>
        public bool removeInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances )
        {
            Logger.Trace( "CacheMgr.removeInstances( List<> ) - Type = {0}", type );

            return removeInstances( type, instances, true );
        }

        /// <summary>
        /// Removes instances of the specified type from the cache that match the specified instance.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be removed. Only instances in the that match the specified instance are removed from the
        /// cache.
        /// </param>
        /// <returns>True if and only if the cache is working and is not empty.</returns>
        public bool removeInstance( TCacheInstanceType type, BaseDataObject instance )
        {
            // A null instance throws here as well, before removeInstance can treat null as a
            // no-op.
            Logger.Trace( "CacheMgr.removeInstance() - Instance id = \"{0}\"", instance.InstanceId );

            return removeInstance( type, instance, true );
        }

        /// <summary>
        /// Replaces all instances in the cache of the specified type with a new set of instances of the same type.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances a a new set of instances of the specified type.
        /// </param>
        /// <param name="saveChanges">Save cache changes to disk?</param>
        /// <returns>True if the refresh was successful.</returns>
        public bool refreshInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveChanges = true )
        {
            Logger.Trace( "CacheMgr.refreshInstances() - Type = {0}", type );

            return internalRefreshInstances( type, instances, saveChanges );
        }

        /// <summary>
        /// Dumps the instance id hashmaps to the diagnostic log as debug output.
        /// </summary>
        public void dumpIdMaps()
        {
            if ( Logger.IsDebugEnabled )
            {
                // This takes the id-map lock, so dumping never overlaps map updates.
                lock ( m_InstanceIdInfo )
                {
                    dumpIdMap( m_InstanceIdMap );
                    dumpDeviceIdMap( m_DeviceIdCache );
                    dumpBadgeIdMap( m_BadgeIdCache );
                }
            }
        }

        /// <summary>
        /// Converts a ElrevexOnGuard vanilla (SDK) device (or device's constituent part) id to/into the corresponding Windows
        /// Management Infrastructure (WMI) device (or device's constituent part) id.
        /// </summary>
        /// <param name="simpleId">
        /// The unique vanilla device ElrevexOnGuard SDK identifier.
        /// </param>
        /// <returns>
        /// The corresponding unique WMI device instance identifier; else null if the conversion failed.
        /// </returns>
        public string simpleIdToWmiInstanceId( string simpleId )
        {
            Logger.Trace( "CacheMgr.simpleIdToWmiInstanceId() - Simple id = {0}", simpleId );

            if ( null == simpleId )
            {
                return null;
            }
            // A WMI-shaped id is returned unchanged. Anything else is looked up through the
            // vanilla-id key.
            string instanceId = vanillaIdToWmiInstanceId( "simpleIdToWmiInstanceId", simpleId );
            if ( String.IsNullOrWhiteSpace( instanceId ) )
            {
                Logger.Error( "CacheMgr.simpleIdToWmiInstanceId() - No WMI instance id for simple id = \"{0}\".", simpleId );
                return null;
            }
            return instanceId;
        }

        /// <summary>
        /// Converts a ElrevexOnGuard vanilla (SDK) device (or device's constituent part) id to/into the corresponding Windows
        /// Management Infrastructure (WMI) device (or device's constituent part) id.
        /// </summary>
        /// <param name="simpleIds">
        /// The unique vanilla device ElrevexOnGuard SDK identifiers to convert.
        /// </param>
        /// <returns>
        /// The corresponding unique WMI device instance identifiers; else null if the conversions failed.
        /// </returns>
        public List<string> simpleIdsToWmiInstanceIds( IEnumerable<string> simpleIds )
        {
            Logger.Trace( "CacheMgr.simpleIdsToWmiInstanceIds()" );

            if ( null == simpleIds )
            {
                return null;
            }
            List<string> instanceIds = new List<string>();
            string instanceId = null;
            foreach ( string simpleId in simpleIds )
            {
                instanceId = simpleIdToWmiInstanceId( simpleId );
                if ( null == instanceId )
                {
                    Logger.Error( "CacheMgr.simpleIdsToWmiInstanceIds() - No WMI instance id for simple id = \"{0}\".", simpleId );
                    // One unmapped id makes the whole result null, not a partial list.
                    return null;
                }
                instanceIds.Add( instanceId );
            }
            return instanceIds;
        }

        #region Private Methods

        /// <summary>
        /// Loads the credential holder cache.
        /// </summary>
        /// <returns>
        /// True if the credential holder cache load was successful.
        /// </returns>
        private bool loadCredentialHolderCache()
        {
            return loadCache( FILE_CRED_HOLDER_CACHE, m_CredHolderCacheLock, m_CredHolderCacheEvent, ref m_CredHolderCache );
        }

        /// <summary>
        /// Loads the device cache.
        /// </summary>
        /// <returns>
        /// True if the device cache load was successful.
        /// </returns>
        private bool loadDeviceCache()
        {
            return loadCache( FILE_DEVICE_CACHE, m_DeviceCacheLock, m_DeviceCacheEvent, ref m_DeviceCache );
        }

        /// <summary>
        /// Gets a a list of cache instances of the specified type that are in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <returns>
        /// List of instances of the specified type; else null if the cache doesn't have any instances of that type or if
        /// the cache has some other issue.
        /// </returns>
        private IEnumerable<BaseDataObject> getInstances( TCacheInstanceType type )
        {
            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "getInstances", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.getInstances() - Failed to get cache info." );
                return null;
            }

            List<BaseDataObject> instances = null;

            lock ( cacheLock )
            {
                // The list is a snapshot of references, so callers can enumerate it after the lock
                // is released. The objects themselves are still shared with the cache.
                instances = new List<BaseDataObject>();
                foreach ( KeyValuePair<string, BaseDataObject> kvp in cache )
                {
                    if ( instanceIsType( type, kvp.Value ) )
                    {
                        instances.Add( kvp.Value );
                    }
                }

                if ( 0 == instances.Count )
                {
                    Logger.Debug( "CacheMgr.getInstances() - There were no {0} instances in the cache.",
                            type.toString() );
                    // An empty result becomes null, so callers cannot tell "no instances" from a
                    // failure.
                    instances = null;
                }

                return instances;
            }
        }

        /// <summary>
        /// Gets the instance of the specified type having a particular instance id, if it exists in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="wmiInstanceId">
        /// The WMI instance id that uniquely identifies the instance from all instances of the same class.
        /// </param>
        /// <param name="confirmType">
        /// Does the instance type need to match the specified type? True by default.
        /// </param>
        /// <returns>
        /// The instance or null if the instance is no found.
        /// </returns>
        private BaseDataObject getInstance( TCacheInstanceType type, string wmiInstanceId, bool confirmType = true )
        {
            if ( string.IsNullOrWhiteSpace( wmiInstanceId ) )
            {
                Logger.Error( "CacheMgr.getInstance() - Invalid wmi instance id." );
                return null;
            }

            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "getInstance", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.getInstance() - Failed to get cache info." );
                return null;
            }

            lock ( cacheLock )
            {
                BaseDataObject check;
                if ( cache.TryGetValue( wmiInstanceId, out check ) )
                {
                    // When confirmType is false, any type stored under the id is returned.
                    if ( confirmType )
                    {
                        if ( instanceIsType( type, check ) )
                        {
                            return check;
                        }
                        Logger.Error( "CacheMgr.getInstance() - The instance with instance id = \"{0}\" is not a {1}. " +
                                      "It's type is {2}.", wmiInstanceId, type.toString(), check.GetType().ToString() );
                        return null;
                    }
                    return check;
                }
                Logger.Error( "CacheMgr.getInstance() - Failed to find instance for id = \"{0}\".", wmiInstanceId );
                return null;
            }
        }

        /// <summary>
        /// Gets the device type instance having a particular panel id and device id, if it exists in the cache. For panels
        /// (which are not devices) and input devices, (which are a subtype of devices) use this function with a zero
        /// device id.
        /// </summary>
        /// <param name="panelId">
        /// The LS identifier that uniquely identifies the panel to which the the device is wired.
        /// </param>
        /// <param name="deviceId">
        /// The LS identifier that uniquely identifies the device type instance relative to the panel to which it is wired.
        /// </param>
        /// <param name="inputDeviceId">
        /// The LS identifier that uniquely identifies an input type instance relative to the device to which it is wired
        /// or to which it is a constituent part. Set to zero if not an input device type.
        /// </param>
        /// <returns>
        /// A instance of the specified type having the specified panel and device ids; else null if the instance
        /// is not found.
        /// </returns>
        private BaseDataObject getInstance( int panelId, int deviceId, int inputDeviceId )
        {
            string wmiInstanceId = null;

            // m_InstanceIdInfo serves as the lock for all three id maps and for the shared probe
            // objects m_InstanceIdInfo, m_InstanceIdProbe and m_DeviceIdKey.
            lock ( m_InstanceIdInfo )
            {
                m_DeviceIdKey.PanelId = panelId;
                m_DeviceIdKey.DeviceId = deviceId;
                m_DeviceIdKey.InputDeviceId = inputDeviceId;
                // An entry that is present but blank is treated the same as a missing one.
                if ( !m_DeviceIdCache.TryGetValue( m_DeviceIdKey, out wmiInstanceId ) ||
                        string.IsNullOrWhiteSpace( wmiInstanceId ) )
                {
                    // inputDeviceId is not included in this log message, so inputs on the same
                    // device produce identical lines.
                    Logger.Error( "CacheMgr.getInstance( int, int ) - No wmi instance id for panelId = {0}, deviceId = {1}.",
                            panelId, deviceId );
                    return null;
                }
            }

            // The type check is skipped because device keys can point at readers, inputs, outputs
            // and modules, not only panels. Panel is passed only to select the device cache.
            return getInstance( TCacheInstanceType.Panel, wmiInstanceId, false );
        }

        /// <summary>
        /// Gets the instance of the specified type having a particular badge number, if a credential holder having said
        /// badge exists in the credential holder credential cache.
        /// </summary>
        /// <param name="badgeId">
        /// The badge number of a credential holder's badge.
        /// </param>
        /// <returns>
        /// An instance of the specified type having the specified badge number; else null if a credential holder is
        /// not found in the cache.
        /// </returns>
        private CredentialHolder getCredHolderInstance( long badgeId )
        {
            string wmiInstanceId = null;

            lock ( m_InstanceIdInfo )
            {
                if ( !m_BadgeIdCache.TryGetValue( badgeId, out wmiInstanceId ) ||
                        string.IsNullOrWhiteSpace( wmiInstanceId ) )
                {
                    Logger.Trace( "CacheMgr.getCredHolderInstance( ) - No wmi instance id for badgeId = {0}.", badgeId );
                    return null;
                }
            }

            // If the mapped id is no longer in the cache, or is not a CredentialHolder, the result
            // is null.
            return getInstance( TCacheInstanceType.CredentialHolder, wmiInstanceId ) as CredentialHolder;
        }

        /// <summary>
        /// Replaces all instances in the cache of the specified type with a new set of instances of the same type.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances a a new set of instances of the specified type.
        /// </param>
        /// <param name="saveChanges">Save all cache changes to disk before returning?</param>
        /// <returns>True if the refresh was successful.</returns>
        private bool internalRefreshInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveChanges )
        {
            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "refreshInstances", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.refreshInstances() - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                // This runs inside cacheLock, and the nested calls take the same lock again. That
                // works because Monitor locks are reentrant on the same thread.
                if ( !removeInstances( type, false ) )
                {
                    Logger.Error( "CacheMgr.refreshInstances() - Failed to remove existing instances of type {0}.",
                            type.toString() );
                    return false;
                }

                // Saving happens even when some additions failed, so the file reflects the partial
                // refresh.
                bool b = internalAddOrUpdateInstances( type, instances, false );
                // This saves the whole file for the cache, not just instances of this type.
                if ( saveChanges && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.refreshInstances() - Failed to save changes to cache." );
                }

                if ( !b )
                {
                    Logger.Error( "CacheMgr.refreshInstances() - Failed to add new instances of type {0}.", type.toString() );
                }

                return b;
            }
        }

        /// <summary>
        /// Adds or updates a list of instances to/in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances to be added.
        /// </param>
        /// <param name="saveChanges">Save the cache changes to disk?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool internalAddOrUpdateInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveChanges )
        {
            if ( null == instances )
            {
                return true;
            }

            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "addOrUpdateInstances", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.addOrUpdateInstances() - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                // This check repeats the null guard above, so it always holds at this point.
                if ( instances != null )
                {
                    foreach ( var instance in instances )
                    {
                        if ( null == instance )
                        {
                            Logger.Error( "CacheMgr.addOrUpdateInstances() - Null instance. Will continue with next instance." );
                            continue;
                        }
                        if ( instanceIsType( type, instance ) )
                        {
                            // Failures for individual instances are logged and skipped. The method
                            // still returns true, so the result does not mean every instance was
                            // added.
                            if ( !addOrUpdateInstanceInCache( "addOrUpdateInstances", type, instance, cache ) )
                            {
                                Logger.Error( "CacheMgr.addOrUpdateInstances() - Failed to add instance with id = \"{0}\" " +
                                        "to cache. Will continue with other instances.", instance.InstanceId );
                            }
                        }
                        else
                        {
                            Logger.Error( "CacheMgr.addOrUpdateInstances() - The instance with id = \"{0}\" is not a {1}. " +
                                          "It's type is {2}. Will not add this instance to cache.",
                                    instance.InstanceId, type.toString(), instance.GetType().ToString() );
                        }
                    }
                }

                if ( saveChanges && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.addOrUpdateInstances() - Failed to save changes to cache." );
                }
                // true is returned even when the save failed. Only the log records the save error.
                return true;
            }
        }

        /// <summary>
        /// Adds or updates an instances to/in the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be added/updated.
        /// </param>
        /// <param name="saveChanges">Save the cache changes to disk?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool internalAddOrUpdateInstance( TCacheInstanceType type, BaseDataObject instance, bool saveChanges )
        {
            if ( null == instance )
            {
                return true;
            }

            if ( !instanceIsType( type, instance ) )
            {
                Logger.Error( "CacheMgr.internalAddOrUpdateInstance() - The instance is not a {0}. It's type is {1}.", type.toString(),
                        instance.GetType().ToString() );
                return false;
            }

            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "internalAddOrUpdateInstance", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.internalAddOrUpdateInstance() - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                if ( !addOrUpdateInstanceInCache( "internalAddOrUpdateInstance", type, instance, cache ) )
                {
                    Logger.Error( "CacheMgr.internalAddOrUpdateInstance() - Failed to add instance with id = \"{0}\" to cache.",
                            instance.InstanceId );
                    return false;
                }

                if ( saveChanges && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.internalAddOrUpdateInstance() - Failed to save changes to cache." );
                }
                return true;
            }
        }

        /// <summary>
        /// Adds an instances to the cache.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be added.
        /// </param>
        /// <param name="cache">The cache to which the instance will be added.</param>
        /// <param name="updateParent">Update the parent instance maintained by the cache?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool addOrUpdateInstanceInCache( string fnName, TCacheInstanceType type, BaseDataObject instance,
                Dictionary<string, BaseDataObject> cache, bool updateParent = true )
        {
            // The add or update decision is made before the parent lookup, because an update
            // requires an existing parent while an add tolerates having none.
            bool adding = !cache.ContainsKey( instance.InstanceId );
            if ( !adding )
            {
                Logger.Trace( "CacheMgr.{0}() - Replacing instance \"{1}\" in cache.", fnName, instance.InstanceId );
            }
            else
            {
                Logger.Trace( "CacheMgr.{0}() - Adding instance \"{1}\" to cache.", fnName, instance.InstanceId );
            }

            TCacheInstanceType typeParent;
            BaseDataObject instanceParent = null;
            // Children are always passed false here, so getParent is reached only for top-level
            // types and Reader.
            if ( updateParent )
            {
                // A failed parent lookup is only an error for an update. When adding, the parent
                // stays null and addUpdateRemoveInstanceFromParent returns true for an Add with a
                // null parent.
                if ( !getParent( cache, type, instance, out typeParent, out instanceParent ) || ( null == instanceParent ) )
                {
                    if ( !adding )
                    {
                        Logger.Error( "CacheMgr.{0}() - Failed to find parent of instance with id = \"{1}\".", fnName,
                                instance.InstanceId );
                        return false;
                    }
                }

                // Top-level types return themselves as their own parent, and
                // addUpdateRemoveInstanceFromParent returns early when the instance equals the
                // parent.
                if ( !addUpdateRemoveInstanceFromParent( adding ? TOperation.Add : TOperation.Update, type, instance, typeParent,
                        instanceParent ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to update parent of instance with id = \"{1}\".", fnName,
                            instance.InstanceId );
                    return false;
                }
            }

            // The old entry is removed before the new one is stored. This unmaps the old ids and
            // drops the old child entries, so children dropped by the update do not linger in the
            // cache.
            if ( !adding && !removeInstanceFromCache( fnName, type, cache[ instance.InstanceId ], cache ) )
            {
                Logger.Warn( "CacheMgr.{0}() - Failed to remove existing instance with id = \"{1}\" before updating it. " +
                             "This could leave instances in the cache that don't physically exist.",
                        fnName, instance.InstanceId );
            }

            // The entry is stored before the children are handled, so a child whose parent lookup
            // searches the cache can find it.
            cache[ instance.InstanceId ] = instance;
            mapInstanceId( instance );

            // Children are added with updateParent false, because they already sit inside this
            // object's collections. Adding them to the parent again would duplicate list entries.
            if ( instance is CredentialHolder )
            {
                if ( !handleConstituentPartsOfCredentialHolder( fnName, ( CredentialHolder )instance, cache, true ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of credential holder with id = \"{1}\".",
                            fnName, instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is Door )
            {
                if ( !handleConstituentPartsOfDoor( fnName, ( Door )instance, cache, true ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of door with id = \"{1}\".", fnName,
                            instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is IoControlModule )
            {
                if ( !handleConstituentPartsOfIoControlModule( fnName, ( IoControlModule )instance, cache, true ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of I/O control module with id = \"{1}\".",
                            fnName, instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is Reader )
            {
                if ( !handleConstituentPartsOfReader( fnName, ( Reader )instance, cache, true ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of reader with id = \"{1}\".", fnName,
                            instance.InstanceId );
                    return false;
                }
            }

            /* NOTE: Nothing to do in other cases. */

            return true;
        }

        /// <summary>
        /// Removes all instances of the specified type from the cache.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="saveChanges">
        /// Save changes to disk?
        /// </param>
        private bool removeInstances( TCacheInstanceType type, bool saveChanges )
        {
            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "removeInstances( type )", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.removeInstances( type ) - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                List<BaseDataObject> toDelete = new List<BaseDataObject>();
                // Matches are collected first, because removing during enumeration would
                // invalidate the dictionary enumerator.
                foreach ( KeyValuePair<string, BaseDataObject> kvp in cache )
                {
                    if ( null == kvp.Value )
                    {
                        Logger.Warn( "CacheMgr.removeInstances( type ) - Null instance in cache. Will continue with next instance." );
                        continue;
                    }
                    if ( instanceIsType( type, kvp.Value ) )
                    {
                        toDelete.Add( kvp.Value );
                    }
                }

                foreach ( var instance in toDelete )
                {
                    if ( !removeInstanceFromCache( "removeInstances( type )", type, instance, cache ) )
                    {
                        // The first failure stops removal and skips the save, so earlier removals
                        // stay only in memory.
                        return false;
                    }
                }

                if ( saveChanges && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.removeInstances( type ) - Failed to save changes to cache." );
                }
                return true;
            }
        }

        /// <summary>
        /// Removes instances of the specified type from the cache that match the instances in the specified list.
        /// </summary>
        /// <param name="type">
        /// The cache instance type. One of TCacheInstanceType.
        /// </param>
        /// <param name="instances">
        /// A list of instances to be removed. Only instances in the list that match instances of the specified type in
        /// the cache are removed.
        /// </param>
        /// <param name="saveChanges">Save changes to disk?</param>
        /// <param name="failIfRemovalFails">Quit if removal of an instance in the specified list fails?</param>
        /// <returns>True if and only if the cache is working and is not empty.</returns>
        private bool removeInstances( TCacheInstanceType type, IEnumerable<BaseDataObject> instances, bool saveChanges,
                bool failIfRemovalFails = true )
        {
            if ( null == instances )
            {
                return true;
            }

            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "removeInstances", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.removeInstances() - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                bool removedOne = false;
                bool removedSome = false;

                foreach ( var instance in instances )
                {
                    if ( null == instance )
                    {
                        Logger.Warn( "CacheMgr.removeInstances() - Null instance in list. Will continue with next instance." );
                        continue;
                    }
                    if ( instanceIsType( type, instance ) )
                    {
                        // removeInstanceFromCache returns true for ids that are absent, so removedSome is
                        // also set for instances that were never cached.
                        removedOne = removeInstanceFromCache( "removeInstances", type, instance, cache );
                        removedSome |= removedOne;
                        if ( !removedOne && failIfRemovalFails )
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Error( "CacheMgr.removeInstances() - The instance with id = \"{0}\" is not a {1}. " +
                                      "It's type is {2}. Will not remove this instance from the cache.",
                                instance.InstanceId, type.toString(), instance.GetType().ToString() );
                    }
                }

                // With nothing removed, the disk write is skipped.
                if ( saveChanges && removedSome && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.removeInstances() - Failed to save changes to cache." );
                }
                return true;
            }
        }

        /// <summary>
        /// Identifies the cache instance in the cache that is of the specified type and that matches the specified instance.
        /// </summary>
        /// <param name="type">
        /// The cache instance type of the instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// The instance to be removed.
        /// </param>
        /// <param name="saveChanges">Save changes to disk?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool removeInstance( TCacheInstanceType type, BaseDataObject instance, bool saveChanges )
        {
            if ( null == instance )
            {
                return true;
            }

            if ( !instanceIsType( type, instance ) )
            {
                Logger.Error( "CacheMgr.removeInstance() - The instance is not a {0}. It's type is {1}.",
                        type.toString(), instance.GetType().ToString() );
                return false;
            }

            object cacheLock = null;
            WaitHandle cacheAvailEvent = null;
            Dictionary<string, BaseDataObject> cache = null;

            if ( !getCacheInfoForType( "removeInstance", type, out cacheLock, out cacheAvailEvent, out cache ) )
            {
                Logger.Error( "CacheMgr.removeInstance() - Failed to get cache info." );
                return false;
            }

            lock ( cacheLock )
            {
                if ( !removeInstanceFromCache( "removeInstance", type, instance, cache ) )
                {
                    return false;
                }

                if ( saveChanges && !saveCache( type, cacheLock, cacheAvailEvent, cache ) )
                {
                    Logger.Error( "CacheMgr.removeInstance() - Failed to save changes to cache." );
                }
                return true;
            }
        }

        /// <summary>
        /// Removes the cache instance (that is of the specified type and that matches the specified instance) from the cache.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="type">
        /// The cache instance type of the instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be removed. Only instances in the that match the specified instance are removed from the
        /// cache.
        /// </param>
        /// <param name="cache">The cache from which the instance will be removed.</param>
        /// <param name="updateParent">Update the parent instance maintained by the cache?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool removeInstanceFromCache( string fnName, TCacheInstanceType type, BaseDataObject instance,
                Dictionary<string, BaseDataObject> cache, bool updateParent = true )
        {
            // A missing entry counts as removed, so callers can remove repeatedly without failing.
            if ( !cache.ContainsKey( instance.InstanceId ) )
            {
                return true;
            }
            Logger.Trace( "CacheMgr.{0}() - Removing instance \"{1}\" from cache.", fnName, instance.InstanceId );

            // After ContainsKey succeeds this Remove cannot return false while the cache lock is
            // held.
            if ( !cache.Remove( instance.InstanceId ) )
            {
                Logger.Error( "CacheMgr.{0}() - Failed to remove instance with id = \"{1}\" from cache.",
                        fnName, instance.InstanceId );
                return false;
            }
            unmapInstanceId( instance );

            // Children are removed through the object being passed in, not the cached copy, so the
            // children it lists are the ones removed.
            if ( instance is CredentialHolder )
            {
                if ( !handleConstituentPartsOfCredentialHolder( fnName, ( CredentialHolder )instance, cache, false ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of credential holder with id = \"{1}\".",
                            fnName, instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is Door )
            {
                if ( !handleConstituentPartsOfDoor( fnName, ( Door )instance, cache, false ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of door with id = \"{1}\".", fnName,
                            instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is IoControlModule )
            {
                if ( !handleConstituentPartsOfIoControlModule( fnName, ( IoControlModule )instance, cache, false ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of I/O control module with id = \"{1}\".",
                            fnName, instance.InstanceId );
                    return false;
                }
            }
            else if ( instance is Reader )
            {
                if ( !handleConstituentPartsOfReader( fnName, ( Reader )instance, cache, false ) )
                {
                    Logger.Error( "CacheMgr.{0}() - Failed to add constituent parts of reader with id = \"{1}\".", fnName,
                            instance.InstanceId );
                    return false;
                }
            }

            /* NOTE: Nothing to do in other cases. */

            return true;
        }

        /// <summary>
        /// Handles constituent parts of a credential holder.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="instance">The credential holder.</param>
        /// <param name="cache">The cache from which the instance will be removed.</param>
        /// <param name="adding">Adding (true) or removing (false) the credential holder?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool handleConstituentPartsOfCredentialHolder( string fnName, CredentialHolder instance,
                Dictionary<string, BaseDataObject> cache, bool adding )
        {
            // The steps run in order: card holder, picture, then badges. The first failure stops
            // the later steps and is returned.
            bool b = true;

            if ( null != instance.CardHolder )
            {
                if ( adding )
                {
                    b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.CardHolder, instance.CardHolder, cache, false );
                }
                else
                {
                    b = removeInstanceFromCache( fnName, TCacheInstanceType.CardHolder, instance.CardHolder, cache, false );
                }

                if ( !b )
                {
                    Logger.Error( "CacheMgr.handleConstituentPartsOfCredentialHolder() - Failed to {0} card holder for " +
                                  "credential holder with id = \"{1}\".", adding ? "add" : "remove", instance.InstanceId );
                }
            }

            if ( b && ( null != instance.Picture ) )
            {
                if ( adding )
                {
                    b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Picture, instance.Picture, cache, false );
                }
                else
                {
                    b = removeInstanceFromCache( fnName, TCacheInstanceType.Picture, instance.Picture, cache, false );
                }

                if ( !b )
                {
                    Logger.Error( "CacheMgr.handleConstituentPartsOfCredentialHolder() - Failed to {0} picture for " +
                                  "credential holder with id = \"{1}\".", adding ? "add" : "remove", instance.InstanceId );
                }
            }

            if ( b && ( null != instance.Badges ) )
            {
                foreach ( Badge badge in instance.Badges )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Badge, badge, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Badge, badge, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfCredentialHolder() - Failed to {0} badge with id = \"{1}\" " +
                                      "for credential holder with id = \"{2}\".",
                                adding ? "add" : "remove", badge.InstanceId, instance.InstanceId );
                        // The loop stops at the first failing badge. Badges before it stay added
                        // or removed.
                        break;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Handle the constituent parts of a door.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="instance">The door.</param>
        /// <param name="cache">The cache from which the instance will be removed.</param>
        /// <param name="adding">Adding (true) or removing (false) the door?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool handleConstituentPartsOfDoor( string fnName, Door instance, Dictionary<string, BaseDataObject> cache,
                bool adding )
        {
            bool b = true;

            if ( null != instance.Readers )
            {
                foreach ( Reader reader in instance.Readers )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Reader, reader, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Reader, reader, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfDoor() - Failed to add reader with id = \"{0}\" for " +
                                      "door with id = \"{1}\".", reader.InstanceId, instance.InstanceId );
                        break;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Adds the constituent parts of an I/O control module.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="instance">The I/O control module.</param>
        /// <param name="cache">The cache from which the instance will be removed.</param>
        /// <param name="adding">Adding (true) or removing (false) the I/O control module?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool handleConstituentPartsOfIoControlModule( string fnName, IoControlModule instance,
                Dictionary<string, BaseDataObject> cache, bool adding )
        {
            bool b = true;

            if ( null != instance.Inputs )
            {
                foreach ( Input input in instance.Inputs )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Input, input, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Input, input, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfIoControlModule() - Failed to add input with id = \"{0}\" " +
                                      "for I/O control module with id = \"{1}\".", input.InstanceId, instance.InstanceId );
                        break;
                    }
                }
            }

            // The result of the inputs loop is overwritten here, so only a failure in the outputs
            // loop reaches the caller. Outputs are processed even after an input fails.
            if ( null != instance.Outputs )
            {
                foreach ( Output output in instance.Outputs )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Output, output, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Output, output, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfIoControlModule() - Failed to add output with id = \"{0}\" " +
                                      "for I/O control module with id = \"{1}\".", output.InstanceId, instance.InstanceId );
                        break;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Adds the constituent parts of an reader.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="instance">The reader.</param>
        /// <param name="cache">The cache from which the instance will be removed.</param>
        /// <param name="adding">Adding (true) or removing (false) the reader?</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool handleConstituentPartsOfReader( string fnName, Reader instance,
                Dictionary<string, BaseDataObject> cache, bool adding )
        {
            bool b = true;

            if ( null != instance.AuxInputs )
            {
                foreach ( Input input in instance.AuxInputs )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Input, input, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Input, input, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfReader() - Failed to add input with id = \"{0}\" " +
                                      "for Reader with id = \"{1}\".", input.InstanceId, instance.InstanceId );
                        break;
                    }
                }
            }

            // As with I/O modules, aux outputs run regardless of the aux-input result, and their
            // result is the one returned.
            if ( null != instance.AuxOutputs )
            {
                foreach ( Output output in instance.AuxOutputs )
                {
                    if ( adding )
                    {
                        b = addOrUpdateInstanceInCache( fnName, TCacheInstanceType.Output, output, cache, false );
                    }
                    else
                    {
                        b = removeInstanceFromCache( fnName, TCacheInstanceType.Output, output, cache, false );
                    }

                    if ( !b )
                    {
                        Logger.Error( "CacheMgr.handleConstituentPartsOfReader() - Failed to add output with id = \"{0}\" " +
                                      "for Reader with id = \"{1}\".", output.InstanceId, instance.InstanceId );
                        break;
                    }
                }
            }

            return b;
        }

        /// <summary>
        /// Clears (either the credential holder or device) cache.
        /// </summary>
        /// <param name="lockObj">The class-based cache lock object for the cache that is to be cleared.</param>
        /// <param name="cache">The cache that is to be cleared.</param>
        /// <returns>True if and only if the specific cache was cleared.</returns>
        private bool clearCache( object lockObj, ref Dictionary<string, BaseDataObject> cache )
        {
            if ( null == lockObj )
            {
                Logger.Error( "CacheMgr.clearCache() - Invalid args." );
                return false;
            }

            // A cache that has never loaded, or that a failed load left empty, has nothing to clear,
            // and that counts as success.
            if ( null == cache || 0 == cache.Count )
            {
                return true;
            }

            lock ( lockObj )
            {
                // The cache is identified by reference. Any dictionary other than the two member
                // caches is rejected.
                if ( cache == m_CredHolderCache )
                {
                    // Parents are removed first, and their removal also removes their children.
                    // The later passes then mostly find nothing left.
                    if ( !removeInstances( TCacheInstanceType.CredentialHolder, false ) ||
                            !removeInstances( TCacheInstanceType.CardHolder, false ) ||
                            !removeInstances( TCacheInstanceType.Picture, false ) ||
                            !removeInstances( TCacheInstanceType.Badge, false ) )
                    {
                        Logger.Error( "CacheMgr.clearCache() - Failed to clear the credential holder cache." );
                        return false;
                    }
                    // Entries of types that are not listed, or that sit under keys no parent
                    // lists, would remain, so they are cleared as a last resort. This Clear does
                    // not unmap their ids.
                    if ( 0 != m_CredHolderCache.Count )
                    {
                        Logger.Error( "CacheMgr.clearCache() - Had remaining entries in credential holder cache after clearing. " +
                                      "Will forcefully clear those entries." );
                        m_CredHolderCache.Clear();
                    }
                }
                else if ( cache == m_DeviceCache )
                {
                    // Only Panel, Door, IoControlModule, Reader, Input and Output are removed by
                    // type here. Anything else is caught by the Clear below.
                    if ( !removeInstances( TCacheInstanceType.Panel, false ) ||
                            !removeInstances( TCacheInstanceType.Door, false ) ||
                            !removeInstances( TCacheInstanceType.IoControlModule, false ) ||
                            !removeInstances( TCacheInstanceType.Reader, false ) ||
                            !removeInstances( TCacheInstanceType.Input, false ) ||
                            !removeInstances( TCacheInstanceType.Output, false ) )
                    {
                        Logger.Error( "CacheMgr.clearCache() - Failed to clear the device cache." );
                        return false;
                    }
                    if ( 0 != m_DeviceCache.Count )
                    {
                        Logger.Error( "CacheMgr.clearCache() - Had remaining entries in device cache after clearing. " +
                                      "Will forcefully clear those entries." );
                        m_DeviceCache.Clear();
                    }
                }
                else
                {
                    Logger.Error( "CacheMgr.clearCache() - Unexpected cache." );
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads (either the credential holder or device) cache into memory.
        /// </summary>
        /// <param name="cacheFile">The name of the file containing the cache instances that is to be loaded.</param>
        /// <param name="lockObj">The class-based cache lock object for the cache that is to be loaded.</param>
        /// <param name="cacheAvailEvent">The class-based cache event to be signalled when the cache load has completed.</param>
        /// <param name="cache">The cache of class-based instances that is to be loaded.</param>
        /// <returns>True if the cache load was successful.</returns>
        private bool loadCache( string cacheFile, object lockObj, ManualResetEvent cacheAvailEvent,
                ref Dictionary<string, BaseDataObject> cache )
        {
            if ( string.IsNullOrWhiteSpace( cacheFile ) )
            {
                Logger.Error( "CacheMgr.loadCache() - Invalid cache file name." );
                return false;
            }

            if ( null == lockObj )
            {
                Logger.Error( "CacheMgr.loadCache() - Null lock object." );
                return false;
            }

            if ( null == cacheAvailEvent )
            {
                Logger.Error( "CacheMgr.loadCache() - Null cache event." );
                return false;
            }

            DateTime start = DateTime.Now;

            string filepath = Path.Combine( m_RootPath, DIR_CACHE, cacheFile );

            lock ( lockObj )
            {
                // Reinitialize cached entities.
                if ( !clearCache( lockObj, ref cache ) )
                {
                    Logger.Error( "CacheMgr.loadCache() - Failed to clear the cache." );
                    return false;
                }
                // From this point, readers and writers of this cache get "not available" until the
                // load completes.
                cacheAvailEvent.Reset();

                FileInfo fileInformation = new FileInfo( filepath );
                // A missing or zero-length file gives an empty, available cache rather than a
                // failure.
                if ( !fileInformation.Exists || 0 == fileInformation.Length )
                {
                    if ( null == cache )
                    {
                        cache = new Dictionary<string, BaseDataObject>();
                    }
                    cacheAvailEvent.Set();

                    DateTime done = DateTime.Now;
                    Logger.Info( "CacheMgr.loadCache() - Time to load empty \"{0}\" cache = {1} (ms).",
                            cacheFile, done.Subtract( start ).TotalMilliseconds );
                    return true;
                }

                // The root is List<object>. Each element's concrete DTO type comes from the
                // embedded type name through the binder.
                List<object> dtos = ReadJsonData<List<object>>( filepath );
                if ( null != dtos )
                {
                    // addOrUpdateInstanceInCache already maps ids as it inserts, so the pass below finds
                    // the ids present and adds nothing new.
                    convertDtosToCachedEntities( dtos, ref cache );
                    mapInstanceIds( "loadCache", cache.Values );
                    // The event is signalled only after the whole file has been converted, so
                    // waiters never see a partly loaded cache.
                    cacheAvailEvent.Set();

                    DateTime done = DateTime.Now;
                    Logger.Info( "CacheMgr.loadCache() - Time to load \"{0}\" cache = {1} (ms).",
                            cacheFile, done.Subtract( start ).TotalMilliseconds );
                    return true;
                }
                else
                {
                    // After a read failure the event stays reset. Every operation on this cache
                    // then fails until a later load succeeds.
                    Logger.Error( "CacheMgr.loadCache() - Failed to read the data in cache file \"{0}\".", filepath );
                    return false;
                }
            }
        }

        /// <summary>
        /// Saves (either the credential holder or device) cache including its in-memory instance objects to disk.
        /// </summary>
        /// <param name="type">The cache instance type that determines which cache file is saved.</param>
        /// <param name="lockObj">The class-based cache lock object for the cache that is to be saved.</param>
        /// <param name="cacheAvailEvent">
        /// the class-based cache event that signals that the cache is available for operations.
        /// </param>
        /// <param name="cache">The cache of class-based instances that is to be saved.</param>
        /// <returns>True if and only if the specified cache was saved.</returns>
        private bool saveCache( TCacheInstanceType type, object lockObj, WaitHandle cacheAvailEvent,
                Dictionary<string, BaseDataObject> cache )
        {
            string cacheFile = getCacheFileForType( type );
            if ( string.IsNullOrWhiteSpace( cacheFile ) )
            {
                Logger.Error( "CacheMgr.saveCache() - Failed to get cache file for type = {0}.", type.toString() );
                return false;
            }
            return saveCache( cacheFile, lockObj, cacheAvailEvent, cache );
        }

        /// <summary>
        /// Saves (either the credential holder or device) cache including its in-memory instance objects to disk.
        /// </summary>
        /// <param name="cacheFile">The name of the file containing the cached instances that is to be saved.</param>
        /// <param name="lockObj">The class-based cache lock object for the cache that is to be saved.</param>
        /// <param name="cacheAvailEvent">
        /// the class-based cache event that signals that the cache is available for operations.
        /// </param>
        /// <param name="cache">The cache of class-based instances that is to be saved.</param>
        /// <returns>True if and only if the specified cache was saved.</returns>
        private bool saveCache( string cacheFile, object lockObj, WaitHandle cacheAvailEvent,
                Dictionary<string, BaseDataObject> cache )
        {
            if ( string.IsNullOrWhiteSpace( cacheFile ) )
            {
                Logger.Error( "CacheMgr.saveCache() - Invalid cache file name." );
                return false;
            }

            if ( null == lockObj )
            {
                Logger.Error( "CacheMgr.saveCache() - Null lock object." );
                return false;
            }

            if ( null == cacheAvailEvent )
            {
                Logger.Error( "CacheMgr.saveCache() - Null cache event." );
                return false;
            }

            if ( null == cache )
            {
                Logger.Error( "CacheMgr.saveCache() - Null cache." );
                return false;
            }

            DateTime start = DateTime.Now;

            string cachePath = Path.Combine( m_RootPath, DIR_CACHE );
            string filepath = Path.Combine( cachePath, cacheFile );

            try
            {
                // The directory is created on every save, because the constructor creates only the
                // root and not the cache subfolder.
                Directory.CreateDirectory( cachePath );
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "CacheMgr.saveCache() - Failed to create cache directory \"{0}\".", cachePath );
                return false;
            }

            lock ( lockObj )
            {
                // This refuses to save while a load is in progress or after one failed, so an
                // empty or partial in-memory cache does not overwrite the file.
                if ( !Utils.isSignalled(cacheAvailEvent) )
                {
                    Logger.Error( "CacheMgr.saveCache() - Called before the cache was available." );
                    return false;
                }

                try
                {
                    List<object> dtos = convertCachedEntitiesToDtos( cache );
                    if ( WriteJsonData( filepath, dtos ) )
                    {
                        DateTime done = DateTime.Now;
                        Logger.Info( "CacheMgr.saveCache() - Time to save \"{0}\" cache = {1} (ms).",
                                cacheFile, done.Subtract( start ).TotalMilliseconds );
                        return true;
                    }
                    Logger.Error( "CacheMgr.saveCache() - Failed to save cache to disk." );
                    return false;
                }
                catch ( Exception ex )
                {
                    Logger.Error( ex, "CacheMgr.saveCache() - Failed to save cache to disk." );
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads json data from disk into memory as new object(s).
        /// </summary>
        /// <typeparam name="T">Will be your own object.</typeparam>
        /// <param name="strFilename">Path and/or file name of json (data) file</param>
        /// <returns>The deserialized data; else null if the operation failed.</returns>
        private T ReadJsonData<T>( string strFilename ) where T : class
        {
            T data = null;
            try
            {
                FileInfo file = new FileInfo( strFilename );

                if ( file.Exists )
                {
                    JsonSerializerSettings serializationSettings = new JsonSerializerSettings();
                    serializationSettings.TypeNameHandling = TypeNameHandling.Objects;
                    serializationSettings.Formatting = Formatting.Indented;
                    // The full assembly style is set only when reading. On write the binder sets
                    // the assembly name to null, so only full type names are stored.
                    serializationSettings.TypeNameAssemblyFormat = FormatterAssemblyStyle.Full;
                    serializationSettings.Binder = m_SerializationBinder;

                    data = JsonConvert.DeserializeObject<T>( File.ReadAllText( strFilename ), serializationSettings );
                }
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "CacheMgr.ReadJsonData() - Failed to read json data." );

                data = null;
            }
            return data;
        }

        /// <summary>
        /// Writes specified instance as json object to disk.
        /// </summary>
        /// <typeparam name="T">Will be your own object.</typeparam>
        /// <param name="strFilename">Path and/or file name of json (data) file in which to write the value.</param>
        /// <param name="instance">Instance of a object of your own design to write.</param>
        /// <returns>True if operation was successful.</returns>
        private bool WriteJsonData<T>( string strFilename, T instance ) where T : class
        {
            try
            {
                // FileMode.Create truncates the existing file before the new content is written. A
                // failure during serialization can therefore leave the file empty or cut short.
                using ( FileStream fs = File.Open( strFilename, FileMode.Create, FileAccess.Write, FileShare.Read ) )
                {
                    using ( StreamWriter sw = new StreamWriter( fs ) )
                    {
                        JsonSerializerSettings serializationSettings = new JsonSerializerSettings();
                        // Type names are written per object, so a heterogeneous List<object> can
                        // be read back. The read side must use the same binder.
                        serializationSettings.TypeNameHandling = TypeNameHandling.Objects;
                        serializationSettings.Formatting = Formatting.Indented;
                        serializationSettings.Binder = m_SerializationBinder;

                        sw.WriteLine( JsonConvert.SerializeObject( instance, serializationSettings ) );
                        sw.Close();
                    }
                }
                return true;
            }
            catch ( Exception ex )
            {
                Logger.Error( ex, "CacheMgr.WriteJsonData() - Failed to write json data." );

                return false;
            }
        }

        /// <summary>
        /// Applies AutoMapper to convert cached enitities to serializable Dtos.
        /// </summary>
        /// <param name="cachedEntities">The cached entities to convert.</param>
        /// <returns>The list of dtos; else null if the arguments are invalid.</returns>
        private List<object> convertCachedEntitiesToDtos( Dictionary<string, BaseDataObject> cachedEntities )
        {
            if ( null == cachedEntities )
            {
                Logger.Error( "CacheMgr.convertCachedEntitiesToDtos() - Invalid args." );
                return null;
            }

            List<object> dtos = new List<object>();

            object dto = null;
            foreach ( KeyValuePair<string, BaseDataObject> kvp in cachedEntities )
            {
                dto = null;
                // Only top-level types are written. Children travel inside their parent's DTO and
                // are restored when the parent is re-added.
                if ( kvp.Value is CredentialHolder )
                {
                    dto = Mapper.Map<CredentialHolderDto>( kvp.Value as CredentialHolder );
                }
                else if ( kvp.Value is Panel )
                {
                    dto = Mapper.Map<PanelDto>( kvp.Value as Panel );
                }
                else if ( kvp.Value is Door )
                {
                    dto = Mapper.Map<DoorDto>( kvp.Value as Door );
                }
                else if ( kvp.Value is IoControlModule )
                {
                    dto = Mapper.Map<IoControlModuleDto>( kvp.Value as IoControlModule );
                }
                else
                {
                    /*
                     * This is expected. The credential holders' dependent parts and the door/IO module child object
                     * will be mapped in valid dtos.
                     */
                    if ( Logger.IsDebugEnabled &&
                         !( kvp.Value is CardHolder ) &&
                         !( kvp.Value is Badge ) &&
                         !( kvp.Value is Picture ) &&
                         !( kvp.Value is Reader ) &&
                         !( kvp.Value is Input ) &&
                         !( kvp.Value is Output )
                       )
                    {
                        Logger.Error( "CacheMgr.convertCachedEntitiesToDtos() - Unexpected instance of type = \"{0}\" with id = " +
                                      "\"{1}\". The instance will not be converted.",
                                kvp.Value.GetType().ToString(), kvp.Value.InstanceId );
                    }
                    continue;
                }

                if ( null != dto )
                {
                    dtos.Add( dto );
                }
            }

            return dtos;
        }

        /// <summary>
        /// Applies AutoMapper to convert Dtos to cachable enitities and adds them to the cache.
        /// </summary>
        /// <param name="dtos">The dtos to convert.</param>
        /// <param name="cache">The cache to which the converted entities are added.</param>
        private void convertDtosToCachedEntities( List<object> dtos, ref Dictionary<string, BaseDataObject> cache )
        {
            if ( null == dtos )
            {
                Logger.Error( "CacheMgr.convertDtosToCachedEntities() - Invalid args." );
                return;
            }
            if ( null == cache )
            {
                cache = new Dictionary<string, BaseDataObject>();
            }

            // This default only matters before the first recognized DTO, and unrecognized DTOs
            // skip the loop body anyway.
            TCacheInstanceType type = TCacheInstanceType.CredentialHolder;

            BaseDataObject instance = null;
            foreach ( object dto in dtos )
            {
                instance = null;
                if ( dto is CredentialHolderDto )
                {
                    type = TCacheInstanceType.CredentialHolder;
                    instance = Mapper.Map<CredentialHolder>( dto as CredentialHolderDto );
                }
                else if ( dto is PanelDto )
                {
                    type = TCacheInstanceType.Panel;
                    instance = Mapper.Map<Panel>( dto as PanelDto );
                }
                else if ( dto is DoorDto )
                {
                    type = TCacheInstanceType.Door;
                    instance = Mapper.Map<Door>( dto as DoorDto );
                }
                else if ( dto is IoControlModuleDto )
                {
                    type = TCacheInstanceType.IoControlModule;
                    instance = Mapper.Map<IoControlModule>( dto as IoControlModuleDto );
                }
                else
                {
                    Logger.Error( "CacheMgr.convertDtosToCachedEntities() - Unexpected dto of type = \"{0}\". The dto " +
                                  "will not be converted.", dto.GetType().ToString() );
                    continue;
                }

                if ( null != instance )
                {
                    // This is called while the event is reset and the cache lock is held. It works
                    // directly on the dictionary and does not go through getCacheInfoForType.
                    if ( !addOrUpdateInstanceInCache( "convertDtosToCachedEntities", type, instance, cache ) )
                    {
                        Logger.Error( "CacheMgr.convertDtosToCachedEntities() - Failed to add/update instance = \"{0}\".",
                                instance.InstanceId );
                    }
                }
            }
        }

        /// <summary>
        /// Converts a ElrevexOnGuard vanilla (SDK) device (or device's constituent part) id to/into the corresponding Windows
        /// Management Infrastructure (WMI) device (or device's constituent part) id.
        /// </summary>
        /// <param name="fnName">
        /// The name of the calling function, used when logging errors.
        /// </param>
        /// <param name="vanillaInstanceId">
        /// The unique vanilla device ElrevexOnGuard SDK identifier.
        /// </param>
        /// <returns>
        /// The corresponding unique WMI device instance identifier; else null if the conversion failed. Note that if
        /// the vanilla device ElrevexOnGuard SDK identifier is a WMI device instance identifier then the very same input
        /// value is returned without any conversion.
        /// </returns>
        private string vanillaIdToWmiInstanceId( string fnName, string vanillaInstanceId )
        {
            if ( string.IsNullOrWhiteSpace( vanillaInstanceId ) )
            {
                Logger.Error( "{0}() - Invalid args.", fnName );
                return null;
            }

            // Ids containing '.', '\\', '/' or '|' are treated as WMI ids already and returned
            // unchanged. A vanilla id containing one of these would never be translated.
            if ( isWmiInstanceId( "vanillaIdToWmiInstanceId", vanillaInstanceId, false ) )
            {
                return vanillaInstanceId;
            }

            string instanceId = null;

            lock ( m_InstanceIdInfo )
            {
                m_InstanceIdInfo.instanceId = null;
                m_InstanceIdInfo.vanillaId = vanillaInstanceId;
                if ( !m_InstanceIdMap.ContainsKey( m_InstanceIdInfo ) )
                {
                    Logger.Error( "{0}() - Vanilla Id map does not contain a vanilla id key = \"{1}\".",
                            fnName, vanillaInstanceId );
                    return null;
                }

                // The value holds both ids, so its instanceId gives the WMI id for a vanilla-id
                // key.
                instanceId = m_InstanceIdMap[ m_InstanceIdInfo ].instanceId;
                if ( string.IsNullOrWhiteSpace( instanceId ) )
                {
                    Logger.Error( "{0}() - No WMI instance id for vanilla id key = {1}.", fnName, vanillaInstanceId );
                    return null;
                }
            }

            return instanceId;
        }

        /// <summary>
        /// Maps a set of instance ids (WMI vs. vanilla LS SDK) from the specified instances.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="dataObjects">A set of data objects.</param>
        private void mapInstanceIds( string fnName, IEnumerable<BaseDataObject> dataObjects )
        {
            if ( null == dataObjects )
            {
                return;
            }

            lock ( m_InstanceIdInfo )
            {
                foreach ( var dataObject in dataObjects )
                {
                    mapInstanceId( dataObject );
                }
            }
        }

        /// <summary>
        /// Unmaps a set of instance ids (WMI vs. vanilla LS SDK) from the specified instances.
        /// </summary>
        /// <param name="fnName">The calling function's name.</param>
        /// <param name="dataObjects">A set of data objects.</param>
        private void unmapInstanceIds( string fnName, IEnumerable<BaseDataObject> dataObjects )
        {
            if ( null == dataObjects )
            {
                return;
            }

            lock ( m_InstanceIdInfo )
            {
                foreach ( var dataObject in dataObjects )
                {
                    unmapInstanceId( dataObject );
                }
            }
        }

        /// <summary>
        /// Maps the vanilla device ElrevexOnGuard SDK identifier to the corresponding Windows Management Infrastructure (WMI)
        /// device instance identifier, for the specified model instance.
        /// </summary>
        /// <param name="dataObject">The device model instance (object having BaseDataObject as a base class).</param>
        private void mapInstanceId( BaseDataObject dataObject )
        {
            if ( null == dataObject )
            {
                return;
            }

            lock ( m_InstanceIdInfo )
            {
                // The shared probe object is reset before each use, because a stale field would
                // change both its hash and its equality.
                m_InstanceIdInfo.vanillaId = null;

                InstanceIdInfo idKey = null;
                InstanceIdInfo idPair = null;

                m_InstanceIdInfo.instanceId = null;
                m_InstanceIdInfo.vanillaId = dataObject.Id;
                bool mapContainsVanillaId = m_InstanceIdMap.ContainsKey( m_InstanceIdInfo );
                m_InstanceIdProbe.instanceId = dataObject.InstanceId;
                m_InstanceIdProbe.vanillaId = null;
                bool mapContainsInstanceId = m_InstanceIdMap.ContainsKey( m_InstanceIdProbe );

                // Only one of the two ids is already mapped, so the stored pair disagrees with
                // this object. It is logged and left as it is, because adding would create a
                // second key for the id that is already mapped.
                if ( ( mapContainsVanillaId || mapContainsInstanceId ) &&
                     mapContainsVanillaId != mapContainsInstanceId )
                {
                    logMismatchedIdsInMap( "mapInstanceId", mapContainsVanillaId, mapContainsInstanceId,
                            m_InstanceIdInfo, m_InstanceIdProbe );
                    return; /* NOTE: Not a fatal error at this point. */
                }

                // When both ids are already present the object counts as mapped, and the device
                // and badge maps are not touched either.
                if ( !mapContainsInstanceId )
                {
                    // One value object is shared by two keys, one holding only the vanilla id and
                    // one holding only the instance id, so either id finds the full pair.
                    idPair = new InstanceIdInfo( dataObject.Id, dataObject.InstanceId );

                    // This key holds only the vanilla id, which matches the probe shape used in
                    // vanillaIdToWmiInstanceId.
                    idKey = new InstanceIdInfo( dataObject.Id, null );
                    m_InstanceIdMap.Add( idKey, idPair );

                    // This key holds only the instance id, which matches the probe shape used in
                    // unmapInstanceId.
                    idKey = new InstanceIdInfo( null, dataObject.InstanceId );
                    m_InstanceIdMap.Add( idKey, idPair );

                    // Update device id map.
                    DeviceIdKey key = DeviceIdKey.fromInstance( dataObject );
                    if ( null != key )
                    {
                        try
                        {
                            // Dictionary.Add throws on a duplicate device key, for example a
                            // second reader with the same panel and reader ids. The exception is
                            // logged and the first mapping is kept.
                            m_DeviceIdCache.Add( key, dataObject.InstanceId );
                        }
                        catch ( Exception ex )
                        {
                            Logger.Error( ex, "CacheMgr.mapInstanceId() - Failed to add device to device id cache. " +
                                              "DeviceKey = \"{0}\", InstanceId = \"{1}\".", key, dataObject.InstanceId );
                        }
                    }

                    // Update badge id map.
                    CredentialHolder ch = dataObject as CredentialHolder;
                    if ( null != ch && null != ch.Badges )
                    {
                        foreach ( var badge in ch.Badges )
                        {
                            // The first holder seen for a badge number keeps the entry. Later
                            // holders with the same number are logged and are not mapped.
                            if ( !m_BadgeIdCache.ContainsKey( badge.BadgeNum ) )
                            {
                                m_BadgeIdCache.Add( badge.BadgeNum, dataObject.InstanceId );
                            }
                            else
                            {
                                Logger.Debug( "CacheMgr.mapInstanceId() - Badge id \"{0}\" already exists in cache for " +
                                              "instanceId = \"{1}\".", badge.BadgeNum, dataObject.InstanceId );

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unmaps the vanilla device ElrevexOnGuard SDK identifier.
        /// </summary>
        /// <param name="dataObject">The device model instance (object having BaseDataObject as a base class).</param>
        private void unmapInstanceId( BaseDataObject dataObject )
        {
            if ( null == dataObject )
            {
                return;
            }

            lock ( m_InstanceIdInfo )
            {
                // This probes with the instance id only. The vanilla-id key is removed afterwards
                // by reusing the same probe object with its fields swapped.
                m_InstanceIdInfo.vanillaId = null;
                m_InstanceIdInfo.instanceId = dataObject.InstanceId;
                if ( m_InstanceIdMap.ContainsKey( m_InstanceIdInfo ) )
                {
                    if ( !m_InstanceIdMap.Remove( m_InstanceIdInfo ) )
                    {
                        Logger.Error( "CacheMgr.unmapInstanceId() - Failed to remove entry for instance id = \"{0}\".",
                                dataObject.InstanceId );
                    }

                    m_InstanceIdInfo.vanillaId = dataObject.Id;
                    m_InstanceIdInfo.instanceId = null;
                    if ( !m_InstanceIdMap.Remove( m_InstanceIdInfo ) )
                    {
                        Logger.Error( "CacheMgr.unmapInstanceId() - Failed to remove entry for vanilla id = \"{0}\".",
                                dataObject.Id );
                    }

                    // Update device id cache.
                    if ( DeviceIdKey.fromInstance( dataObject, ref m_DeviceIdKey ) )
                    {
                        m_DeviceIdCache.Remove( m_DeviceIdKey );
                    }
                    // Update badge id map: only the badges still mapped to this holder are removed,
                    // so another holder can map them again.
                    CredentialHolder ch = dataObject as CredentialHolder;
                    if ( null != ch && null != ch.Badges )
                    {
                        string badgeInstanceId;
                        foreach ( var badge in ch.Badges )
                        {
                            if ( m_BadgeIdCache.TryGetValue( badge.BadgeNum, out badgeInstanceId ) && badgeInstanceId == dataObject.InstanceId )
                            {
                                m_BadgeIdCache.Remove( badge.BadgeNum );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Identifies the cache parent instance of the specified instance.
        /// </summary>
        /// <param name="cache">The cache to which the instance either has been or will be added.</param>
        /// <param name="type">
        /// The cache instance type of the instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be added/updated/removedd.
        /// </param>
        /// <param name="typeParent">
        /// The cache instance type of the instance's parent instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instanceParent">The cache parent instance of the instance being added/update/removed.</param>
        /// <returns>True if and only if successful.</returns>
        private bool getParent( Dictionary<string, BaseDataObject> cache, TCacheInstanceType type, BaseDataObject instance, out TCacheInstanceType typeParent, out BaseDataObject instanceParent )
        {
            typeParent = TCacheInstanceType.CredentialHolder;
            instanceParent = null;
            if ( null == cache )
            {
                Logger.Error( "CacheMgr.getParent() - Null cache instance." );
                return false;
            }

            if ( null == instance )
            {
                Logger.Error( "CacheMgr.getParent() - Null instance." );
                return false;
            }

            bool found = false;
            switch ( type )
            {
                case TCacheInstanceType.CredentialHolder:
                case TCacheInstanceType.Panel:
                case TCacheInstanceType.Door:
                case TCacheInstanceType.IoControlModule:
                    typeParent = type;
                    instanceParent = instance;
                    found = true;
                    break;

                case TCacheInstanceType.CardHolder:
                case TCacheInstanceType.Picture:
                case TCacheInstanceType.Badge:
                    // The parent is found by a linear scan of all credential holders, which costs
                    // O(cache size) per child.
                    foreach ( KeyValuePair<string, BaseDataObject> kvp in cache )
                    {
                        CredentialHolder check = kvp.Value as CredentialHolder;
                        if ( null == check )
                        {
                            continue;
                        }

                        switch ( type )
                        {
                            case TCacheInstanceType.CardHolder:
                                if ( null != check.CardHolder && check.CardHolder.InstanceId == instance.InstanceId )
                                {
                                    typeParent = TCacheInstanceType.CredentialHolder;
                                    instanceParent = check;
                                    found = true;
                                }
                                break;

                            case TCacheInstanceType.Picture:
                                if ( null != check.Picture && check.Picture.InstanceId == instance.InstanceId )
                                {
                                    typeParent = TCacheInstanceType.CredentialHolder;
                                    instanceParent = check;
                                    found = true;
                                }
                                break;

                            case TCacheInstanceType.Badge:
                                if ( null != check.Badges )
                                {
                                    foreach ( Badge badge in check.Badges )
                                    {
                                        if ( null != badge && badge.InstanceId == instance.InstanceId )
                                        {
                                            typeParent = TCacheInstanceType.CredentialHolder;
                                            instanceParent = check;
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                break;
                        }
                        if ( found )
                        {
                            break;
                        }
                    }
                    break;

                case TCacheInstanceType.Reader:
                    foreach ( KeyValuePair<string, BaseDataObject> kvp in cache )
                    {
                        Door check = kvp.Value as Door;
                        if ( null == check )
                        {
                            continue;
                        }

                        if ( null != check.Readers )
                        {
                            foreach ( Reader reader in check.Readers )
                            {
                                if ( null != reader && reader.InstanceId == instance.InstanceId )
                                {
                                    typeParent = TCacheInstanceType.Door;
                                    instanceParent = check;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if ( found )
                        {
                            break;
                        }
                    }
                    break;

                // Inputs and outputs are never top-level and are always added with updateParent
                // false, so reaching this case is an error.
                case TCacheInstanceType.Input:
                case TCacheInstanceType.Output:
                    Logger.Error( "CacheMgr.getParent() - Unexpectedly landed in input/output case block for instance = {0}.",
                            instance.InstanceId );
                    return false;

                // For an unknown type, found stays false and false is returned.
                default:
                    Logger.Error( "CacheMgr.getParent() - Unexpected cache instance type = {0}.", type );
                    break;
            }
            return found;
        }

        /// <summary>
        /// Adds, updates, or removes instances of the specified type from the cache's parent instance.
        /// </summary>
        /// <param name="operation">The cache operation: add, update, or delete.</param>
        /// <param name="type">
        /// The cache instance type of the instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instance">
        /// An instance to be added/updated/removedd.
        /// </param>
        /// <param name="typeParent">
        /// The cache instance type of the instance's parent instance. One of TCacheInstanceType.
        /// </param>
        /// <param name="instanceParent">The cache parent instance of the instance being added/update/removed.</param>
        /// <returns>True if and only if the cache is working.</returns>
        private bool addUpdateRemoveInstanceFromParent( TOperation operation, TCacheInstanceType type, BaseDataObject instance,
                TCacheInstanceType typeParent, BaseDataObject instanceParent )
        {
            if ( null == instance )
            {
                Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Null instance." );
                return false;
            }

            if ( TOperation.None == operation )
            {
                return true;
            }

            // Update and Delete need a parent to change, while an Add without a parent is allowed
            // as a standalone entry.
            if ( TOperation.Add != operation && null == instanceParent )
            {
                Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Null parent for instance = {0} when updating/deleting.",
                        instance.InstanceId );
                return false;
            }

            if ( TOperation.Add == operation && null == instanceParent )
            {
                return true;
            }

            // Top-level instances are their own parent, so there is no collection to update.
            if ( null != instanceParent && instance == instanceParent )
            {
                return true;
            }

            switch ( type )
            {
                case TCacheInstanceType.CardHolder:
                    if ( TCacheInstanceType.CredentialHolder != typeParent || !( instanceParent is CredentialHolder ) )
                    {
                        Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Wrong parent type/instance for carholder instance = {0}.",
                                instance.InstanceId );
                        return false;
                    }
                    switch ( operation )
                    {
                        case TOperation.Add:
                        case TOperation.Update:
                            ( instanceParent as CredentialHolder ).CardHolder = instance as CardHolder;
                            break;
                        case TOperation.Delete:
                            ( instanceParent as CredentialHolder ).CardHolder = null;
                            break;
                    }
                    break;

                case TCacheInstanceType.Picture:
                    if ( TCacheInstanceType.CredentialHolder != typeParent || !( instanceParent is CredentialHolder ) )
                    {
                        Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Wrong parent type/instance for picture instance = {0}.",
                                instance.InstanceId );
                        return false;
                    }
                    switch ( operation )
                    {
                        case TOperation.Add:
                        case TOperation.Update:
                            ( instanceParent as CredentialHolder ).Picture = instance as Picture;
                            break;
                        case TOperation.Delete:
                            ( instanceParent as CredentialHolder ).Picture = null;
                            break;
                    }
                    break;

                case TCacheInstanceType.Badge:
                    if ( TCacheInstanceType.CredentialHolder != typeParent || !( instanceParent is CredentialHolder ) )
                    {
                        Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Wrong parent type/instance for badge instance = {0}.",
                                instance.InstanceId );
                        return false;
                    }

                    CredentialHolder ch = instanceParent as CredentialHolder;
                    if ( null == ch.Badges )
                    {
                        ch.Badges = new List<Badge>();
                    }

                    // An Add appends without checking for an existing badge with the same id.
                    if ( TOperation.Add == operation )
                    {
                        ch.Badges.Add( instance as Badge );
                    }
                    else
                    {
                        Badge badge = null;
                        // The loop runs backwards so that RemoveAt leaves the remaining indexes
                        // valid. It stops after the first match.
                        for ( int i = ch.Badges.Count - 1; i >= 0; i-- )
                        {
                            badge = ch.Badges[ i ];
                            if ( null != badge && badge.InstanceId == instance.InstanceId )
                            {
                                switch ( operation )
                                {
                                    case TOperation.Update:
                                        ch.Badges[ i ] = instance as Badge;
                                        break;
                                    case TOperation.Delete:
                                        ch.Badges.RemoveAt( i );
                                        break;
                                }
                                break;
                            }
                        }
                    }
                    break;

                case TCacheInstanceType.Reader:
                    if ( TCacheInstanceType.Door != typeParent || !( instanceParent is Door ) )
                    {
                        Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Wrong parent type/instance for badge instance = {0}.",
                                instance.InstanceId );
                        return false;
                    }

                    Door door = instanceParent as Door;
                    if ( null == door.Readers )
                    {
                        door.Readers = new List<Reader>();
                    }

                    // An Add appends the reader without checking for duplicates. Update and Delete
                    // change only the first match found from the end.
                    if ( TOperation.Add == operation )
                    {
                        door.Readers.Add( instance as Reader );
                    }
                    else
                    {
                        Reader reader = null;
                        for ( int i = door.Readers.Count - 1; i >= 0; i-- )
                        {
                            reader = door.Readers[ i ];
                            if ( null != reader && reader.InstanceId == instance.InstanceId )
                            {
                                switch ( operation )
                                {
                                    case TOperation.Update:
                                        door.Readers[ i ] = instance as Reader;
                                        break;
                                    case TOperation.Delete:
                                        door.Readers.RemoveAt( i );
                                        break;
                                }
                                break;
                            }
                        }
                    }
                    break;

                case TCacheInstanceType.Input:
                case TCacheInstanceType.Output:
                    Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Unexpectedly landed in input/output case block " +
                                  "for instance = {0}.",
                            instance.InstanceId );
                    return false;

                default:
                    Logger.Error( "CacheMgr.addUpdateRemoveInstanceFromParent() - Unexpected cache instance type = {0}.", type );
                    return false;
            }
            return true;
        }
        #endregion //Private Methods

        #region Private Methods

        private void dumpIdMap( Dictionary<InstanceIdInfo, InstanceIdInfo> instanceIdMap )
        {
            InstanceIdInfo k;
            InstanceIdInfo v;

            string key;
            string value;

            StringBuilder builder = new StringBuilder( "CacheMgr ID Map Dump:" + Environment.NewLine );
            foreach ( var kvp in instanceIdMap )
            {
                k = kvp.Key;
                v = kvp.Value;

                key = string.Format( FMT_INSTANCE_ID_INFO, k.vanillaId != null ? k.vanillaId : "null",
                        k.instanceId != null ? k.instanceId : "null" );
                value = string.Format( FMT_INSTANCE_ID_INFO, v.vanillaId != null ? v.vanillaId : "null",
                        v.instanceId != null ? v.instanceId : "null" );

                builder.AppendLine( string.Format( FMT_ID_MAP_LINE, key, value ) );
            }

            Logger.Debug( builder.ToString() );
        }

        private void dumpDeviceIdMap( Dictionary<DeviceIdKey, string> deviceIdMap )
        {
            DeviceIdKey k;
            string v;

            StringBuilder builder = new StringBuilder( "CacheMgr Device ID Map Dump:" + Environment.NewLine );
            foreach ( KeyValuePair<DeviceIdKey, string> kvp in deviceIdMap )
            {
                k = kvp.Key;
                v = kvp.Value;

                builder.AppendLine( string.Format( FMT_ID_MAP_LINE, k, v ) );
            }

            Logger.Debug( builder.ToString() );
        }

        private void dumpBadgeIdMap( Dictionary<long, string> badgeIdMap )
        {
            long k;
            string v;

            StringBuilder builder = new StringBuilder( "CacheMgr Badge ID Map Dump:" + Environment.NewLine );
            foreach ( KeyValuePair<long, string> kvp in badgeIdMap )
            {
                k = kvp.Key;
                v = kvp.Value;

                builder.AppendLine( string.Format( FMT_ID_MAP_LINE, k, v ) );
            }

            Logger.Debug( builder.ToString() );
        }

        /// <summary>
        /// CardHolder, Picture and Badge are saved in the credential holder file, and readers,
        /// inputs and outputs in the device file, together with their parents.
        /// </summary>
        private string getCacheFileForType( TCacheInstanceType type )
        {
            switch ( type )
            {
                case TCacheInstanceType.CredentialHolder:
                case TCacheInstanceType.CardHolder:
                case TCacheInstanceType.Picture:
                case TCacheInstanceType.Badge:
                    return FILE_CRED_HOLDER_CACHE;

                case TCacheInstanceType.Panel:
                case TCacheInstanceType.Door:
                case TCacheInstanceType.Reader:
                case TCacheInstanceType.Input:
                case TCacheInstanceType.Output:
                case TCacheInstanceType.IoControlModule:
                    return FILE_DEVICE_CACHE;

                default:
                    break;
            }
            Logger.Error( "CacheMgr.getCacheFileForType() - Unexpected cache instance type = {0}.", type );
            return null;
        }

        /// <summary>
        /// This returns the member cache field at the time of the call. Callers then lock the
        /// returned lockObj and modify that dictionary.
        /// </summary>
        private bool getCacheInfoForType( string fnName, TCacheInstanceType type, out object lockObj,
                out WaitHandle cacheAvailEvent, out Dictionary<string, BaseDataObject> cache )
        {
            lockObj = null;
            cacheAvailEvent = null;
            cache = null;

            switch ( type )
            {
                case TCacheInstanceType.CredentialHolder:
                case TCacheInstanceType.CardHolder:
                case TCacheInstanceType.Picture:
                case TCacheInstanceType.Badge:
                    lockObj = m_CredHolderCacheLock;
                    cacheAvailEvent = m_CredHolderCacheEvent;
                    cache = m_CredHolderCache;
                    break;

                case TCacheInstanceType.Panel:
                case TCacheInstanceType.Door:
                case TCacheInstanceType.Reader:
                case TCacheInstanceType.Input:
                case TCacheInstanceType.Output:
                case TCacheInstanceType.IoControlModule:
                    lockObj = m_DeviceCacheLock;
                    cacheAvailEvent = m_DeviceCacheEvent;
                    cache = m_DeviceCache;
                    break;

                default:
                    Logger.Error("CacheMgr.getCacheInfoForType() - Unexpected cache instance type = {0}.", type);
                    return false;
            }

            if (null == lockObj || null == cacheAvailEvent)
            {
                Logger.Error("CacheMgr.getCacheInfoForType() - Unexpected null cache lock and/or cache event.");
                return false;
            }

            // No work is allowed while a cache is loading or after a failed load. This is what
            // makes operations fail rather than block.
            if (!Utils.isSignalled(cacheAvailEvent))
            {
                Logger.Error("CacheMgr.{0}() - Called before the cache was available.", fnName);
                return false;
            }

            // The event can only be set after loadCache has created the dictionary, so a null
            // cache here means that order was broken.
            if (null == cache)
            {
                Logger.Error( "CacheMgr.{0}() - Cache available event was signalled yet the cache instance is null.", fnName );
                return false;
            }

            return true;
        }

        private bool instanceIsType( TCacheInstanceType type, BaseDataObject instance )
        {
            if ( null == instance )
            {
                Logger.Error( "CacheMgr.instanceIsType() - Null instance." );
                return false;
            }
            switch ( type )
            {
                case TCacheInstanceType.CredentialHolder:
                    return instance is CredentialHolder;
                case TCacheInstanceType.CardHolder:
                    return instance is CardHolder;
                case TCacheInstanceType.Picture:
                    return instance is Picture;
                case TCacheInstanceType.Badge:
                    return instance is Badge;

                case TCacheInstanceType.Panel:
                    return instance is Panel;
                case TCacheInstanceType.Door:
                    return instance is Door;
                case TCacheInstanceType.Reader:
                    return instance is Reader;
                case TCacheInstanceType.Input:
                    return instance is Input;
                case TCacheInstanceType.Output:
                    return instance is Output;
                case TCacheInstanceType.IoControlModule:
                    return instance is IoControlModule;

                default:
                    break;
            }
            Logger.Error( "CacheMgr.instanceIsType() - Unexpected cache instance type = {0}.", type );
            return false;
        }

        private void logMismatchedIdsInMap( string fnName, bool mapContainsVanillaId, bool mapContainsInstanceId, InstanceIdInfo vanillaIdKey, InstanceIdInfo instanceIdKey )
        {
            InstanceIdInfo info = null;
            string instanceId = null;
            if ( mapContainsVanillaId )
            {
                // The indexer runs only on the side known to be present, so it cannot throw
                // KeyNotFoundException.
                info = m_InstanceIdMap[ vanillaIdKey ];
            }
            else
            {
                info = m_InstanceIdMap[ instanceIdKey ];
            }

            if ( null == info )
            {
                Logger.Error( "CacheMgr.{0}() - Null instance id map value for {1} id = {2}.",
                        fnName, mapContainsVanillaId ? "vanilla" : "instance",
                        mapContainsVanillaId ? vanillaIdKey.vanillaId : instanceIdKey.instanceId );
                return;
            }

            instanceId = info.instanceId;
            Logger.Error( "CacheMgr.{0}() - Data object's {1} id is already in the map but its {2} id is not. " +
                            "The data object being added to the map is \"{3}\" and the instance id already in the map is \"{4}\"",
                fnName, mapContainsVanillaId ? "vanilla" : "instance",
                mapContainsVanillaId ? "instance" : "vanilla",
                instanceIdKey.instanceId, instanceId );
        }

        private bool isWmiInstanceId( string fnName, string instanceId, bool logError = true )
        {
            // An id counts as WMI by containing any one of these characters. The format is not
            // checked further.
            if ( -1 == instanceId.IndexOfAny( WMI_INSTANCE_ID_CHARS ) )
            {
                if ( logError )
                {
                    Logger.Error( "{0}() - \"{1}\" is not a valid WMI instance id.", fnName, instanceId );
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Data object used for serialization/deserialization of cache instances.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        private class DataInfo<T>
        {
            /// <summary>
            /// The cache file is written as a bare list, so this wrapper does not appear in it.
            /// </summary>
            public T Data { set; get; }
        }

        private class InstanceIdInfo
        {
            public InstanceIdInfo()
            {
            }

            public InstanceIdInfo( string vanillaId, string instanceId )
            {
                this.vanillaId = vanillaId;
                this.instanceId = instanceId;
            }

            public string vanillaId { get; set; }
            public string instanceId { get; set; }

            /// <summary>
            /// Equals override.
            /// </summary>
            /// <param name="other">The object to compare with.</param>
            /// <returns><c>true</c> if equal; else <c>false</c>.</returns>
            public override bool Equals( object other )
            {
                if ( !( other is InstanceIdInfo ) )
                {
                    return false;
                }

                if ( object.ReferenceEquals( this, other ) )
                {
                    return true;
                }

                if ( ( object )this == null )
                {
                    return false;
                }

                if ( other == null )
                {
                    return false;
                }

                var rhs = other as InstanceIdInfo;

                // Two keys match when both ids match. Each map key carries only one id (the
                // other is null), so a probe with the same single id set finds it.
                return ( this.vanillaId == rhs.vanillaId && this.instanceId == rhs.instanceId );
            }

            /// <summary>
            /// GetHashCode override.
            /// </summary>
            /// <returns>Hash code.</returns>
            public override int GetHashCode()
            {
                // Only non-null ids feed the hash, so a key with just a vanilla id hashes as 17 *
                // 29 + vanillaId hash. A probe must set the same field and leave the other null to
                // land in the same bucket.
                int hash = 17;
                if ( null != vanillaId )
                {
                    hash = hash * 29 + vanillaId.GetHashCode();
                }
                if ( null != instanceId )
                {
                    hash = hash * 29 + instanceId.GetHashCode();
                }
                return hash;
            }
        }

        private class DeviceIdKey
        {
            /// <summary>
            /// Initializes a new object.
            /// </summary>
            public DeviceIdKey()
            {
            }

            /// <summary>
            /// The LS identifier that uniquely identifies the panel to which the the device is wired.
            /// </summary>
            public int PanelId { get; set; }

            /// <summary>
            /// The LS identifier that uniquely identifies the device type instance relative to the panel to which it is wired.
            /// </summary>
            public int DeviceId { get; set; }

            /// <summary>
            /// The LS identifier that uniquely identifies an input type instance relative to the device to which it is wired
            /// or to which it is a constituent part. Set to zero if not an input device type.
            /// </summary>
            public int InputDeviceId { get; set; }

            public static DeviceIdKey fromInstance( BaseDataObject instance )
            {
                if ( !instanceHasDeviceIdKey( instance ) )
                {
                    return null;
                }
                DeviceIdKey key = new DeviceIdKey();
                if ( fromInstance( instance, ref key ) )
                {
                    return key;
                }
                return null;
            }

            /// <summary>
            /// Translates a device LS SDK instance into a cache device id key that uniquely identifies the device in the
            /// WMI system.
            /// </summary>
            /// <param name="instance">The device instance. May be a panel, a reader, or an input/output of some type.</param>
            /// <param name="deviceIdKey">The cache device key.</param>
            /// <returns><c>true</c> if successful.</returns>
            public static bool fromInstance( BaseDataObject instance, ref DeviceIdKey deviceIdKey )
            {
                if ( null == instance || null == deviceIdKey )
                {
                    Logger.Error( "DeviceIdKey.fromInstance() - Invalid args." );
                    return false;
                }

                if ( instance is Panel )
                {
                    deviceIdKey.PanelId = ( instance as Panel ).PanelId;
                    deviceIdKey.DeviceId = 0;
                    deviceIdKey.InputDeviceId = 0;
                }
                else if ( instance is Reader )
                {
                    deviceIdKey.PanelId = ( instance as Reader ).PanelId;
                    deviceIdKey.DeviceId = ( instance as Reader ).ReaderId;
                    deviceIdKey.InputDeviceId = 0;
                }
                else if ( instance is IoControlModule )
                {
                    deviceIdKey.PanelId = ( instance as IoControlModule ).PanelId;
                    // For modules the WMI id takes the device slot, giving the key (PanelId,
                    // WmiId, 0).
                    deviceIdKey.DeviceId = ( instance as IoControlModule ).WmiId;
                    deviceIdKey.InputDeviceId = 0;
                }
                else if ( instance is Input )
                {
                    deviceIdKey.PanelId = ( instance as Input ).PanelId;
                    deviceIdKey.DeviceId = ( instance as Input ).ParentId;
                    // Inputs and outputs use (PanelId, ParentId, port id). For example, input 3 on
                    // reader 2 of panel 1 has the key (1, 2, 3).
                    deviceIdKey.InputDeviceId = ( instance as Input ).InputId;
                }
                else if ( instance is Output )
                {
                    deviceIdKey.PanelId = ( instance as Output ).PanelId;
                    deviceIdKey.DeviceId = ( instance as Output ).ParentId;
                    deviceIdKey.InputDeviceId = ( instance as Output ).OutputId;
                }
                else if ( instance is MaskGroup )
                {
                    deviceIdKey.PanelId = ( instance as MaskGroup ).PanelId;
                    deviceIdKey.DeviceId = ( instance as MaskGroup ).GroupId;
                    deviceIdKey.InputDeviceId = 0;
                }
                else
                {
                    Logger.Trace( "DeviceIdKey.fromInstance() - Type \"{0}\" has no device id key.", instance.GetType().ToString() );
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Equals override.
            /// </summary>
            /// <param name="other">The object to compare with.</param>
            /// <returns><c>true</c> if equal; else <c>false</c>.</returns>
            public override bool Equals( object other )
            {
                if ( !( other is DeviceIdKey ) )
                {
                    return false;
                }

                if ( object.ReferenceEquals( this, other ) )
                {
                    return true;
                }

                if ( ( object )this == null )
                {
                    return false;
                }

                if ( other == null )
                {
                    return false;
                }

                var rhs = other as DeviceIdKey;

                return ( this.PanelId == rhs.PanelId && this.DeviceId == rhs.DeviceId &&
                         this.InputDeviceId == rhs.InputDeviceId );
            }

            /// <summary>
            /// GetHashCode override.
            /// </summary>
            /// <returns>Hash code.</returns>
            public override int GetHashCode()
            {
                // This equals ((17*29 + PanelId)*29 + DeviceId)*29 + InputDeviceId in int
                // arithmetic, which wraps on overflow. Keys (1,0,0) and (0,29,0) have the same
                // hash but are told apart by Equals.
                return ( ( ( 17 * 29 ) + PanelId.GetHashCode() ) * 29 + DeviceId.GetHashCode() ) * 29 + InputDeviceId.GetHashCode();
            }

            /// <summary>
            /// ToString override.
            /// </summary>
            /// <returns>Logging string.</returns>
            public override string ToString()
            {
                return string.Format( "PanelId = {0}, DeviceId = {1}, InputDeviceId = {2}", PanelId, DeviceId, InputDeviceId );
            }

            /// <summary>
            /// BaseInputOutput is accepted here, but fromInstance handles only Input and Output.
            /// Other subtypes get null from the overload above.
            /// </summary>
            private static bool instanceHasDeviceIdKey( BaseDataObject instance )
            {
                return instance is Panel || instance is Reader || instance is IoControlModule ||
                        instance is BaseInputOutput || instance is MaskGroup;
            }
        }

        #region Serialization
        /// <summary>
        /// Links our deserialize types into the serializer/deserializer.
        /// </summary>
        private class TypeNameSerializationBinder : SerializationBinder
        {
            public string TypeFormat { get; private set; }

            public TypeNameSerializationBinder( string typeFormat )
            {
                TypeFormat = typeFormat;
            }

            public override void BindToName( Type serializedType, out string assemblyName, out string typeName )
            {
                // No assembly name is written. BindToType must resolve the bare full name through
                // Type.GetType.
                assemblyName = null;
                typeName = serializedType.FullName;
            }

            public override Type BindToType( string assemblyName, string typeName )
            {
                // TypeFormat is "{0}", so the stored name is used unchanged. Type.GetType with
                // throwOnError true throws for unknown names, and so does a type other than the
                // cache's own DTOs and the string dictionary they hold; ReadJsonData catches that
                // and returns null.
                Type type = Type.GetType( string.Format( TypeFormat, typeName ), true );
                if ( type != typeof( Dictionary<string, string> ) && ( type.DeclaringType != typeof( CacheMgr ) || !type.Name.EndsWith( "Dto" ) ) )
                {
                    throw new InvalidOperationException( string.Format( "Type \"{0}\" is not a cache type.", typeName ) );
                }
                return type;
            }
        }
        #endregion //Serialization
        #endregion //Private Methods

        #region Dtos
        private class CardHolderDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string MiddleName { get; set; }
            public DateTime LastModified { get; set; }
            public string IdentificationNumber { get; set; }
            public bool AllowedVisitors { get; set; }
            public Dictionary<string, string> Properties { get; set; }
        }

        private class BadgeDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public long BadgeNum { get; set; }
            public DateTime Activate { get; set; }
            public DateTime Deactivate { get; set; }
            public bool DeadboltOverride { get; set; }
            public bool DestinationExempt { get; set; }
            public bool ExtendedStrikeHeldTimes { get; set; }
            public DateTime LastChanged { get; set; }
            public DateTime LastPrinted { get; set; }
            public bool IsPassageMode { get; set; }
            public int NumTimesPrinted { get; set; }
            public string BadgeTypeClass { get; set; }
            public bool IsDisposable { get; set; }
            public bool Active { get; set; }
        }

        private class CredentialHolderDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public CardHolderDto CardHolder { set; get; }
            public List<BadgeDto> Badges { get; set; }
        }

        private class PanelDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public int PanelId { set; get; }
            public string DisplayName { set; get; }
            public string PanelType { get; set; }
            public string WorkStation { get; set; }
            public int SegmentId { get; set; }
            public int IsOnlineInSysAdminApp { get; set; }
            public Panel.THardwareStatus HardwareStatus { get; set; }
            public DateTime HardwareStatusLastModified { get; set; }
        }

        private class DoorDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public List<ReaderDto> Readers { get; set; }
            public string Name { get; set; }
        }

        private class ReaderDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public int ReaderId { get; set; }
            public int PanelId { get; set; }
            public string DisplayName { get; set; }
            public Reader.TTimeAttendanceType TimeAttendanceType { get; set; }
            public string HostName { get; set; }
            public Reader.TReaderMode Mode { get; set; }
            public DateTime ModeLastModified { get; set; }
            public Reader.THardwareStatus HardwareStatus { get; set; }
            public DateTime HardwareStatusLastModified { get; set; }
            public List<InputDto> AuxInputs { get; set; }
            public List<OutputDto> AuxOutputs { get; set; }
            public ReaderSupplInfoDto SupplInfo { get; set; }
        }

        private class InputDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public int WmiId { get; set; }
            public int PanelId { get; set; }
            public int ParentId { get; set; }
            public string Name { get; set; }
            public string HostName { get; set; }
            /// <summary>
            /// The stored port value is written under this name.
            /// </summary>
            public int InputId { get; set; } // remaps to Port
            public BaseInputOutput.THardwareStatus HardwareStatus { get; set; }
            public DateTime HardwareStatusLastModified { get; set; }
        }

        private class OutputDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public int WmiId { get; set; }
            public int PanelId { get; set; }
            public int ParentId { get; set; }
            public string Name { get; set; }
            public string HostName { get; set; }
            public int OutputId { get; set; } // remaps to Port
            public int Duration { get; set; }
            public BaseInputOutput.THardwareStatus HardwareStatus { get; set; }
            public DateTime HardwareStatusLastModified { get; set; }
        }

        private class IoControlModuleDto
        {
            public string Id { get; set; }
            public string InstanceId { get; set; }
            public int WmiId { get; set; }
            public int PanelId { get; set; }
            public string Name { get; set; }
            public int ControlType { get; set; }
            public List<InputDto> Inputs { get; set; }
            public List<OutputDto> Outputs { get; set; }
            public IoControlModule.THardwareStatus HardwareStatus { get; set; }
            public DateTime HardwareStatusLastModified { get; set; }
        }

        private class ReaderSupplInfoDto
        {
            public string Description { get; set; }
            public int PanelId { get; set; }
            public string PanelTypeName { get; set; }
            public int ReaderId { get; set; }
            public int ReaderNumber { get; set; }
            public int Port { get; set; }
            public int PanelAddress { get; set; }
            public int StrikeTime { get; set; }
            public int HeldOpenTime { get; set; }
            public int ExtendedStrikeTime { get; set; }
            public int ExtendedOpenTime { get; set; }
            public bool IsEntranceReader { get; set; }
            public bool IsExitReader { get; set; }
            public bool PairMaster { get; set; }
            public bool PairSlave { get; set; }
            public int CtrlType { get; set; }
        }
        #endregion //Dtos
    }
}
