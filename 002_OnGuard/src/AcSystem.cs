/*
 * Exposes an OnGuard access-control system to the Milestone ACM server plugin framework by
 * subclassing ACMSSystem. Static fields declare the event types, state types, command types and
 * event categories the framework can show, and a lazily built map ties OnGuard logged-event types
 * to those categories. Framework calls for lifecycle, queries and commands go to the static
 * Plugin.Instance.AcApi object, and its results are converted to ACMS types, with Unknown or
 * failure values used when it returns null. The handle* callbacks run the other way, passing
 * states, events and credential-holder changes to ACMSSystemEvents under this instance's Id.
 * SetProperties fills the SystemProperties object that Connect and StartFetchConfiguration later
 * hand to the API, so it has to run before those calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Milestone.ACMServer.Plugins;
using Milestone.DotNet.Logging;
using OnGuard.SDK;
using OnGuard.Settings;
using elrevex.onguard.data;
using elrevex.onguard.eventing;

namespace OnGuard
{
    /// <summary>
    /// Per-instance data is limited to Id, CurrentConfiguration and the m_props settings object.
    /// The connection itself is reached through the static Plugin.Instance.AcApi, so every instance
    /// works against the same API object. Closing, disconnecting or disposing any instance calls
    /// Stop on that shared object.
    /// </summary>
    public class AcSystem : ACMSSystem, IDisposable
    {
        //----- Event Category map ------//
        internal static Dictionary<int, ACMSCategoryInfo> getEventCategoryMap()
        {
            // The map is built on the first call and cached in the static field, so later calls
            // return the same dictionary object. Keys are the int values of LoggedEvent.TEventType
            // members, and values are the category fields declared further down. Anything a caller
            // adds to or removes from the returned dictionary is seen by every later caller.
            if (null == m_EventCategoryMap)
            {
                // Add, unlike the indexer, throws ArgumentException when a key repeats. Every
                // TEventType member listed below must therefore have a distinct int value.
                m_EventCategoryMap = new Dictionary<int, ACMSCategoryInfo>();
                
                // Twenty-eight event types are mapped, each to exactly one category. A TEventType
                // value that is not listed here has no entry, so a TryGetValue lookup on it finds
                // nothing and an indexer lookup throws KeyNotFoundException.
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.AccessGranted, CategoryEventOnGuardAccessGranted);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.AccessDenied, CategoryEventOnGuardAccessDenied);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Duress, CategoryEventOnGuardDuress);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.AreaAPB, CategoryEventOnGuardAreaAPB);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.System, CategoryEventOnGuardSystem);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Asset, CategoryEventOnGuardAsset);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.HostMessages, CategoryEventOnGuardHostMessages);
                // The plain Fire member is the key for the category labelled Fire 7. The Fire8 and
                // Fire9 members follow with their matching categories.
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Fire, CategoryEventOnGuardFire7);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Fire8, CategoryEventOnGuardFire8);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Fire9, CategoryEventOnGuardFire9);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Intercom, CategoryEventOnGuardIntercom);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Video, CategoryEventOnGuardVideo);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Transmitter, CategoryEventOnGuardTransmitter);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Biometric, CategoryEventOnGuardBiometric);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Trouble, CategoryEventOnGuardTrouble);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Digitize, CategoryEventOnGuardDigitize);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Burglary, CategoryEventOnGuardBurglary);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Temperature, CategoryEventOnGuardTemperature);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Gas, CategoryEventOnGuardGas);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Relay_Sounder, CategoryEventOnGuardRelaySounder);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Medical, CategoryEventOnGuardMedical);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Water, CategoryEventOnGuardWater);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.C900, CategoryEventOnGuardC900);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Open_Close, CategoryEventOnGuardOpenClose);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Muster, CategoryEventOnGuardMuster);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.Generic, CategoryEventOnGuardGeneric);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.PointOfSale, CategoryEventOnGuardPointOfSale);
                m_EventCategoryMap.Add((int)LoggedEvent.TEventType.PortableProgrammer, CategoryEventOnGuardPortableProgrammer);
            }
            return m_EventCategoryMap;
        }
        /// <summary>
        /// Stays null until getEventCategoryMap first runs. The null check in that method is the
        /// only thing that triggers building the map.
        /// </summary>
        private static Dictionary<int, ACMSCategoryInfo> m_EventCategoryMap = null;

        //----- Event Types ------//

        // System/Server Events
        public static ACMSEventType EventServerConnected = new ACMSEventType("EventOnGuardServerConnected", "OnGuard Server Online", "Event.png", new List<ACMSProperty>(), new List<string>());
        /// <summary>
        /// The event type for losing the OnGuard server. Unlike the connected event type just
        /// above, it carries the built-in Error category. Its Name property is also passed as the
        /// second constructor argument of StateServerDisconnected.
        /// </summary>
        public static ACMSEventType EventServerDisconnected = new ACMSEventType("EventOnGuardServerDisconnected", "OnGuard Server Offline", "Event.png", new List<ACMSProperty>(), new List<string> { ACMSBuiltInEventTypeCategories.Error });

        //----- State Types ------//
        
        // System/Server Statuses
        public static ACMSStateType StateServerUnknown = new ACMSStateType("StateOnGuardServerUnknown",
                                                                    "OnGuard Server Unknown",
                                                                    ACMSBuiltInIconKeys.ServerUnknown,
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { ACMSBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// This initializer reads EventServerConnected.Name. That works because static field
        /// initializers run in textual order and the event type is declared earlier in the class.
        /// Moving this field above that declaration would make the read hit a null field and throw
        /// during type initialization.
        /// </summary>
        public static ACMSStateType StateServerConnected = new ACMSStateType("StateOnGuardServerConnected",
                                                                    EventServerConnected.Name,
                                                                    ACMSBuiltInIconKeys.ServerConnected,
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { ACMSBuiltInStateTypeCategories.ServerStatusConnectionConnected });

        /// <summary>
        /// Tagged with both the not-connected server category and Warning. ConnectionState reports
        /// this state whenever IsConnected is false, and that includes the case where the API
        /// object is null. Its display text comes from EventServerDisconnected.Name, so both share
        /// the same declaration-order requirement as the connected state.
        /// </summary>
        public static ACMSStateType StateServerDisconnected = new ACMSStateType("StateOnGuardServerDisconnected",
                                                                    EventServerDisconnected.Name,
                                                                    ACMSBuiltInIconKeys.ServerDisconnected,
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { ACMSBuiltInStateTypeCategories.ServerStatusConnectionNotConnected, ACMSBuiltInStateTypeCategories.Warning });

        // Door Statuses
        internal static ACMSStateType StateDoorUnknown = new ACMSStateType("StateOnGuardDoorUnknown",
                                                                    "OnGuard Door Unknown",
                                                                    ACMSBuiltInIconKeys.DoorUnknown,
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// An online door reuses the DoorClosed icon key and is tagged with no category. It is
        /// shown like a closed door but carries neither Warning nor Error.
        /// </summary>
        internal static ACMSStateType StateDoorOnline = new ACMSStateType("StateOnGuardDoorOnline",
                                                                   "OnGuard Door Online",
                                                                   ACMSBuiltInIconKeys.DoorClosed,
                                                                   new List<ACMSProperty>(),
                                                                   new List<string>());

        /// <summary>
        /// An offline door is tagged Error and uses the DoorError icon. The forced, held, tamper
        /// and power-failure door states further down share that same icon.
        /// </summary>
        internal static ACMSStateType StateDoorOffline = new ACMSStateType("StateOnGuardDoorOffline",
                                                                    "OnGuard Door Offline",
                                                                    ACMSBuiltInIconKeys.DoorError,
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });


        // Door Actions
        internal static ACMSStateType StateDoorOpen = new ACMSStateType("StateOnGuardDoorOpen",
                                                                 "OnGuard Door Open",
                                                                 ACMSBuiltInIconKeys.DoorOpen,
                                                                 new List<ACMSProperty>(),
                                                                 new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen });

        /// <summary>
        /// The closed, locked and unlocked door states all use the DoorClosed icon key. Only their
        /// category, DoorStateClosed, DoorStateLocked or DoorStateUnlocked, tells them apart.
        /// </summary>
        internal static ACMSStateType StateDoorClosed = new ACMSStateType("StateOnGuardDoorClosed",
                                                                   "OnGuard Door Closed",
                                                                   ACMSBuiltInIconKeys.DoorClosed,
                                                                   new List<ACMSProperty>(),
                                                                   new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateClosed });

        internal static ACMSStateType StateDoorLocked = new ACMSStateType("StateOnGuardDoorLocked",
                                                                   "OnGuard Door Locked",
                                                                   ACMSBuiltInIconKeys.DoorClosed,
                                                                   new List<ACMSProperty>(),
                                                                   new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateLocked });

        internal static ACMSStateType StateDoorUnlocked = new ACMSStateType("StateOnGuardDoorUnlocked",
                                                                     "OnGuard Door Unlocked",
                                                                     ACMSBuiltInIconKeys.DoorClosed,
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked });

        /// <summary>
        /// The forced, held and tamper door states each carry three categories at once: open,
        /// unlocked and Error. A consumer filtering on any one of those categories matches all
        /// three states.
        /// </summary>
        internal static ACMSStateType StateDoorForced = new ACMSStateType("StateOnGuardDoorForced",
                                                                   "OnGuard Door Forced",
                                                                   ACMSBuiltInIconKeys.DoorError,
                                                                   new List<ACMSProperty>(),
                                                                   new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        /// <summary>
        /// Held uses the same icon and the same three categories as StateDoorForced. Only the id
        /// and display name differ.
        /// </summary>
        internal static ACMSStateType StateDoorHeld = new ACMSStateType("StateOnGuardDoorHeld",
                                                                 "OnGuard Door Held",
                                                                 ACMSBuiltInIconKeys.DoorError,
                                                                 new List<ACMSProperty>(),
                                                                 new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StateDoorTamper = new ACMSStateType("StateOnGuardDoorTamper",
                                                                   "OnGuard Door Tamper",
                                                                   ACMSBuiltInIconKeys.DoorError,
                                                                   new List<ACMSProperty>(),
                                                                   new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        /// <summary>
        /// Power failure carries only Error. It does not have the open or unlocked door categories
        /// attached to the forced, held and tamper states.
        /// </summary>
        internal static ACMSStateType StateDoorPowerFailure = new ACMSStateType("StateOnGuardDoorPowerFailure",
                                                                         "OnGuard Door Power Failure",
                                                                         ACMSBuiltInIconKeys.DoorError,
                                                                         new List<ACMSProperty>(),
                                                                         new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Reader Statuses
        internal static ACMSStateType StateReaderUnknown = new ACMSStateType("StateOnGuardReaderUnknown",
                                                                      "OnGuard Reader State Unknown",
                                                                      "Reader_Unknown.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// Reader states use image file names as icon keys instead of ACMSBuiltInIconKeys members.
        /// Reader.png is shared by the online, open and closed reader states, and none of these
        /// three carries a category.
        /// </summary>
        internal static ACMSStateType StateReaderOnline = new ACMSStateType("StateOnGuardReaderOnline",
                                                                     "OnGuard Reader Online",
                                                                     "Reader.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        /// <summary>
        /// An offline reader uses Reader_Offline.png, the icon also used by
        /// StateReaderPowerFailure. Both states are tagged Error, so on screen they differ only by
        /// id and display name.
        /// </summary>
        internal static ACMSStateType StateReaderOffline = new ACMSStateType("StateOnGuardReaderOffline",
                                                                      "OnGuard Reader Offline",
                                                                      "Reader_Offline.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Reader actions
        internal static ACMSStateType StateReaderOpen = new ACMSStateType("StateOnGuardReaderOpen",
                                                                   "OnGuard Reader Open",
                                                                   "Reader.png",
                                                                   new List<ACMSProperty>(),
                                                                   new List<string>());

        internal static ACMSStateType StateReaderClosed = new ACMSStateType("StateOnGuardReaderClosed",
                                                                     "OnGuard Reader Closed",
                                                                     "Reader.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        /// <summary>
        /// Keeps the locked-reader icon file name as a named internal constant. Other code in the
        /// assembly can then refer to the same key by name instead of repeating the string.
        /// </summary>
        internal const string ICON_KEY_RDR_LOCKED = "Reader_Locked.png";

        internal static ACMSStateType StateReaderLocked = new ACMSStateType("StateOnGuardReaderLocked",
                                                                     "OnGuard Reader Locked",
                                                                     ICON_KEY_RDR_LOCKED,
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        /// <summary>
        /// The unlocked-reader icon file name, kept as a constant for the same reason as the locked
        /// one above.
        /// </summary>
        internal const string ICON_KEY_RDR_UNLOCKED = "Reader_Unlocked.png";

        internal static ACMSStateType StateReaderUnlocked = new ACMSStateType("StateOnGuardReaderUnlocked",
                                                                       "OnGuard Reader Unlocked",
                                                                       ICON_KEY_RDR_UNLOCKED,
                                                                       new List<ACMSProperty>(),
                                                                       new List<string>());

        /// <summary>
        /// The forced and held reader states carry the same three categories as the door versions:
        /// open, unlocked and Error. They use Reader_Alarm.png instead of a built-in door icon.
        /// </summary>
        internal static ACMSStateType StateReaderForced = new ACMSStateType("StateOnGuardReaderForced",
                                                                     "OnGuard Reader Forced",
                                                                     "Reader_Alarm.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StateReaderHeld = new ACMSStateType("StateOnGuardReaderHeld",
                                                                   "OnGuard Reader Held",
                                                                   "Reader_Alarm.png",
                                                                   new List<ACMSProperty>(),
                                                                   new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateOpen, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.DoorStateUnlocked, VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        /// <summary>
        /// The display text reads "OnGuard Cabinet Tamper" rather than naming a reader. Unlike the
        /// door tamper state, it carries only the Error category, without the open or unlocked door
        /// categories.
        /// </summary>
        internal static ACMSStateType StateReaderTamper = new ACMSStateType("StateOnGuardReaderTamper",
                                                                     "OnGuard Cabinet Tamper",
                                                                     "Reader_Alarm.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StateReaderPowerFailure = new ACMSStateType("StateOnGuardReaderPowerFailure",
                                                                           "OnGuard Reader Power Failure",
                                                                           "Reader_Offline.png",
                                                                           new List<ACMSProperty>(),
                                                                           new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Reader Modes
        internal static ACMSStateType StateReaderModeCardAndPin = new ACMSStateType("StateOnGuardReaderModeCardAndPin",
                                                                         "OnGuard Reader Mode Card and Pin",
                                                                         ACMSBuiltInIconKeys.None,
                                                                         new List<ACMSProperty>(),
                                                                         new List<string>());

        /// <summary>
        /// The reader mode states use ACMSBuiltInIconKeys.None and carry no categories. They
        /// describe the reader's mode without changing its icon or raising its severity.
        /// </summary>
        internal static ACMSStateType StateReaderModeCardOnly = new ACMSStateType("StateOnGuardReaderModeCardOnly",
                                                                       "OnGuard Reader Mode Card Only",
                                                                       ACMSBuiltInIconKeys.None,
                                                                       new List<ACMSProperty>(),
                                                                       new List<string>());

        internal static ACMSStateType StateReaderModePinOrCard = new ACMSStateType("StateOnGuardReaderModePinOrCard",
                                                                        "OnGuard Reader Mode Pin or Card",
                                                                        ACMSBuiltInIconKeys.None,
                                                                        new List<ACMSProperty>(),
                                                                        new List<string>());

        internal static ACMSStateType StateReaderModeFacilityCodeOnly = new ACMSStateType("StateOnGuardReaderModeFacilityCodeOnly",
                                                                               "OnGuard Reader Mode Facility Code",
                                                                               ACMSBuiltInIconKeys.None,
                                                                               new List<ACMSProperty>(),
                                                                               new List<string>());

        /// <summary>
        /// The Locked and Unlocked reader modes are separate state types from StateReaderLocked and
        /// StateReaderUnlocked above. Those two have their own lock icons, and the two sets use
        /// distinct ids.
        /// </summary>
        internal static ACMSStateType StateReaderModeLocked = new ACMSStateType("StateOnGuardReaderModeLocked",
                                                                     "OnGuard Reader Mode Locked",
                                                                     ACMSBuiltInIconKeys.None,
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        internal static ACMSStateType StateReaderModeUnlocked = new ACMSStateType("StateOnGuardReaderModeUnlocked",
                                                                       "OnGuard Reader Mode Unlocked",
                                                                       ACMSBuiltInIconKeys.None,
                                                                       new List<ACMSProperty>(),
                                                                       new List<string>());

        // Panel Statuses
        internal static ACMSStateType StatePanelUnknown = new ACMSStateType("StateOnGuardPanelUnknown",
                                                                     "OnGuard Panel State Unknown",
                                                                     "Panel_Unknown.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// Panel states follow the same pattern as doors and readers. Unknown is tagged Warning,
        /// Offline is tagged Error and Online is untagged, and Panel_*.png file names serve as icon
        /// keys.
        /// </summary>
        internal static ACMSStateType StatePanelOffline = new ACMSStateType("StateOnGuardPanelOffline",
                                                                     "OnGuard Panel Offline",
                                                                     "Panel_Offline.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StatePanelOnline = new ACMSStateType("StateOnGuardPanelOnline",
                                                                    "OnGuard Panel Online",
                                                                    "Panel.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        // Panel actions
        internal static ACMSStateType StatePanelOptionsMismatch = new ACMSStateType("StateOnGuardPanelOptionsMismatch",
                                                                         "OnGuard Panel Options Mismatch",
                                                                         "Panel.png",
                                                                         new List<ACMSProperty>(),
                                                                         new List<string>());

        /// <summary>
        /// Cabinet tamper uses Panel_Alarm.png and Error. The options-mismatch and
        /// firmware-download panel states keep the plain Panel.png icon and have no category, so
        /// they are informational.
        /// </summary>
        internal static ACMSStateType StatePanelCabinetTamper = new ACMSStateType("StateOnGuardPanelCabinetTamper",
                                                                       "OnGuard Panel Cabinet Tamper",
                                                                       "Panel_Alarm.png",
                                                                       new List<ACMSProperty>(),
                                                                       new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        /// <summary>
        /// Power failure shares Panel_Offline.png with StatePanelOffline. Both are tagged Error.
        /// </summary>
        internal static ACMSStateType StatePanelPowerFailure = new ACMSStateType("StateOnGuardPanelPowerFailure",
                                                                      "OnGuard Panel Power Failure",
                                                                      "Panel_Offline.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StatePanelDownloadFirmware = new ACMSStateType("StateOnGuardPanelDownloadFirmware",
                                                                          "OnGuard Panel Download Firmware",
                                                                          "Panel.png",
                                                                          new List<ACMSProperty>(),
                                                                          new List<string>());

        // AlarmPanel Statuses
        internal static ACMSStateType StateAlarmPanelUnknown = new ACMSStateType("StateOnGuardAlarmPanelUnknown",
                                                                      "OnGuard Alarm Panel Unknown",
                                                                      "IoControlModule_Unknown.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// Alarm panel states use IoControlModule_*.png icons and repeat the panel pattern: Unknown
        /// is Warning, Offline is Error, and Online and options mismatch are untagged.
        /// </summary>
        internal static ACMSStateType StateAlarmPanelOffline = new ACMSStateType("StateOnGuardAlarmPanelOffline",
                                                                      "OnGuard Alarm Panel Offline",
                                                                      "IoControlModule_Offline.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StateAlarmPanelOnline = new ACMSStateType("StateOnGuardAlarmPanelOnline",
                                                                     "OnGuard Alarm Panel Online",
                                                                     "IoControlModule.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        // AlarmPanel actions
        internal static ACMSStateType StateAlarmPanelOptionsMismatch = new ACMSStateType("StateOnGuardAlarmPanelOptionsMismatch",
                                                                              "OnGuard Alarm Panel Options Mismatch",
                                                                              "IoControlModule.png",
                                                                              new List<ACMSProperty>(),
                                                                              new List<string>());

        /// <summary>
        /// Tamper and power failure on an alarm panel are tagged Error. Power failure reuses the
        /// offline icon.
        /// </summary>
        internal static ACMSStateType StateAlarmPanelTamper = new ACMSStateType("StateOnGuardAlarmPanelTamper",
                                                                         "OnGuard Alarm Panel Cabinet Tamper",
                                                                         "IoControlModule_Alarm.png",
                                                                         new List<ACMSProperty>(),
                                                                         new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        internal static ACMSStateType StateAlarmPanelPowerFailure = new ACMSStateType("StateOnGuardAlarmPanelPowerFailure",
                                                                           "OnGuard Alarm Panel Power Failure",
                                                                           "IoControlModule_Offline.png",
                                                                           new List<ACMSProperty>(),
                                                                           new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Input Statuses
        internal static ACMSStateType StateInputUnknown = new ACMSStateType("StateOnGuardInputUnknown",
                                                                     "OnGuard Input State Unknown",
                                                                     "Input_Unknown.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// An online input uses Input.png with no category. The offline input state below is tagged
        /// Error.
        /// </summary>
        internal static ACMSStateType StateInputOnline = new ACMSStateType("StateOnGuardInputOnline",
                                                                    "OnGuard Input Online",
                                                                    "Input.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        internal static ACMSStateType StateInputOffline = new ACMSStateType("StateOnGuardInputOffline",
                                                                     "OnGuard Input Offline",
                                                                     "Input_Offline.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Input Actions
        internal static ACMSStateType StateInputTriggered = new ACMSStateType("StateOnGuardInputTriggered",
                                                                    "OnGuard Input Triggered",
                                                                    "Input_Triggered.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        /// <summary>
        /// A cancelled input returns to the plain Input.png icon, the same as an online input.
        /// Triggered and masked inputs each have their own icon, and none of these three action
        /// states carries a category.
        /// </summary>
        internal static ACMSStateType StateInputCancelled = new ACMSStateType("StateOnGuardInputCancelled",
                                                                    "OnGuard Input Cancelled",
                                                                    "Input.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        internal static ACMSStateType StateInputMasked = new ACMSStateType("StateOnGuardInputMasked",
                                                                    "OnGuard Input Masked",
                                                                    "Input_Masked.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        // Output Statuses
        internal static ACMSStateType StateOutputUnknown = new ACMSStateType("StateOnGuardOutputUnknown",
                                                                      "OnGuard Output State Unknown",
                                                                      "Output_Unknown.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Warning });

        /// <summary>
        /// Output states mirror input states. Unknown is Warning, Offline is Error, and Online uses
        /// Output.png with no category.
        /// </summary>
        internal static ACMSStateType StateOutputOnline = new ACMSStateType("StateOnGuardOutputOnline",
                                                                     "OnGuard Output Online",
                                                                     "Output.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        internal static ACMSStateType StateOutputOffline = new ACMSStateType("StateOnGuardOutputOffline",
                                                                      "OnGuard Output Offline",
                                                                      "Output_Offline.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInStateTypeCategories.Error });

        // Output Actions
        internal static ACMSStateType StateOutputTriggered = new ACMSStateType("StateOnGuardOutputTriggered",
                                                                     "OnGuard Output Triggered",
                                                                     "Output_Triggered.png",
                                                                     new List<ACMSProperty>(),
                                                                     new List<string>());

        /// <summary>
        /// A cancelled output shares Output.png with the online state, while a triggered output has
        /// Output_Triggered.png. Neither carries a category.
        /// </summary>
        internal static ACMSStateType StateOutputCancelled = new ACMSStateType("StateOnGuardOutputCancelled",
                                                                    "OnGuard Output Cancelled",
                                                                    "Output.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>());

        //-------- Commands ---------------------// 

        // Door Commands
        internal static ACMSCommandType CommandDoorOpen = new ACMSCommandType("CommandDoorOpen",
                                                                "Open",
                                                                "ManualCommand.png",
                                                                new List<ACMSProperty>(),
                                                                new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess },
                                                                0);

        // Reader Commands
        internal static ACMSCommandType CommandReaderSetModeDefault = new ACMSCommandType("CommandReaderSetModeDefault",
                                                                "Set Mode To Default",
                                                                "ManualCommand.png",
                                                                new List<ACMSProperty>(),
                                                                new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                0);

        /// <summary>
        /// The Set Mode Locked command is tagged AccessRequest. The Set Mode Unlocked command below
        /// is tagged GrantAccess, the same category as the door Open command.
        /// </summary>
        internal static ACMSCommandType CommandReaderSetModeLocked = new ACMSCommandType("CommandReaderSetModeLocked",
                                                                "Set Mode Locked",
                                                                "ManualCommand.png",
                                                                new List<ACMSProperty>(),
                                                                new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                0);

        internal static ACMSCommandType CommandReaderSetModeUnlocked = new ACMSCommandType("CommandReaderSetModeUnlocked",
                                                                "Set Mode Unlocked",
                                                                "ManualCommand.png",
                                                                new List<ACMSProperty>(),
                                                                new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.GrantAccess },
                                                                1);

        internal static ACMSCommandType CommandReaderSetModeCardOnly = new ACMSCommandType("CommandReaderSetModeCardOnly",
                                                                    "Set Mode Card Only",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                    0);

        internal static ACMSCommandType CommandReaderSetModePinOrCard = new ACMSCommandType("CommandReaderSetModePinOrCard",
                                                                    "Set Mode Pin or Card",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                    1);

        internal static ACMSCommandType CommandReaderSetModePinAndCard = new ACMSCommandType("CommandReaderSetModePinAndCard",
                                                                    "Set Mode Card and Pin",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                    1);

        internal static ACMSCommandType CommandReaderSetModeFacCodeOnly = new ACMSCommandType("CommandReaderSetModeFacCodeOnly",
                                                                    "Set Mode Facility Code",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string> { VideoOS.Platform.AccessControl.TypeCategories.ACBuiltInCommandTypeCategories.AccessRequest },
                                                                    0);

        // Output Commands
        internal static ACMSCommandType CommandOutputActivate = new ACMSCommandType("CommandOutputActivate",
                                                                    "Activate",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>(),
                                                                    0);

        /// <summary>
        /// Output commands carry no categories. They differ only in id, display name and the
        /// trailing integer argument.
        /// </summary>
        internal static ACMSCommandType CommandOutputDeactivate = new ACMSCommandType("CommandOutputDeactivate",
                                                                      "Deactivate",
                                                                      "ManualCommand.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string>(),
                                                                      1);

        internal static ACMSCommandType CommandOutputPulse = new ACMSCommandType("CommandOutputPulse",
                                                                    "Pulse",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>(),
                                                                    2);

        // Input Commands
        internal static ACMSCommandType CommandInputMask = new ACMSCommandType("CommandInputMask",
                                                                    "Mask",
                                                                    "ManualCommand.png",
                                                                    new List<ACMSProperty>(),
                                                                    new List<string>(),
                                                                    0);

        /// <summary>
        /// The Mask and Unmask input commands carry no categories. They share the ManualCommand.png
        /// icon with every other command type declared here.
        /// </summary>
        internal static ACMSCommandType CommandInputUnmask = new ACMSCommandType("CommandInputUnmask",
                                                                      "Unmask",
                                                                      "ManualCommand.png",
                                                                      new List<ACMSProperty>(),
                                                                      new List<string>(),
                                                                      1);

        /// <summary>
        /// category for access granted events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardAccessGranted = new ACMSCategoryInfo("CategoryEventOnGuardAccessGranted", "OnGuard Access Granted", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for access denied events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardAccessDenied = new ACMSCategoryInfo("CategoryEventOnGuardAccessDenied", "OnGuard Access Denied", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for duress events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardDuress = new ACMSCategoryInfo("CategoryEventOnGuardDuress", "OnGuard Duress", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for area APB events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardAreaAPB = new ACMSCategoryInfo("CategoryEventOnGuardAreaAPB", "OnGuard Area APB", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for system events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardSystem = new ACMSCategoryInfo("CategoryEventOnGuardSystem", "OnGuard System", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for asset events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardAsset = new ACMSCategoryInfo("CategoryEventOnGuardAsset", "OnGuard Asset", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for host messages
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardHostMessages = new ACMSCategoryInfo("CategoryEventOnGuardHostMessages", "OnGuard Host Messages", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for fire 7 events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardFire7 = new ACMSCategoryInfo("CategoryEventOnGuardFire7", "OnGuard Fire 7", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for fire 8 events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardFire8 = new ACMSCategoryInfo("CategoryEventOnGuardFire8", "OnGuard Fire 8", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for fire 9 events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardFire9 = new ACMSCategoryInfo("CategoryEventOnGuardFire9", "OnGuard Fire 9", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for intercom events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardIntercom = new ACMSCategoryInfo("CategoryEventOnGuardIntercom", "OnGuard Intercom", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for video events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardVideo = new ACMSCategoryInfo("CategoryEventOnGuardVideo", "OnGuard Video", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for transmitter events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardTransmitter = new ACMSCategoryInfo("CategoryEventOnGuardTransmitter", "OnGuard Transmitter", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for biometric events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardBiometric = new ACMSCategoryInfo("CategoryEventOnGuardBiometric", "OnGuard Biometric", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for trouble events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardTrouble = new ACMSCategoryInfo("CategoryEventOnGuardTrouble", "OnGuard Trouble", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for digitize events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardDigitize = new ACMSCategoryInfo("CategoryEventOnGuardDigitize", "OnGuard Digitize", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for burglary events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardBurglary = new ACMSCategoryInfo("CategoryEventOnGuardBurglary", "OnGuard Burglary", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for temperature events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardTemperature = new ACMSCategoryInfo("CategoryEventOnGuardTemperature", "OnGuard Temperature", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for gas events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardGas = new ACMSCategoryInfo("CategoryEventOnGuardGas", "OnGuard Gas", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for relay/sounder events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardRelaySounder = new ACMSCategoryInfo("CategoryEventOnGuardRelaySounder", "OnGuard Relay/Sounder", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for medical events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardMedical = new ACMSCategoryInfo("CategoryEventOnGuardMedical", "OnGuard Medical", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for water events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardWater = new ACMSCategoryInfo("CategoryEventOnGuardWater", "OnGuard Water", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for C900 events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardC900 = new ACMSCategoryInfo("CategoryEventOnGuardC900", "OnGuard C900", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for open/close events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardOpenClose = new ACMSCategoryInfo("CategoryEventOnGuardOpenClose", "OnGuard Open/Close", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for muster events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardMuster = new ACMSCategoryInfo("CategoryEventOnGuardMuster", "OnGuard Muster", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for generic events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardGeneric = new ACMSCategoryInfo("CategoryEventOnGuardGeneric", "OnGuard Generic", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for point of sale events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardPointOfSale = new ACMSCategoryInfo("CategoryEventOnGuardPointOfSale", "OnGuard Point of Sale", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        /// <summary>
        /// category for portable programmer events
        /// </summary>
        internal static ACMSCategoryInfo CategoryEventOnGuardPortableProgrammer = new ACMSCategoryInfo("CategoryEventOnGuardPortableProgrammer", "OnGuard Portable Programmer", ACMSCategoryInfo.ACMSTypes.AccessEvent);

        //----- state line fmt ------//
        private const string FMT_STATE_LINE = "\tInstanceId = \"{0}\", IconKey = \"{1}\", StateTypeIds = \"{2}\"";


        //------ other members -------------//
        private static Milestone.DotNet.Logging.ILog s_oLogger = LogManager.GetLogger(typeof(AcSystem));
        /// <summary>
        /// Filled property by property in SetProperties and handed to the API by Connect and
        /// StartFetchConfiguration. It is created with the instance and never replaced, so those
        /// calls always see the latest values written into the same object.
        /// </summary>
        SystemProperties m_props = new SystemProperties();

        //---- Constructor ------//
        public AcSystem()
        {
            // do nothing
        }//end ctor

        /// <summary>
        /// A static accessor over the class-wide logger. Every instance logs under the AcSystem
        /// type.
        /// </summary>
        private static ILog Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        //----- ACMSSystem Members ------//

        /// <summary>
        /// Unique identifier from the ACMSSystem class
        /// </summary>
        public override Guid Id { get; set; }

        /// <summary>
        /// Currently configured information about the instance
        /// </summary>
        public override ACMSConfiguration CurrentConfiguration { get; set; }

        /// <summary>
        /// ACMSSystem unique identifier.
        /// </summary>
        public string ServerOperationableId
        {
            get
            {
                // Builds the server node's operationable id; for example, a DbMachineName of
                // "HOST1" gives "Server|HOST1". It is computed on every read, so it follows later
                // changes to DbMachineName. The "Server|" prefix is what setStatesAllUnknown
                // recognises to produce an Unknown server state.
                return "Server|" + Properties.DbMachineName;
            }
        }

        /// <summary>
        /// Raised when the instance is closing
        /// </summary>
        public override event EventHandler<EventArgs> Closing;

        /// <summary>
        /// Called after Init or after fetch configuration has been completed.
        /// </summary>
        /// <param name="acConfiguration">Full configuration of the instance</param>
        public override void Init(ACMSConfiguration acConfiguration)
        {
            Logger.Info("AcSystem.Init() - Version = {0}", Plugin.Instance.Version);
            // A null configuration is logged as the text "null" instead of calling ToString on it.
            Logger.Debug("AcSystem.Init() - config:{0}", acConfiguration != null ? acConfiguration.ToString() : "null");

            // The configuration is stored as given, and null is accepted. ApplyConfiguration later
            // overwrites the same property.
            CurrentConfiguration = acConfiguration;
        }//end Init()

        /// <summary>
        /// Called when the instance is closed
        /// </summary>
        /// <param name="fFireCloseEvent">Whether or not calling a CloseEvent should be done</param>
        public override void Close(bool fFireCloseEvent = true)
        {
            Logger.Trace("AcSystem.Close()");
            Logger.Debug("AcSystem.Close() - fFireCloseEvent:{0}", fFireCloseEvent);

            // Disconnect stops the shared API before Closing is raised, so Closing handlers see an
            // already stopped connection.
            Disconnect();

            // Passing false skips the Closing event, but the disconnect above still happens.
            if (fFireCloseEvent)
            {
                FireClosingEvent();
            }
        }//end Close()

        /// <summary>
        /// When adding new instances, the user will get an option to choose what external command to run if they click on the wizard.
        /// </summary>
        public override IEnumerable<ACMSExternalCommand> ExternalCommands { get { return Enumerable.Empty<ACMSExternalCommand>(); } }

        /// <summary>
        /// Called when properties on the instance has been updated.
        /// </summary>
        /// <param name="properties">Collection of ACMSProperty objects</param>
        public override void SetProperties(IEnumerable<ACMSProperty> properties)
        {
            Logger.Trace("AcSystem.SetProperties()");

            // first save the connection params to the settings
            ConnectionParameters oConnectionParams = Utils.connParamsFromAcmsProps(properties);
            // A null result leaves the saved settings untouched. The reflection copy below still
            // runs over the same property collection.
            if (null != oConnectionParams)
            {
                // Replaces the Connection part of the current settings and saves the settings
                // before any value is applied to m_props. The saved connection therefore persists
                // even if a later conversion fails.
                OnGuard.Settings.Settings.Current.Connection = oConnectionParams;
                OnGuard.Settings.Settings.Save();
            }
            else
            {
                Logger.Error("AcSystem.SetProperties() - Failed to convert ACMSProperty instances to connection parameters. Will not save the properties.");
            }

            // Each incoming key is matched by exact, case-sensitive name against the public
            // properties of SystemProperties. Keys with no matching property are logged at Info
            // level and skipped.
            Type oType = typeof(SystemProperties);

            PropertyInfo oPropInfo = null;
            TypeConverter oConverter = null;

            // Every property is handled inside its own try block. One bad key or value is logged
            // and the loop continues with the next property.
            foreach (ACMSProperty acmsProperty in properties)
            {
                try
                {
                    oPropInfo = oType.GetProperty(acmsProperty.Key);

                    if (null == oPropInfo)
                    {
                        Logger.Info("AcSystem.SetProperties() - No property in SystemProperties with name \"{0}\".", acmsProperty.Key);
                        continue;
                    }

                    // make sure property is writtable
                    if (oPropInfo.CanWrite)
                    {
                        // TypeDescriptor supplies the standard converter for the property's type.
                        // For an int property, the value "8080" becomes 8080. The value "abc"
                        // makes ConvertFromString throw, which the catch below logs, leaving that
                        // property unchanged.
                        oConverter = TypeDescriptor.GetConverter(oPropInfo.PropertyType);

                        // make sure we have a converter that can go from string to property type
                        if (oConverter.CanConvertFrom(typeof(string)))
                        {
                            // Writes into the shared m_props object through the Properties getter,
                            // so Connect and StartFetchConfiguration pick up the new value.
                            oPropInfo.SetValue(Properties, oConverter.ConvertFromString(acmsProperty.Value));
                        }
                        else
                        {
                            Logger.Error("AcSystem.SetProperties() - Cannot convert property {0} from string on instance {1} of {2}", oPropInfo.Name, Id, GetType().Name);
                        }
                    }
                    else
                    {
                        Logger.Error("AcSystem.SetProperties() - Property {0} is read-only on instance {1} of {2}", oPropInfo.Name, Id, GetType().Name);
                    }
                }
                catch (Exception ex)
                {
                    // Reflection and conversion failures end up here, including an
                    // AmbiguousMatchException from GetProperty. The loop then continues.
                    Logger.Error(ex.ToString(), "AcSystem.SetProperties()");
                }
            }//end foreach ACMSProperty in properties

            // Connect is called only if the API reports no active connection. Applying properties
            // can therefore also start the connection, using the values just copied into m_props.
            checkConnected();
        }//end SetProperties()

        /// <summary>
        /// Called when an alarm state has been changed.
        /// </summary>
        /// <param name="e">Holds information about the alarm</param>
        public override void AlarmChanged(ACMSAlarmChangedEventArgs e)
        {
            // 4 is ALARM U(nacknowledged) New
            // 11 is NEW_T(riggered)
            if (4 == e.Alarm.StateId ||
                11 == e.Alarm.StateId)
            {
                // Only alarms in one of the two listed states are passed to the API's ackAlarm,
                // together with the whole event arguments. Every other state id is ignored and
                // nothing is logged.
                Plugin.Instance.AcApi.ackAlarm(e);
            }
        }//end AlarmChanged()

        /// <summary>
        /// Called when the user has triggered a command from the event server.
        /// </summary>
        /// <param name="operationableInstanceId">Id of the instance the command is for.</param>
        /// <param name="commandTypeId">Id of the executed command</param>
        /// <returns>ACMSCommandResult instance</returns>
        public override ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId)
        {
            Logger.Trace("AcSystem.ExecuteCommand()");

            // The ids are forwarded unchanged. The API object alone decides what runs for a given
            // operationable id and command type id.
            ACMSCommandResult oResult = Plugin.Instance.AcApi.ExecuteCommand(operationableInstanceId, commandTypeId);

            // A null result is turned into a failed ACMSCommandResult with a fixed message, so
            // callers of this method never receive null.
            if (null == oResult)
            {
                Logger.Error("AcSystem.ExecuteCommand() - Execution of the command returned null. Will assume failure.");
                oResult = new ACMSCommandResult(false, "Execution of the command failed.");
            }

            return oResult;
        }//end ExecuteCommand()

        /// <summary>
        /// Called by the system to update the instance configuration.
        /// </summary>
        /// <param name="acConfiguration">Changed instance configuration</param>
        public override void ApplyConfiguration(ACMSConfiguration acConfiguration)
        {
            Logger.Trace("AcSystem.ApplyConfiguration()");
            // Only stores the new configuration. Nothing is passed to the API or reconnected.
            CurrentConfiguration = acConfiguration;
        }//end ApplyConfiguration()

        /// <summary>
        /// Called when a configuration fetch should be cancelled.
        /// </summary>
        public override void CancelFetchConfiguration()
        {
            Logger.Trace("AcSystem.CancelFetchConfiguration()");

            // The lambda forwards each status report straight to
            // ACMSSystemEvents.FireFetchConfigurationStatusChanged. Progress reported by the API
            // therefore reaches the framework under whatever id the API passes back.
            Plugin.Instance.AcApi.CancelFetchConfiguration(Id, (id, evtArgs) => ACMSSystemEvents.FireFetchConfigurationStatusChanged(id, evtArgs));
        }//end CancelFetchConfiguration()
 
        /// <summary>
        /// Called when the the system want to initiate a configuration fetch with the current settings.
        /// </summary>
        public override void StartFetchConfiguration()
        {
            Logger.Trace("AcSystem.StartFetchConfiguration()");

            // Passes Id and the current m_props, so the fetch uses whatever SetProperties last
            // wrote. Status reports are forwarded through the same kind of lambda as in
            // CancelFetchConfiguration.
            Plugin.Instance.AcApi.StartFetchConfiguration(Id, Properties, (id, evtArgs) => ACMSSystemEvents.FireFetchConfigurationStatusChanged(id, evtArgs));
        }//end StartFetchConfiguration()

        /// <summary>
        /// Called after an instance in the instance list of the current configuration has been Updated.
        /// </summary>
        public override void OnConfigurationUpdate()
        {
            // Only traces. No state is refreshed when the framework reports an updated instance.
            Logger.Trace("AcSystem.OnConfigurationUpdate()");
        }

        /// <summary>
        /// ConnectionState (online/offline)
        /// </summary>
        public override ACMSState ConnectionState
        {
            get
            {
                // When connected, the StateServerConnected id and icon are used. In every other
                // case, including a null API object, StateServerDisconnected is used. IsConnected
                // is read once for the icon and again for the id, and each read queries the API.
                string sIconKey = IsConnected ? StateServerConnected.IconKey : StateServerDisconnected.IconKey;
                string sId = IsConnected ? StateServerConnected.Id : StateServerDisconnected.Id;

                // A new state is built on every read, carrying the server operationable id and no
                // properties; for example, id "StateOnGuardServerConnected" on instance
                // "Server|HOST1".
                return new ACMSState(ServerOperationableId, new[] { sId }, sIconKey, Enumerable.Empty<ACMSProperty>());
            }//end get
            // Assignments are ignored, so the getter always derives the state from the API at the
            // time of reading.
            set
            {
                // do nothing
            }//end set
        }//end ConnectionState

        /// <summary>
        /// Determines if a connection to the api is active
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // The null check lets ConnectionState ask about the connection before any API
                // object exists; in that case it reports not connected.
                if (null == Plugin.Instance.AcApi)
                {
                    return false;
                }
                else
                {
                    return Plugin.Instance.AcApi.IsApiConnected();
                }
            }//end get
        }//end IsConnected

        /// <summary>
        /// Called when initializing the system to connect client to the underlaying system.
        /// </summary>
        public override void Connect()
        {
            Logger.Trace("AcSystem.Connect()");
            // Hands m_props to the API's Start, with the two remaining arguments null. If
            // SetProperties has not run yet, Start receives the SystemProperties object exactly as
            // constructed.
            Plugin.Instance.AcApi.Start(Properties, null, null);
            Logger.Info("AcSystem.Connect() - Connected.");
        }

        /// <summary>
        /// Called when initializing the system to disconnect the client to the underlaying system.
        /// </summary>
        public override void Disconnect()
        {
            Logger.Trace("AcSystem.Disconnect()");
            // Stop is reached from Close, from Dispose(true) and from direct framework calls, so
            // it can run more than once on the same API object.
            Plugin.Instance.AcApi.Stop();
            Logger.Info("AcSystem.Disconnect() - Disconnected.");
        }

        /// <summary>
        /// if system supports image overrides
        /// </summary>
        public override bool CredentialHolderImageOverrideEnabled { get { return false; } }

        /// <summary>
        /// If search capability is support
        /// </summary>
        public override bool CredentialHolderSearchSupported { get { return true; } }

        /// <summary>
        /// Returns a list of credential holder image keys. Will return null if there is a comm failure
        /// </summary>
        public override IEnumerable<string> CredentialHolderImageKeys
        {
            get
            {
                Logger.Trace("AcSystem.CredentialHolderImageKeys");

                List<string> oImageKeys = new List<string>();

                try
                {
                    // Requests every credential holder by passing a null filter and collects the
                    // picture key of each one. Holders whose Picture is null add nothing.
                    foreach (CredentialHolder oCredHolder in Plugin.Instance.AcApi.GetCredentialHolders(null))
                    {
                        if (null != oCredHolder.Picture)
                        {
                            Logger.Debug("AcSystem.CredentialHolderImageKeys() - Returned picture id \"{0}\" for credential holder id = \"{1}\".", oCredHolder.Picture.InstanceId, oCredHolder.InstanceId);

                            // The key collected is Picture.Id, while the log line above shows
                            // Picture.InstanceId.
                            oImageKeys.Add(oCredHolder.Picture.Id);
                        }
                        
                    }
                }//end try
                catch (Exception ex)
                {
                    // log it
                    Logger.Error(ex, "CredentialHolderImageKeys");
                    // Any exception turns the result into null rather than a partial list; a null
                    // list from GetCredentialHolders makes the foreach throw and lands here too.
                    // Null is how a communication failure is signalled to the caller.
                    oImageKeys = null;
                }
                return oImageKeys;
            }//end get
        }//end property

        /// <summary>
        /// Returns an image for credential holder
        /// </summary>
        /// <param name="imageKey"></param>
        /// <returns></returns>
        public override ACMSImage GetCredentialHolderImage(string imageKey)
        {
           Logger.Trace("AcSystem.GetCredentialHolderImage()");
            
            // Passes this instance's Id together with the key. The API's result, including null,
            // is returned as it is.
            return Plugin.Instance.AcApi.GetCredentialHolderImage(Id, imageKey);
        }

        /// <summary>
        /// Returns a credential holder by string id
        /// </summary>
        /// <param name="credHolderIdStr"></param>
        /// <returns></returns>
        public override ACMSCredentialHolder GetCredentialHolder(string credHolderIdStr)
        {
            Logger.Trace("AcSystem.GetCredentialHolder()");

            // Looks the holder up by the string id exactly as given. A null match is logged and
            // returned as null; otherwise the holder is converted with ToAcmsCredHolder.
            CredentialHolder oCredHolder = Plugin.Instance.AcApi.GetCredentialHolder(credHolderIdStr);
            if (null == oCredHolder)
            {
                Logger.Error("AcSystem.GetCredentialHolder() - Failed to find credential holder with id = \"{0}\".", credHolderIdStr);
                return null;
            }
            return oCredHolder.ToAcmsCredHolder();
        }

        /// <summary>
        /// Searches credential holders. Returns null on comm failure. This search is going to be done dynamically on the names. So search strings can be augmented.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public override ACMSCredentialHolderSearchResults SearchCredentialHolders(ACMSSearchCredentialHoldersFilter filter)
        {
            Logger.Trace("AcSystem.SearchCredentialHolders()");

            // Matching is done in memory: every credential holder is fetched with a null filter
            // and then compared here, so the cost grows with the total number of holders rather
            // than with the number of matches.
            IEnumerable<CredentialHolder> credHolders = Plugin.Instance.AcApi.GetCredentialHolders(null);
            if (null == credHolders)
            {
                Logger.Error("AcSystem.SearchCredentialHolders() - Got null credential holder list.");
                // A null list produces an empty, non-partial result instead of null.
                return new ACMSCredentialHolderSearchResults(Enumerable.Empty<ACMSCredentialHolderSearchResult>(), false);
            }

            List<ACMSCredentialHolderSearchResult> matches = new List<ACMSCredentialHolderSearchResult>();

            // A null filter or a blank search string skips matching and returns every holder. When
            // a filter is present, that full list is still cut by SearchLimit further down.
            if (null != filter && !string.IsNullOrWhiteSpace(filter.SearchString))
            {
                // The search string is trimmed, so " smi " searches for "smi".
                string searchString = filter.SearchString.Trim();
                CardHolder cardHolder = null;
                Type stringType = typeof(string);
                string searchTargetStr = null;
                bool isMatch = false;

                // Null holders and holders whose CardHolder is null are skipped with a warning, so
                // they never appear in filtered results.
                foreach (CredentialHolder credHolder in credHolders)
                {
                    isMatch = false;
                    if (null == credHolder)
                    {
                        Logger.Warn("AcSystem.SearchCredentialHolders() - Null credential holder. Will continue with the next credential holder.");
                        continue;
                    }

                    cardHolder = credHolder.CardHolder;
                    if (null == cardHolder)
                    {
                        Logger.Warn("AcSystem.SearchCredentialHolders() - Credential holder with Id = \"{0}\" had a null card holder. Will continue with the next credential holder.", credHolder.InstanceId);
                        continue;
                    }

                    // handle the names by search string
                    foreach (PropertyInfo oPropInfo in cardHolder.GetType().GetProperties())
                    {
                        // Only readable string properties of the card holder are searched.
                        // Properties named InstanceId or Id, in any casing, are excluded, so
                        // identifier strings never cause a match.
                        if (oPropInfo.CanRead && 
                            oPropInfo.PropertyType == stringType &&
                            0 != string.Compare(oPropInfo.Name, "InstanceId", StringComparison.InvariantCultureIgnoreCase) &&
                            0 != string.Compare(oPropInfo.Name, "Id", StringComparison.InvariantCultureIgnoreCase) )
                        {
                            searchTargetStr = (string)oPropInfo.GetValue(cardHolder);
                            // A substring match that ignores case; for example, the property value
                            // "Smith" matches the search "smi". Null and blank values are skipped.
                            if (!string.IsNullOrWhiteSpace(searchTargetStr) && -1 != searchTargetStr.IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase))
                            {
                                isMatch = true;

                                // add the match
                                matches.Add(credHolder.ToAcmsCredHolderSearchResult());
                                // Leaving at the first matching property keeps each holder to one
                                // result. isMatch also tells the badge check below to skip this
                                // holder.
                                break;
                            }
                        }
                    }//end foreach prop

                    // Badges are checked only when no card-holder property matched. A null Badges
                    // collection is skipped.
                    if (!isMatch)
                    {
                        // also check the Badges
                        if (null != credHolder.Badges)
                        {
                            foreach (Badge badge in credHolder.Badges)
                            {
                                // Badge numbers are compared through ToString, so the search "045"
                                // matches badge number 10452. The break keeps each holder to a
                                // single result even if several badges match.
                                if ( -1 != badge.BadgeNum.ToString().IndexOf(searchString, StringComparison.InvariantCultureIgnoreCase) )
                                {
                                    // add this match, and break to the next credential holder
                                    matches.Add(credHolder.ToAcmsCredHolderSearchResult());
                                    break;
                                }
                            }
                        }//end if we have badges
                    }//end if we still don't have a match
                }//end foreach credential holder
            }
            else
            {
                // just return everything
                matches.AddRange(credHolders.Select(credHolder => credHolder.ToAcmsCredHolderSearchResult()));
            }

            IEnumerable<ACMSCredentialHolderSearchResult> finalMatches = matches;
            bool isPartialResult = false;

            // A SearchLimit of zero or less means no limit. With a limit of 2 and 5 matches, the
            // first 2 in fetch order are returned and the result is marked partial. With exactly 2
            // matches, nothing is cut and the result counts as complete.
            if (null != filter && filter.SearchLimit > 0 && matches.Count > filter.SearchLimit)
            {
                isPartialResult = true;
                finalMatches = matches.Take(filter.SearchLimit);
            }

            // An empty result is always reported as complete.
            if (finalMatches.Count() == 0)
            {
                Logger.Debug("AcSystem.SearchCredentialHolders() - Forced isPartialResults to false due to empty search results.");
                isPartialResult = false;
            }

            return new ACMSCredentialHolderSearchResults(finalMatches, isPartialResult);
        }//end SearchCredentialHolders

        /// <summary>
        /// System must return the actual states (or Unknown) for 
        /// all the operationableInstanceIds provided.
        /// </summary>
        /// <param name="operationableInstanceIds"></param>
        /// <returns></returns>
        public override IEnumerable<ACMSState> GetStates(IEnumerable<string> operationableInstanceIds)
        {
            Logger.Trace("AcSystem.GetStates()");

            List<ACMSState> states = new List<ACMSState>();
            
            // Without an API object, every requested id gets an Unknown state; a null state map
            // below is handled the same way. Ids that are blank or have an unrecognised shape are
            // dropped by setStatesAllUnknown, so the list returned can be shorter than the ids
            // requested.
            if (null == Plugin.Instance.AcApi)
            {
                Logger.Error("AcSystem.GetStates() - Null API instance.");
                setStatesAllUnknown(operationableInstanceIds, states);
                return states;
            }

            // now get the states
            Dictionary<string, State> stateMap = Plugin.Instance.AcApi.GetStates(operationableInstanceIds);
            if (null == stateMap)
            {
                Logger.Error("AcSystem.GetStates() - Failed to get states.");
                setStatesAllUnknown(operationableInstanceIds, states);
                return states;
            }

            
            // either got data, or not and got back unknown states.
            State state = null;
            // The output follows the order of operationableInstanceIds. Each id found in the map
            // is converted with ToAcmsState, and each missing id gets an Unknown state in its
            // place.
            foreach (string sOpId in operationableInstanceIds)
            {
                if (stateMap.TryGetValue(sOpId, out state))
                {
                    states.Add(state.ToAcmsState());
                }
                else
                {
                    Logger.Warn("AcSystem.GetStates() - Failed to get state for instance id = \"{0}\" from state map. Will return \"unknown\" state.", sOpId);
                    // otherwise, set a blank/unknown
                    // The same helper handles a single missing id by wrapping it in a one-element
                    // array.
                    setStatesAllUnknown(new string[] {sOpId}, states);
                }
            }

            // log state dump if debug
            if (Logger.IsDebugEnabled)
            {
                // The dump runs only when debug logging is enabled, because it walks every state
                // and builds a single string.
                dumpStates(states);
            }

            return states;
        }//end GetStates()

        //------ internal callbacks invoked by POCO Access Client -------//

        /// <summary>
        /// credential holder changed event
        /// </summary>
        /// <param name="credHolder"></param>
        public void handleCredentialHolderChanged(ACMSCredentialHolder credHolder)
        {
            // A null holder is logged and nothing is fired.
            if (null == credHolder)
            {
                Logger.Error("AcSystem.handleCredentialHolderChanged() - Null credential holder.");
                return;
            }

            // The framework call takes a collection, so the single holder is wrapped in a
            // one-element list.
            List<ACMSCredentialHolder> credHolders = new List<ACMSCredentialHolder>();
            credHolders.Add(credHolder);

            Logger.Debug("AcSystem.handleCredentialHolderChanged() - Fired credential holder changed event to MIP.");

            // Raised under this instance's Id, the same id used for events and state changes.
            ACMSSystemEvents.FireCredentialHoldersChanged(Id, credHolders);
        }//end handleCredentialHolderChanged()


        /// <summary>
        /// events occurred callback
        /// </summary>
        /// <param name="events"></param>
        public void handleEventsOccured(List<ACMSEvent> events)
        {
            if (null == events)
            {
                Logger.Error("AcSystem.handleEventsOccured() - Null event list.");
                return;
            }

            // Null lists are logged as errors, while empty lists are logged only at debug level.
            // In both cases nothing is fired, so the framework only receives non-empty batches.
            if (0 == events.Count)
            {
                Logger.Debug("AcSystem.handleEventsOccured() - No events.");
                return;
            }

            Logger.Debug("AcSystem.handleEventsOccured() - Fired {0} events to MIP.", events.Count);

            // The list is passed through under this instance's Id without being copied or
            // filtered.
            ACMSSystemEvents.FireEventsOccured(Id, events);
        }//end handleEventsOccured()

        /// <summary>
        /// state change event handler
        /// </summary>
        /// <param name="states"></param>
        public void handleStateChanged(List<ACMSState> states)
        {
            if (null == states)
            {
                Logger.Error("AcSystem.handleStateChanged() - Invalid args.");
                return;
            }

            // As with events, null and empty lists stop here, so FireStatesChanged is only called
            // with at least one state.
            if (0 == states.Count)
            {
                Logger.Debug("AcSystem.handleStateChanged() - No states.");
                return;
            }

            Logger.Debug("AcSystem.handleStateChanged() - Fired {0} state changes to MIP.", states.Count);

            ACMSSystemEvents.FireStatesChanged(Id, states);
        }//end handleStateChanged()

        //----- IDispose Members -----//
        public void Dispose()
        {
            // Dispose(true) disconnects the shared API. SuppressFinalize then removes the object
            // from the finalization queue.
            Dispose(true);
            GC.SuppressFinalize(this);
        }//end Dispose()

        //---- Protected Members ------------//

        /// <summary>
        /// fire the close event
        /// </summary>
        protected void FireClosingEvent()
        {
            // The null check skips raising the event when no handler is subscribed. A fresh
            // EventArgs is created for each raise.
            if (this.Closing != null)
            {
                Closing(this, new EventArgs());
            }
        }//end FireClosingEvent()

        /// <summary>
        /// disposal helper
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path disconnects; Dispose(false) does nothing. An override in a
            // derived class must call this base method to keep the disconnect.
            if (disposing)
            {
                Disconnect();
            }
        }//end Dispose(bool disposing)

        //----- Private Members ---------//
        private SystemProperties Properties
        {
            get
            {
                return m_props;
            }
        }//end get

        /// <summary>
        /// helper for checking the connection state
        /// </summary>
        private void checkConnected()
        {
            // Connect is called only when the API reports no active connection. When SetProperties
            // runs on a system that is already connected, the running connection is left as it is.
            if (!Plugin.Instance.AcApi.IsApiConnected())
            {
                Connect();
            }
        }//end checkConntected()

        /// <summary>
        /// this is a helper fn to handle the condition where a mip "State" is requests from the api, 
        /// but the api is either not connected, or does not have a valid ip address for the
        /// currently requested instance. in this case the spec say we have to return Unknown states.
        /// </summary>
        /// <param name="operationableInstanceIds"></param>
        /// <param name="states"></param>
        private void setStatesAllUnknown(IEnumerable<string> operationableInstanceIds, List<ACMSState> states)
        {
            // A single State object is reused for every id. Value is set to Unknown once, and
            // InstanceId and Type are overwritten before each ToUnknownAcmsState call, whose
            // result is added to the list.
            State oUnknownState = new State();
            oUnknownState.Value = State.TValue.Unknown;
            foreach (string sOpId in operationableInstanceIds)
            {
                // Blank ids are logged and dropped, so no state is produced for them.
                if (string.IsNullOrWhiteSpace(sOpId))
                {
                    Logger.Error("AcSystem.setStatesAllUnknown() - Null or blank instance id.");
                    continue;
                }

                oUnknownState.InstanceId = sOpId;

                // idea is to get type based on the first few letters.
                // door types begin with "Door|", ... 
                if (sOpId.StartsWith("Server|"))
                {
                    // Prefix checks are case-sensitive and are tried in this order; for example,
                    // "Door|7" gives a Door state and "Server|HOST1" a Server state.
                    oUnknownState.Type = State.TType.Server;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (sOpId.StartsWith("Door|"))
                {
                    oUnknownState.Type = State.TType.Door;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (sOpId.StartsWith("Panel|"))
                {
                    oUnknownState.Type = State.TType.Panel;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (sOpId.StartsWith("Input|"))
                {
                    oUnknownState.Type = State.TType.Input;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (sOpId.StartsWith("Output|"))
                {
                    oUnknownState.Type = State.TType.Output;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (sOpId.StartsWith("IoControlModule|"))
                {
                    oUnknownState.Type = State.TType.IoControlModule;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else if (-1 != sOpId.IndexOf("Lnl_Reader", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Readers are recognised by "Lnl_Reader" anywhere in the id, ignoring case,
                    // but only after every prefix test has failed. An id such as
                    // "Panel|Lnl_Reader" therefore still yields a Panel state.
                    oUnknownState.Type = State.TType.Reader;
                    states.Add(oUnknownState.ToUnknownAcmsState());
                }
                else
                {
                    // Ids that match no rule are logged and produce no state, so the caller gets
                    // fewer states than ids.
                    Logger.Error("AcSystem.setStatesAllUnknown() - Unexpected type of instance id = \"{0}\".", sOpId);
                }//end if

            }//end foreach

        }//end setStatesAllUnknown()

        /// <summary>
        /// internal state dump for debug
        /// </summary>
        /// <param name="states"></param>
        private void dumpStates(List<ACMSState> states)
        {
            if (null == states)
            {
                return;
            }

            // A header line is followed by one line per state, and the whole dump is logged as a
            // single debug message.
            StringBuilder buf = new StringBuilder("AcSystem State Dump:" + Environment.NewLine);
            string stateTypeIds = null;
            foreach (ACMSState state in states)
            {
                if (null == state)
                {
                    // A null entry still produces a line, so the dump has one line per list entry.
                    buf.AppendLine("\tNull state");
                    continue;
                }

                // "none" is both the text shown when a state has no type ids and the marker that
                // nothing has been collected yet. For the ids "A" and "B", the loop yields "A, B".
                stateTypeIds = "none";
                if (null != state.StateTypeIds)
                {
                    foreach (string stateTypeId in state.StateTypeIds)
                    {
                        if ("none" == stateTypeIds)
                        {
                            stateTypeIds = stateTypeId;
                        }
                        else
                        {
                            stateTypeIds = stateTypeIds + ", " + stateTypeId;
                        }
                    }//end foreach type id
                }

                // Fills FMT_STATE_LINE; for example, a tab followed by InstanceId = "Door|7",
                // IconKey = "Door.png", StateTypeIds = "A, B".
                buf.AppendLine(String.Format(FMT_STATE_LINE, state.OperationableInstanceId, state.IconKey, stateTypeIds));
            }//end foreach state

            Logger.Debug(buf.ToString());
        }//end dumpStates()

    }//end class AcSystem
}//end namespace OnGuard
