/*
 * Central table of the names and numbers the OnGuard integration shares. It holds the WMI
 * namespace paths and the WMI class, property, method and parameter names used against the OnGuard
 * data conduit, along with the settings keys, their descriptions and defaults, the date and ID
 * formats, and the unit conversions. It holds no mutable state. Most members are compile-time
 * constants whose values are copied into every assembly that uses them, so changing one requires
 * rebuilding those callers. The few static readonly members are computed once, when the class is
 * first used. Composite IDs are built by joining a type prefix and a value with "|", and the
 * separator arrays let such strings be split back apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace elrevex.onguard
{
    public static class Constants
    {
        //WMI names
        public readonly static string WMI_NS_DATA_CONDUIT_MACHINE_NAME_2_0 = "\\\\" + Environment.MachineName + "\\ROOT\\OnGuard:";
        /// <summary>
        /// The 2_0 path above embeds this computer's name at type initialisation, so a machine
        /// named HOST1 gives \\HOST1\ROOT\OnGuard:. This 1_0 path uses the dot form WMI accepts for
        /// the local machine. Both end with a colon, so a class name can be appended directly, as
        /// in ...ROOT\OnGuard:Lnl_Reader.
        /// </summary>
        public readonly static string WMI_NS_DATA_CONDUIT_MACHINE_NAME_1_0 = "\\\\.\\ROOT\\OnGuard:";
        /// <summary>
        /// The same namespace without a machine prefix or a trailing colon.
        /// </summary>
        public const string WMI_NS_DATA_CONDUIT = "ROOT\\OnGuard";
        public const string WMI_CLS_AREA = "Lnl_Area";
        public const string WMI_CLS_ALARM = "Lnl_Alarm";
        public const string WMI_CLS_READER = "Lnl_Reader";
        public const string WMI_CLS_CARDHOLDER = "Lnl_Cardholder";
        public const string WMI_CLS_CARDHOLDER_BADGE = "Lnl_CardholderBadge";
        public const string WMI_CLS_CARDHOLDER_MULTIMEDIA_OBJECT = "Lnl_CardholderMultimediaObject";
        public const string WMI_CLS_DATA_CONDUIT_MANAGER = "Lnl_DataConduITManager";//NOTE: cannot be renamed
        public const string WMI_CLS_BADGE = "Lnl_Badge";
        public const string WMI_CLS_BADGE_TYPE = "Lnl_BadgeType";
        public const string WMI_CLS_MULTIMEDIA_OBJECT = "Lnl_MultimediaObject";
        public const string WMI_CLS_READER_ENTERS_AREA = "Lnl_ReaderEntersArea";
        public const string WMI_CLS_READER_EXITS_AREA = "Lnl_ReaderExitsArea";
        public const string WMI_CLS_ACCESS_EVENT = "Lnl_AccessEvent";
        public const string WMI_CLS_STATUS_CHANGE_EVENT = "Lnl_StatusChangeEvent";
        public const string WMI_CLS_OTHER_SECURITY_EVENT = "Lnl_OtherSecurityEvent";        
        public const string WMI_CLS_LOGGED_EVENTS = "Lnl_LoggedEvent";
        public const string WMI_CLS_INCOMING_EVENT = "Lnl_IncomingEvent";
        public const string WMI_CLS_PANEL = "Lnl_Panel";
        public const string WMI_CLS_READER_INPUT_1 = "Lnl_ReaderInput1";
        public const string WMI_CLS_READER_INPUT_2 = "Lnl_ReaderInput2";
        public const string WMI_CLS_READER_OUTPUT_1 = "Lnl_ReaderOutput1";
        public const string WMI_CLS_READER_OUTPUT_2 = "Lnl_ReaderOutput2";
        public const string WMI_CLS_ALARM_PANEL = "Lnl_AlarmPanel";
        public const string WMI_CLS_ALARM_INPUT = "Lnl_AlarmInput";
        public const string WMI_CLS_ALARM_OUTPUT = "Lnl_AlarmOutput";
        /// <summary>
        /// These are standard intrinsic WMI event classes, raised when an instance of a watched
        /// class is modified, created or deleted. The changed object is carried in TargetInstance,
        /// and modification events also carry PreviousInstance; both property names are declared
        /// below.
        /// </summary>
        public const string WMI_CLS_INSTANCE_MOD_EVENT = "__InstanceModificationEvent";
        public const string WMI_CLS_INSTANCE_CREATE_EVENT = "__InstanceCreationEvent";
        public const string WMI_CLS_INSTANCE_DELETE_EVENT = "__InstanceDeletionEvent";

        /// <summary>
        /// Properties are looked up by these strings, so each value must match the provider's
        /// spelling, which does not always follow the constant's name. For example,
        /// WMI_PROP_BIRTHDATE is Bdate, WMI_PROP_MIDDLENAME is MidName and WMI_PROP_IDENT_NUMBER is
        /// SSNO.
        /// </summary>
        public const string WMI_PROP_ACCESS_RESULT = "AccessResult";
        public const string WMI_PROP_ACCOUNT = "Account";
        public const string WMI_PROP_ACTIVATE = "Activate";
        public const string WMI_PROP_ADDR1 = "Addr1";
        public const string WMI_PROP_ALARM = "Alarm";
        public const string WMI_PROP_ALARM_PANEL_ID = "AlarmPanelId";
        public const string WMI_PROP_ALLOWED_VISITORS = "AllowedVisitors";
        public const string WMI_PROP_APB_EXEMPT = "APBExempt";
        public const string WMI_PROP_AREA = "Area";
        public const string WMI_PROP_AREA_ENTERED_ID = "AreaEnteredID";
        public const string WMI_PROP_AREA_EXITED_ID = "AreaExitedID";
        public const string WMI_PROP_ASSET_ID = "AssetID";
        public const string WMI_PROP_BADGE = "Badge";
        public const string WMI_PROP_BADGE_ID = "BadgeId";
        public const string WMI_PROP_BADGE_KEY = "BadgeKey";
        public const string WMI_PROP_BADGE_TYPE_CLASS = "BadgeTypeClass";
        public const string WMI_PROP_BIRTHDATE = "Bdate";
        public const string WMI_PROP_CARD_HOLDER_ENTERED = "CardholderEntered";
        public const string WMI_PROP_CARD_NUMBER = "CardNumber";
        public const string WMI_PROP_CITY = "City";
        public const string WMI_PROP_COMM_STATUS = "CommunicationStatus";
        public const string WMI_PROP_CONTROLTYPE = "ControlType";
        public const string WMI_PROP_DATA = "Data";
        public const string WMI_PROP_DATATYPE = "DataType";
        public const string WMI_PROP_DEACTIVATE = "Deactivate";
        public const string WMI_PROP_DEADBOLT_OVERRIDE = "Deadbolt_Override";
        public const string WMI_PROP_DEFAULT_DOOR = "Default_Door";
        public const string WMI_PROP_DESCRIPTION = "Description";
        public const string WMI_PROP_DEST_EXEMPT = "Dest_Exempt";
        public const string WMI_PROP_DEVICE_ID = "DeviceId";
        public const string WMI_PROP_DOOR_ID = "DoorId";
        public const string WMI_PROP_DURATION = "Duration";
        public const string WMI_PROP_DURESS = "Duress";
        public const string WMI_PROP_ELEVATOR_FLOOR = "ElevatorFloor";
        public const string WMI_PROP_EMAIL = "Email";
        public const string WMI_PROP_EVENT_ID = "EventId";
        public const string WMI_PROP_EVENT_PARAM_DESCR = "EventParamDescription";
        public const string WMI_PROP_EXTENDED_ID = "ExtendedID";
        public const string WMI_PROP_EXTEND_OPEN_TIME = "ExtendedOpenTime";
        public const string WMI_PROP_EXTEND_STRIKE_HELD = "Extend_Strike_Held";
        public const string WMI_PROP_EXTEND_STRIKE_TIME = "ExtendedStrikeTime";
        public const string WMI_PROP_OFFICE_EXTENSION = "Ext";
        public const string WMI_PROP_FACILITY_CODE = "FacilityCode";
        public const string WMI_PROP_FIRSTNAME = "FirstName";
        public const string WMI_PROP_HELD_OPEN_TIME = "HeldOpenTime";
        public const string WMI_PROP_HOSTNAME = "HostName";
        public const string WMI_PROP_ID = "Id";
        public const string WMI_PROP_INPUT_ID = "InputId";
        public const string WMI_PROP_INTERNAL_ID = "InternalId";
        public const string WMI_PROP_IS_ACTIVE = "IsActive";
        public const string WMI_PROP_IS_DISPOSABLE = "IsDisposable";
        public const string WMI_PROP_IS_ENTRANCE_RDR = "IsEntranceReader";
        public const string WMI_PROP_IS_EXIT_RDR = "IsExitReader";
        public const string WMI_PROP_IS_GRANT = "IsGrant";
        public const string WMI_PROP_IS_ONLINE = "IsOnline";
        public const string WMI_PROP_IS_READABLE_CARD = "IsReadableCard";
        public const string WMI_PROP_ISSUE_CODE = "IssueCode";
        public const string WMI_PROP_LAST_CHANGED = "LastChanged";
        public const string WMI_PROP_LASTNAME = "LastName";
        public const string WMI_PROP_LAST_PRINT = "LastPrint";
        public const string WMI_PROP_MIDDLENAME = "MidName";
        public const string WMI_PROP_MODE = "Mode";
        public const string WMI_PROP_MULTIMEDIA_OBJECT = "MultimediaObject";
        public const string WMI_PROP_MUST_ACKNOWLEDGE = "MustAcknowledge";
        public const string WMI_PROP_NAME = "Name";
        public const string WMI_PROP_NEW_STATUS = "NewStatus";
        public const string WMI_PROP_OBJECTTYPE = "ObjectType";
        public const string WMI_PROP_OLD_STATUS = "OldStatus";
        public const string WMI_PROP_OFFICE_PHONE = "OPhone";
        public const string WMI_PROP_OUTPUT_ID = "OutputId";
        public const string WMI_PROP_PANEL_ADDR = "PanelAddress";
        public const string WMI_PROP_PANEL_ID = "PanelId";
        public const string WMI_PROP_PANEL_TYPE = "PanelType";
        public const string WMI_PROP_PASSAGE_MODE = "Passage_Mode";
        public const string WMI_PROP_PATH = "Path";
        public const string WMI_PROP_PERSON = "Person";
        public const string WMI_PROP_PERSON_ID = "PersonId";
        public const string WMI_PROP_PHONE = "Phone";
        public const string WMI_PROP_PORT = "Port";
        public const string WMI_PROP_PREVIOUS_INSTANCE = "PreviousInstance";
        public const string WMI_PROP_PRINTS = "Prints";
        public const string WMI_PROP_PRIORITY = "Priority";
        public const string WMI_PROP_READER = "Reader";
        public const string WMI_PROP_READER_ID = "ReaderId";
        public const string WMI_PROP_READER_NUMBER = "ReaderNumber";
        public const string WMI_PROP_SECONDARY_DEVICE_ID = "SecondaryDeviceID";
        public const string WMI_PROP_SEGMENT_ID = "SegmentId";
        public const string WMI_PROP_SERIAL_NUMBER = "SerialNumber";
        public const string WMI_PROP_IDENT_NUMBER = "SSNO";
        public const string WMI_PROP_STATE = "State";
        public const string WMI_PROP_STATUS = "Status";
        public const string WMI_PROP_STRIKE_TIME = "StrikeTime";
        public const string WMI_PROP_SUBTYPE = "SubType";
        public const string WMI_PROP_TARGET_INSTANCE = "TargetInstance";
        public const string WMI_PROP_TIME = "Time";
        public const string WMI_PROP_TIME_ATTENDANCE_TYPE = "TimeAttendanceType";
        public const string WMI_PROP_TIME_CREATED = "Time_Created";
        public const string WMI_PROP_TYPE = "Type";
        public const string WMI_PROP_WORKSTATION = "WorkStation";
        public const string WMI_PROP_ZIPCODE = "Zip";



        // values of the Lnl.ObjectType parameter for a card holder's multimedia object
        public const int WMI_OBJECT_TYPE_PHOTO = 1;
        // values of the Lnl_MultimediaObject.ImageType property
        public const int WMI_IMAGE_TYPE_NORMAL = 0;
        public const int WMI_IMAGE_TYPE_CHROMAKEY = 1;

        public const int WMI_PROP_VALUE_STATUS_ACTIVE = 1;

        //reader commands
        public const string WMI_FN_READER_GET_MODE = "GetMode";
        /// <summary>
        /// These are method names for invoking on reader instances. GetHardwareStatus appears again
        /// below as a separate constant with the same string, so editing one leaves the other
        /// unchanged.
        /// </summary>
        public const string WMI_FN_READER_SET_MODE = "SetMode";
        public const string WMI_FN_READER_OPEN_DOOR = "OpenDoor";
        public const string WMI_FN_READER_GET_HARDWARE_STATUS = "GetHardwareStatus";

        public const string WMI_FN_GET_CURRENT_USER = "GetCurrentUser";
        public const string WMI_FN_GET_HARDWARE_STATUS = "GetHardwareStatus";
        public const string WMI_FN_UPDATE_HARDWARE_STATUS = "UpdateHardwareStatus";

        public const string WMI_FN_INPUT_MASK = "Mask";
        public const string WMI_FN_INPUT_UNMASK = "Unmask";

        /// <summary>
        /// Activate and Deactivate hold the same strings as WMI_PROP_ACTIVATE and
        /// WMI_PROP_DEACTIVATE but are separate constants, so method names and property names can
        /// change independently.
        /// </summary>
        public const string WMI_FN_OUTPUT_ACTIVATE = "Activate";
        public const string WMI_FN_OUTPUT_DEACTIVATE = "Deactivate";
        public const string WMI_FN_OUTPUT_PULSE = "Pulse";        

        /// <summary>
        /// The WMI_FN_PARAM_ entries that follow are named parameters passed by name when invoking
        /// methods such as AcknowledgeAlarm.
        /// </summary>
        public const string WMI_FN_ACK_ALARM = "AcknowledgeAlarm";
        public const string WMI_FN_PARAM_MODE = "Mode";
        public const string WMI_FN_PARAM_CURRENT_ACK_STATUS = "CurrentAckStatus";
        public const string WMI_FN_PARAM_SERIAL_NUMBER = "SerialNumber";
        public const string WMI_FN_PARAM_COMM_SERVER_HOST_NAME = "CommServerHostName";
        public const string WMI_FN_PARAM_PANEL_ID = "PanelID";
        public const string WMI_FN_PARAM_ALARM_ID = "AlarmID";
        public const string WMI_FN_PARAM_ALARM_TIME = "AlarmTime";
        public const string WMI_FN_PARAM_ACK_STATUS = "AckStatus";
        public const string WMI_FN_PARAM_ACK_NOTES = "AckNotes";
        public const string WMI_FN_PARAM_SIMULTANEOUS_ACK_STATUS = "SimultaneousAckStatus";

        /// <summary>
        /// This is the standard output parameter in which WMI returns a method's result after
        /// invocation.
        /// </summary>
        public const string WMI_RETURN_VALUE = "ReturnValue";

        public const int ACK_STATUS_YES = 1; //acknowledging the alarm; this will close the alarm
        public const int ACK_STATUS_NOTE = 2; //adding a note; the alarm is NOT closed

        public const int ALARM_STATUS_ACK = 4; //text property "alarm.status"
        public const int ALARM_STATUS_CLOSED = 11;//text property "alarm.status"

        /// <summary>
        /// The trailing space means an appended name reads as separate words: "OnGuard " + "Reader"
        /// gives "OnGuard Reader".
        /// </summary>
        public const String ONGUARD_PREFIX = "OnGuard ";
        public const String CONCAT_ID_SEP = "|";
        /// <summary>
        /// This is the single-element array form that String.Split(string[], StringSplitOptions)
        /// expects; splitting "Door|12" with it yields "Door" and "12".
        /// </summary>
        public readonly static String[] CONCAT_ID_SEP_ARRAY = new String[] { CONCAT_ID_SEP };
        public const String EQUALS = "=";
        public const String QUOTE = "\"";
        public const String DOT = ".";
        public const String COMMA = ",";
        /// <summary>
        /// This is the same array form for commas, so "a,b,c" splits into three parts.
        /// </summary>
        public readonly static String[] COMMA_SEP_ARRAY = new String[] { COMMA };
        public const String BLANK = "";
        public const String BACKSLASH = "\\";
        public const String COMMENT = "//";

        /// <summary>
        /// These are unit factors; the millisecond timeouts below are built by multiplying with
        /// them.
        /// </summary>
        public const int SECS_TO_MILLISECS = 1000;
        /// <summary>
        /// The constructor arguments are hours, minutes and seconds, so 0, 1, 0 gives exactly one
        /// minute.
        /// </summary>
        public static readonly TimeSpan STATUS_LOG_INTERVAL = new TimeSpan(0 /*hr*/, 1 /*min*/, 0 /*sec*/);

        public const int MINUTES_TO_SECS = 60;
        /// <summary>
        /// 60 * 1000 = 60000 milliseconds per minute, folded at compile time because both operands
        /// are const.
        /// </summary>
        public const int MINUTES_TO_MILLISECS = MINUTES_TO_SECS * SECS_TO_MILLISECS;

        /// <summary>
        /// 3 * 1000 gives 3000 ms here, and 10 * 1000 gives 10000 ms for FIRE_ALL_TIMEOUT.
        /// </summary>
        public const int THREAD_ABORT_TIMEOUT = 3 * SECS_TO_MILLISECS;
        public const int FIRE_ALL_TIMEOUT = 10 * SECS_TO_MILLISECS;

        /// <summary>
        /// This is a character class of CR and LF with +, so a run such as "\r\n\r\n" matches as
        /// one piece; replacing matches with a space turns "a\r\n\r\nb" into "a b".
        /// </summary>
        public const String REGEX_ANY_NEW_LINE_CHAR = "[\\r\\n]+";


        //Elrevex hardware defaults
        public const string ELREVEX_DATABASE_NAME_DEFAULT = "AccessControl";
        public const string HW_EVENT_DESCR_GENERIC = "Hardware event";
        public const string DEVICE_NAME = "DeviceName";
        /// <summary>
        /// -1 is the sentinel for "no identifier".
        /// </summary>
        public const int NO_ID = -1;
        public const string NO_DOOR_NAME = "Unnamed Door";
        /// <summary>
        /// Each prefix ends with the "|" separator, so an ID such as "Panel|3" splits with
        /// CONCAT_ID_SEP_ARRAY into "Panel" and "3". Changing CONCAT_ID_SEP changes every prefix
        /// along with it.
        /// </summary>
        public const string DOOR_ID_PREFIX = "Door" + CONCAT_ID_SEP;
        public const string SERVER_ID_PREFIX = "Server" + CONCAT_ID_SEP;
        public const string PANEL_ID_PREFIX = "Panel" + CONCAT_ID_SEP;
        public const string INPUT_ID_PREFIX = "Input" + CONCAT_ID_SEP;
        public const string OUTPUT_ID_PREFIX = "Output" + CONCAT_ID_SEP;
        public const string IOCTRLMOD_ID_PREFIX = "IoControlModule" + CONCAT_ID_SEP;
        public const string MASK_GROUP_ID_PREFIX = "MaskGroup" + CONCAT_ID_SEP;
        /// <summary>
        /// A fresh dictionary is built on every call, so a caller can modify its copy without
        /// affecting later calls. The keys are the PROP_DB_ constants declared further down, which
        /// a const may reference before its declaration. Integrated security defaults to false, so
        /// the user name and password entries apply, and no instance name entry is included.
        /// </summary>
        public static Dictionary<string, object> getDefaultDbConnectionProperties()
        {
            // Values are stored as object, so the integrated-security flag is a boxed bool and has
            // to be unboxed as bool when read.
            return new Dictionary<string, object>
            {
              { PROP_DB_MACHINE_NAME, Environment.MachineName },
              { PROP_DB_NAME, ELREVEX_DATABASE_NAME_DEFAULT},
              { PROP_DB_USER_NAME, "sa" },
              { PROP_DB_USES_INTEGRATED_SECURITY, false },
              { PROP_DB_PASSWORD, "<db-password>" },
            };
        }

        //DATE TIME FORMATS
        public const string FMT_DATETIME_UTC = "yyyyMMddHHmmss.FFFFFFzzz";
        /// <summary>
        /// Both are DateTime.ToString patterns. The F specifiers drop trailing fractional zeros, so
        /// half a second past 09:15:02 prints as 09:15:02.5 here; with a zero fraction the digits
        /// and the preceding dot are dropped. The first pattern gives fourteen digits, up to six
        /// fraction digits and an offset such as +02:00.
        /// </summary>
        public const string FMT_DATETIME_EVENT_TIME = "yyyy-MM-dd HH:mm:ss.FFF";

        //data conduit defaults config file properties
        public const string PROP_CONFIG_FILE_NAME = "OnGuardPropDefaults.txt";
        /// <summary>
        /// These are the setting keys of the defaults file named above. Every one has a matching
        /// _DESCR text below, and all but the connection profile and the database keys also have a
        /// _DEFAULT value.
        /// </summary>
        public const string PROP_DB_MACHINE_NAME = "DbMachineName";   
        public const string PROP_DB_INSTANCE_NAME = "DbInstanceName";
        public const string PROP_DB_NAME = "DbName";
        public const string PROP_DB_USER_NAME = "DbUserName";
        public const string PROP_DB_PASSWORD = "DbPassword";
        public const string PROP_DB_USES_INTEGRATED_SECURITY = "DbUsesIntegratedSecurity";
        public const string PROP_CONN_PROFILE_NAME = "ConnectionProfileName";
        public const string PROP_EVENT_PROCESS_BATCH_SIZE = "EventProcessBatchSize";
        public const string PROP_EVENT_PROCESS_SLEEP_INTERVAL = "EventProcessSleepInterval";
        public const string PROP_CRED_HOLDER_PROCESS_SLEEP_INTERVAL = "CardHolderProcessSleepInterval";
        public const string PROP_DO_EVENT_PROPAGATION = "DoEventPropagation";
        public const string PROP_READER_POLLING_INTERVAL = "ReaderPollingInterval";
        public const string PROP_LIVE_PROPERTY_UPDATE_INTERVAL = "LivePropertyUpdateInterval";
        public const string PROP_DO_PROCESS_STATE_CHANGES = "DoProcessStateChanges";
        public const string PROP_DISABLE_COMMANDS = "DisableCommands";
        public const string PROP_EVENT_CMD_TIMEOUT = "EventCommandTimeout";

        /// <summary>
        /// Description texts, paired with the settings keys above by matching name.
        /// </summary>
        public const string DB_MACHINE_NAME_DESCR = "Name of the computer hosting the Elrevex OnGuard SQL Server instance";
        public const string DB_INSTANCE_NAME_DESCR = "Name of the SQL Server instance hosting the Elrevex OnGuard Access Control database";
        public const string DB_NAME_DESCR = "Name of the Elrevex OnGuard Access Control database";
        public const string DB_USER_NAME_DESCR = "User name to login to the Elrevex OnGuard Access Control database";
        public const string DB_PASSWORD_DESCR = "Password to login to the Elrevex OnGuard Access Control database";
        public const string DB_USES_INTEGRATED_SECURITY_DESCR = "Flag indicating if the Elrevex OnGuard Access Control database uses integrated security. If false, the database user name and password is required";
        public const string CONN_PROFILE_NAME_DESCR = "Name of the connection profile. This is typically the fully-qualified domain name of the ACM Server machine.";

        /// <summary>
        /// The units differ per setting: milliseconds for the event sleep, minutes for card holder
        /// refresh and reader polling, and seconds for live updates and the command timeout. The
        /// _DEFAULT values below are in the same units.
        /// </summary>
        public const string EVENT_PROCESS_BATCH_SIZE_DESCR = "The number of events to process in a single batch.";
        public const string EVENT_PROCESS_SLEEP_INTERVAL_DESCR = "The time to sleep between processing event batches (in milliseconds). Must be > zero.";
        public const string CRED_HOLDER_PROCESS_SLEEP_INTERVAL_DESCR = "The time to sleep between refreshing card holders (in minutes). Must be > zero.";
        public const string DO_EVENT_PROPAGATION_DESCR = "Flag controlling whether event/state propagation is done (e.g. if true, and a panel goes offline, offline events and state changes are also fired for the panel's child hardware).";
        public const string READER_POLLING_INTERVAL_DESCR = "The time to sleep between freshing reader information (in minutes).  Must be > zero.";
        public const string LIVE_PROPERTY_UPDATE_INTERVAL_DESCR = "The time to wait before updating a device's live properties (e.g. reader mode, device hardware status) (in seconds). Must be >= zero.";
        public const string DO_PROCESS_STATE_CHANGES_DESCR = "Flag indicating if state-related events are created. Events received from OnGuard are always processed regardless of this setting.";
        public const string DISABLE_COMMANDS_DESCR = "Flag indicating if device commands will be accessible (e.g. in Smart Client maps).";
        public const string EVENT_CMD_TIMEOUT_DESCR = "The time to wait before termniating an event-related database query (in seconds). Must be >= 30.";

        /// <summary>
        /// This value is in minutes, and no PROP_ key above pairs with it.
        /// </summary>
        public const uint READER_SUPPL_INFO_INTERVAL_DEFAULT = 3; /*minutes*/
        public const uint EVENT_PROCESS_BATCH_SIZE_DEFAULT = 50;
        /// <summary>
        /// 5 * 1000 = 5000 milliseconds between event batches.
        /// </summary>
        public const uint EVENT_PROCESS_SLEEP_INTERVAL_DEFAULT = 5 * SECS_TO_MILLISECS;/*milliseconds*/
        /// <summary>
        /// MINUTES_TO_SECS is reused only for its value of 60. In minutes it gives one hour for
        /// card holder refresh and reader polling, and in seconds it gives one minute for live
        /// property updates.
        /// </summary>
        public const uint CRED_HOLDER_PROCESS_SLEEP_INTERVAL_DEFAULT = MINUTES_TO_SECS;/*1 hour*/
        public const uint READER_POLLING_INTERVAL_DEFAULT = MINUTES_TO_SECS; /*1 hour*/
        public const uint LIVE_PROPERTY_UPDATE_INTERVAL_DEFAULT = MINUTES_TO_SECS; /*1 minute*/
        public const bool DO_EVENT_PROPAGATION_DEFAULT = true;
        public const bool DO_PROCESS_STATE_CHANGES_DEFAULT = true;
        /// <summary>
        /// Commands start disabled, while event propagation and state-change processing both start
        /// enabled.
        /// </summary>
        public const bool DISABLE_COMMANDS_DEFAULT = true;

        //Minimum value is 30.
        //Database command control property.
        public const uint EVENT_CMD_TIMEOUT_DEFAULT = 30;

        /// <summary>
        /// Joins a machine name and an instance name into a SQL Server named-instance data source,
        /// so HOST1 and SQLEXPRESS give HOST1\SQLEXPRESS; the doubled backslash in the literal is a
        /// single character.
        /// </summary>
        public const string FMT_DB_NAMED_INSTANCE_DATASOURCE = "{0}\\{1}";


        //SOAP formats
        public const string FMT_CARD_HOLDER_ID_STR_1 = "Lnl_Cardholder.ID=\"{0}\"";
        /// <summary>
        /// The two forms differ only in quoting the value: ID 42 gives Lnl_Cardholder.ID="42" with
        /// the first and Lnl_Cardholder.ID=42 with the second.
        /// </summary>
        public const string FMT_CARD_HOLDER_ID_STR_2 = "Lnl_Cardholder.ID={0}";

        /// <summary>
        /// The auxiliary point numbers are 1 and 2 for inputs and 17 and 18 for outputs, named to
        /// pair with the ReaderInput1/2 and ReaderOutput1/2 classes above.
        /// </summary>
        public const int READER_AUX_INPUT_ID_1 = 1;
        public const int READER_AUX_INPUT_ID_2 = 2;
        public const int READER_AUX_OUTPUT_ID_1 = 17;
        public const int READER_AUX_OUTPUT_ID_2 = 18;

        /// <summary>
        /// The event type codes are not consecutive (0, 1, 2, 4, 19), so comparisons have to use
        /// these exact values rather than ranges.
        /// </summary>
        public const int EVENTTYPE_ACCESS_GRANTED = 0;
        public const int EVENTTYPE_ACCESS_DENIED = 1;
        public const int EVENTTYPE_DURESS = 2;
        public const int EVENTTYPE_SYSTEM = 4;
        public const int EVENTTYPE_TROUBLE = 19;
        
        public const string NO_ENTRY_MADE = "no entry made";


        /// <summary>
        /// A fixed string rather than a generated ID, so every use refers to the same instance.
        /// </summary>
        public const string CRED_HOLDERS_UPDATING_INSTANCE_ID = "StaticCredHolderLoadingInstanceId";
        public const string CRED_HOLDERS_UPDATING = "Cardholder updating in progress...";
    }
}
