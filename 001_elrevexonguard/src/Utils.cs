/*
 * Static helpers for the plugin. They turn WMI key properties and reader auxiliary input/output
 * objects into the plugin's data objects, pull panel and device ids out of data objects, wait on
 * handles, register event types by type and subtype, and convert between strings and dates,
 * numbers, booleans and GUIDs. Most helpers log failures through one class-wide logger and report
 * them with false, null, Constants.NO_ID or a default value instead of throwing. getKeyProps
 * depends on stripQuotesFromIntStr and strToInt32 running in that order, and
 * fromWmiReaderInputOutput can fall back on a DataConduit lookup to name an object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using elrevex.onguard.data;
using elrevex.onguard.eventing;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
namespace elrevex.onguard {
    public sealed class Utils {

        private const string FMT_AUX_INPUT_OUTPUT_PHRASE = "{0} {1}";

        private Utils(){}

        /// <summary>
        /// Turns the key properties of a WMI instance id into a case-insensitive map in which every
        /// string value is converted to an int, so a quoted "12" (quotes included) becomes 12.
        /// Non-string values are copied unchanged, and fnName only prefixes log messages. It
        /// returns null on a blank id, when no key properties come back, or when any string value
        /// isn't an integer, so one bad key discards the whole result.
        /// </summary>
        static public Dictionary<string, Object> getKeyProps(string fnName, string instanceId) {
            if(string.IsNullOrWhiteSpace(instanceId)) {
                Logger.Error("Utils.getKeyProps() - Invalid args.");
                return null;
            }
            Dictionary<string, Object> keyProps = WmiUtils.getKeyProps(instanceId);
            if(keyProps == null) {
                Logger.Error("{0}() - Failed to get key properties from instance id = \"{1}\".", fnName, instanceId);
                return null;
            }
            Dictionary<string, Object> newKeyProps = new Dictionary<string, Object>(StringComparer.InvariantCultureIgnoreCase);
            bool error = false;
            try {
                string keyPropName = null;
                Object keyPropValue = null;
                string keyPropStr = null;
                int keyPropInt = -1;
                foreach(KeyValuePair<string, Object> kvp in keyProps) {
                    keyPropName = kvp.Key;
                    keyPropValue = kvp.Value;
                    if(keyPropValue is string) {
                        keyPropStr = (string)keyPropValue;
                        // Quotes must go first because int.Parse rejects a quoted number; without
                        // this step every quoted key would fail the call.
                        stripQuotesFromIntStr(ref keyPropStr);
                        if(!strToInt32(keyPropStr, out keyPropInt)) {
                            Logger.Error("{0}() - Failed to convert \"{1}\" to an integer.", fnName, keyPropValue);
                            // Set before the return so the finally block logs a second message
                            // naming the instance id.
                            error = true;
                            return null;
                        }
                        keyPropValue = keyPropInt;
                    }
                    newKeyProps[keyPropName] = keyPropValue;
                }
                return newKeyProps;
            }
            finally {
                if(error) {
                    Logger.Error("{0}() - Failed to get key properties from instance id = \"{1}\".", fnName, instanceId);
                }
            }
        }

        /// <summary>
        /// Fills a reader aux Input or Output from its WMI object. It loads the common fields,
        /// requires positive panel and reader ids, stores the reader id as ParentId, names the
        /// object if it has no name, then sets InputId or OutputId from the WMI class name. It
        /// returns false at the first failing step, and fields set before that step stay set on
        /// instance.
        /// </summary>
        static public bool fromWmiReaderInputOutput(DataConduit dataConduit, string readerName, BaseInputOutput instance, ManagementObject wmiReaderInputOutput) {
            if(dataConduit == null || null == instance || wmiReaderInputOutput == null) {
                Logger.Error("Utils.fromWmiReaderInputOutput() - Invalid args.");
                return false;
            }
            bool isInput = instance is Input;
            if(!instance.fromWmiInstance(wmiReaderInputOutput, (isInput) ? "Input|" : "Output|")) {
                Logger.Error("Utils.fromWmiReaderInputOutput() - fromWmiInstance() failed.");
                return false;
            }
            if(instance.PanelId <= 0) {
                Logger.Error("Utils.fromWmiReaderInputOutput() - Invalid panel id.");
                return false;
            }
            Object parentIdObj = WmiUtils.getProperty(wmiReaderInputOutput, "ReaderId");
            if((parentIdObj == null) || ((int)parentIdObj <= 0)) {
                Logger.Error("Utils.fromWmiReaderInputOutput() - Invalid reader id.");
                return false;
            }
            instance.ParentId = (int)parentIdObj;
            // An existing name is kept; only a blank one is built from the reader's name and the
            // aux slot.
            if(string.IsNullOrWhiteSpace(instance.Name)) {
                if(string.IsNullOrWhiteSpace(readerName)) {
                    // With no reader name passed in, the reader is looked up on the same panel by
                    // its reader id (third argument 0), and its DisplayName is used.
                    BaseDataObject dataObject = dataConduit.getPanelDevice(instance.PanelId, instance.ParentId, 0);
                    if(null == dataObject) {
                        Logger.Error("Utils.fromWmiReaderInputOutput() - Failed to get reader with panel id = {0} and reader id = {1}.", instance.PanelId, instance.ParentId);
                        return false;
                    }
                    if(!(dataObject is Reader)) {
                        Logger.Error("Utils.fromWmiReaderInputOutput() - Parent of \"{0}\" was not a reader. Panel id = {1}, Parent id = {2}.", instance.InstanceId, instance.PanelId, instance.ParentId);
                        return false;
                    }
                    readerName = ((Reader)dataObject).DisplayName;
                }
                string auxIoType = null;
                // The slot phrase comes from the instance id text. An id containing
                // Lnl_ReaderInput2 gives "AuxInput 2", and with a reader named "Front Door" the
                // final name becomes "Front Door AuxInput 2".
                if(instance.InstanceId.IndexOf("Lnl_ReaderInput1") != -1) {
                    auxIoType = string.Format(FMT_AUX_INPUT_OUTPUT_PHRASE, "AuxInput", "1");
                }
                else if(instance.InstanceId.IndexOf("Lnl_ReaderInput2") != -1) {
                    auxIoType = string.Format(FMT_AUX_INPUT_OUTPUT_PHRASE, "AuxInput", "2");
                }
                else if(instance.InstanceId.IndexOf("Lnl_ReaderOutput1") != -1) {
                    auxIoType = string.Format(FMT_AUX_INPUT_OUTPUT_PHRASE, "AuxOutput", "1");
                }
                else if(instance.InstanceId.IndexOf("Lnl_ReaderOutput2") != -1) {
                    auxIoType = string.Format(FMT_AUX_INPUT_OUTPUT_PHRASE, "AuxOutput", "2");
                }
                // An id that matches none of the four names is only logged; the name then ends
                // with the bare kind and no slot number.
                if(string.IsNullOrWhiteSpace(auxIoType)) {
                    Logger.Error("Utils.fromWmiReaderInputOutput() - No aux phrase for \"{0}\".", instance.InstanceId);
                    auxIoType = (isInput) ? "AuxInput" : "AuxOutput";
                }
                instance.Name = string.Format(FMT_AUX_INPUT_OUTPUT_PHRASE, readerName, auxIoType);
            }
            // Unlike the name, the numeric id comes from the WMI class name, compared
            // case-insensitively against slot 1 and slot 2 of the instance's own kind. Any other
            // class fails the call, including an Input given an output class, even though the name
            // may already have been set.
            string wmiClassName1 = (isInput) ? "Lnl_ReaderInput1" : "Lnl_ReaderOutput1";
            string wmiClassName2 = (isInput) ? "Lnl_ReaderInput2" : "Lnl_ReaderOutput2";
            if(string.Compare(wmiReaderInputOutput.ClassPath.ClassName, wmiClassName1, StringComparison.InvariantCultureIgnoreCase) == 0) {
                if(isInput) {
                    ((Input)instance).InputId = Constants.READER_AUX_INPUT_ID_1;
                }
                else {
                    ((Output)instance).OutputId = Constants.READER_AUX_OUTPUT_ID_1;
                }
            }
            else if(string.Compare(wmiReaderInputOutput.ClassPath.ClassName, wmiClassName2, StringComparison.InvariantCultureIgnoreCase) == 0) {
                if(isInput) {
                    ((Input)instance).InputId = Constants.READER_AUX_INPUT_ID_2;
                }
                else {
                    ((Output)instance).OutputId = Constants.READER_AUX_OUTPUT_ID_2;
                }
            }
            else {
                Logger.Error("Utils.fromWmiReaderInputOutput() - Unexpected reader aux input/output class = \"{0}\".", wmiReaderInputOutput.ClassPath.ClassName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A Door has no panel id of its own and takes the one from its first reader. Null, a door
        /// with no readers, and unsupported types all give Constants.NO_ID; only the last case is
        /// logged.
        /// </summary>
        static public int getInstancePanelId(BaseDataObject instance) {
            if(null != instance) {
                if(instance is Panel) {
                    return ((Panel)instance).PanelId;
                }
                if(instance is Reader) {
                    return ((Reader)instance).PanelId;
                }
                if(instance is BaseInputOutput) {
                    return ((BaseInputOutput)instance).PanelId;
                }
                if(instance is IoControlModule) {
                    return ((IoControlModule)instance).PanelId;
                }
                if(instance is MaskGroup) {
                    return ((MaskGroup)instance).PanelId;
                }
                if(instance is Door) {
                    Door door = (Door)instance;
                    if(door.Readers != null && door.Readers.Count > 0) {
                        return door.Readers[0].PanelId;
                    }
                    return Constants.NO_ID;
                }
                Logger.Error("State.getInstancePanelId() - Unexpected type = {0}.", instance);
                return Constants.NO_ID;
            }
            return Constants.NO_ID;
        }

        /// <summary>
        /// Returns the reader, input, output or group id, or WmiId for an I/O control module.
        /// Panels and doors have no such id and, like null and unsupported types, give
        /// Constants.NO_ID.
        /// </summary>
        static public int getInstanceDeviceId(BaseDataObject instance) {
            if(null != instance) {
                if(instance is Panel) {
                    return Constants.NO_ID;
                }
                if(instance is Reader) {
                    return ((Reader)instance).ReaderId;
                }
                if(instance is Input) {
                    return ((Input)instance).InputId;
                }
                if(instance is Output) {
                    return ((Output)instance).OutputId;
                }
                if(instance is IoControlModule) {
                    return ((IoControlModule)instance).WmiId;
                }
                if(instance is MaskGroup) {
                    return ((MaskGroup)instance).GroupId;
                }
                if(instance is Door) {
                    return Constants.NO_ID;
                }
                Logger.Error("State.getInstanceDeviceId() - Unexpected type = {0}.", instance);
                return Constants.NO_ID;
            }
            return Constants.NO_ID;
        }

        /// <summary>
        /// A timeout of 0 tests the handle's current state without blocking.
        /// </summary>
        static public bool isSignalled(WaitHandle hEvent) {
            return waitForEvent(hEvent, 0);
        }

        /// <summary>
        /// A null handle counts as not signalled instead of throwing. The timeout is in
        /// milliseconds, as for WaitHandle.WaitOne, and Timeout.Infinite (-1) waits without limit.
        /// </summary>
        static public bool waitForEvent(WaitHandle hEvent, int timeout) {
            if(hEvent == null) {
                return false;
            }
            return hEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Keys the map by the (Type, SubType) pair. Dictionary.Add throws on a duplicate pair; the
        /// exception is logged and the first entry kept, so later duplicates are dropped rather
        /// than replacing it.
        /// </summary>
        static public void addEventTypeToMap(string fnName, EventType eventType, Dictionary<EventTypeMapKey, EventType> eventTypeMap) {
            if(eventType == null || eventTypeMap == null) {
                Logger.Error("Utils.addEventTypeToMap() - Invalid args.");
                return;
            }
            try {
                eventTypeMap.Add(new EventTypeMapKey(eventType.Type, eventType.SubType), eventType);
            }
            catch(Exception e) {
                Logger.Error(e, "{0}() - Failed to add event type to map. Type = {1}, subType = {2}.", fnName, eventType.Type, eventType.SubType);
            }
        }

        /// <summary>
        /// Any string the Guid constructor rejects, null included, is logged and yields Guid.Empty.
        /// </summary>
        static public Guid guidFromString(string guidStr) {
            try {
                return new Guid(guidStr);
            }
            catch (Exception e) {
                Logger.Error(e, "Utils.guidFromString()");
                return Guid.Empty;
            }
        }

        static public string getPluginProgramDataDir() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MilestoneHost\Services\MilestoneACMServerService\Plugins\OnGuardAcmServer");
        }

        static public string dateTimeToBirthdayStr(DateTime dateTime) {
            return dateTime.ToString("MM/dd/yyyy");
        }

        /// <summary>
        /// A blank formatStr, not only an omitted one, falls back to the default. In the default
        /// format, FFFFFF leaves out trailing zero fraction digits and zzz appends the UTC offset
        /// as +hh:mm.
        /// </summary>
        static public string dateTimeToStr(DateTime dateTime, string formatStr = "yyyyMMddHHmmss.FFFFFFzzz") {
            if(string.IsNullOrWhiteSpace(formatStr)) {
                formatStr = "yyyyMMddHHmmss.FFFFFFzzz";
            }
            return dateTime.ToString(formatStr);
        }

        /// <summary>
        /// The invariant "G" pattern gives MM/dd/yyyy HH:mm:ss with a 24-hour clock whatever the
        /// machine culture, and no offset is added.
        /// </summary>
        static public string dateTimeToLocalNoUtcStr(DateTime dateTime) {
            return dateTime.ToString("G", System.Globalization.DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// On any failure it returns false and leaves dateTime at DateTime.MinValue. A blank
        /// formatStr means free parsing with DateTime.Parse; otherwise the text must match
        /// formatStr exactly. Both paths use the current culture.
        /// </summary>
        static public bool strToDateTime(string dateTimeStr, string formatStr, out DateTime dateTime) {
            dateTime = DateTime.MinValue;
            if(string.IsNullOrWhiteSpace(dateTimeStr)) {
                Logger.Error("Utils.strToDateTime() - Null/empty datetime string.");
                return false;
            }
            try {
                if(string.IsNullOrWhiteSpace(formatStr)) {
                    dateTime = DateTime.Parse(dateTimeStr);
                }
                else {
                    dateTime = DateTime.ParseExact(dateTimeStr, formatStr, null);
                }
                return true;
            }
            catch (Exception e) {
                Logger.Error(e, "Utils.strToDateTime()");
                return false;
            }
        }

        static public string boolToStr(bool theBool) {
            if(!theBool) {
                return "False";
            }
            return "True";
        }

        static public bool intToBool(int theInt) {
            if(theInt != 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false with value 0 for null, non-digit text, a negative number or a value above
        /// uint.MaxValue.
        /// </summary>
        static public bool strToUint32(string valueStr, out uint value) {
            value = 0;
            try {
                value = uint.Parse(valueStr);
                return true;
            }
            catch (Exception e) {
                Logger.Error(e, "Utils.strToUint32()");
                return false;
            }
        }

        /// <summary>
        /// Returns false with value -1 on failure. Since -1 is also a valid parse result, callers
        /// must test the return value, not value.
        /// </summary>
        static public bool strToInt32(string valueStr, out int value) {
            value = -1;
            try {
                value = int.Parse(valueStr);
                return true;
            }
            catch(Exception e) {
                Logger.Error(e, "Utils.strToInt32()");
                return false;
            }
        }

        /// <summary>
        /// Removes the double quotes around each run of digits, so a quoted "42" becomes 42.
        /// Anything else, including a quoted "-5", stays as it is, and blank strings are left
        /// alone.
        /// </summary>
        static public void stripQuotesFromIntStr(ref string intStr) {
            if(string.IsNullOrWhiteSpace(intStr)) {
                return;
            }
            intStr = Regex.Replace(intStr, @"""([0-9]+)""", @"$1");
        }

        /// <summary>
        /// Stops at the first Active badge; a null or empty list gives false.
        /// </summary>
        static public bool containsActiveBadge(List<Badge> badges) {
            if(badges == null || badges.Count == 0) {
                return false;
            }
            bool activeBadge = false;
            foreach(Badge badge in badges) {
                if(badge.Active) {
                    activeBadge = true;
                    break;
                }
            }
            return activeBadge;
        }

        /// <summary>
        /// Clears dest and copies src into it. The foreach casts each element to T, so every
        /// element must be a T (or null when T is a reference type). A null src or dest leaves dest
        /// unchanged.
        /// </summary>
        static public void fillList<T>(List<Object> src, List<T> dest) {
            if(src == null || dest == null) {
                Logger.Error("Utils.fillList() - Invalid args.");
                return;
            }
            dest.Clear();
            foreach(T obj in src) {
                dest.Add(obj);
            }
        }

        /// <summary>
        /// Builds a lowercase identifier: each non-word character becomes _, and runs of _ collapse
        /// into one. For example, "Access Granted - Door" with type 0 and subtype 5 gives
        /// access_granted_door_0_5, and a blank description gives _0_5.
        /// </summary>
        static public string constructEventTypeName(string fnName, string descr, int type, int subtype) {
            if(string.IsNullOrWhiteSpace(descr)) {
                Logger.Error("{0}() - Null/blank description.", fnName);
                descr = "";
            }
            descr = Regex.Replace(descr, @"\W", @"_");
            descr = Regex.Replace(descr, @"_+", @"_");
            return string.Format("{0}_{1}_{2}", descr, type, subtype).ToLower();
        }

        /// <summary>
        /// Shared by every static method here. Static field initializers run before the class's
        /// first static member is used, so placing the field at the end is harmless.
        /// </summary>
        private static ILog Logger = LogManager.GetLogger(typeof(Utils));

    } // class Utils.
}
