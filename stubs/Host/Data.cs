// Stand-in for the host program's plug-in contract (Milestone.ACMServer.Plugins, VideoOS.Platform.AccessControl):
// data classes that keep what their constructors get and a caller reads (sequences are copied), the built-in keys
// and type categories the plug-in names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Milestone.ACMServer.Plugins
{
    public class ACMSProperty
    {
        public ACMSProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }
        public string Key { get; }
        public string Value { get; }
    }

    public class ACMSPropertyDefinition
    {
        public ACMSPropertyDefinition(string key)
        {
            Key = key;
        }
        public string Key { get; }
    }

    public class ACMSPropertyValidationResult
    {
        public bool ValidatedOk { get; set; }
        public string ErrorText { get; set; }
    }

    public abstract class ACMSElement
    {
        protected ACMSElement(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties)
        {
            Id = id;
            Name = name;
            IconKey = iconKey;
            Properties = properties?.ToArray();
        }
        public string Id { get; }
        public string Name { get; }
        public string IconKey { get; }
        public IEnumerable<ACMSProperty> Properties { get; }
    }

    public class ACMSEventType : ACMSElement
    {
        public ACMSEventType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds)
            : base(id, name, iconKey, properties)
        {
        }
    }

    public class ACMSStateType : ACMSElement
    {
        public ACMSStateType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds)
            : base(id, name, iconKey, properties)
        {
        }
    }

    public class ACMSCommandType : ACMSElement
    {
        public ACMSCommandType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds, int order)
            : base(id, name, iconKey, properties)
        {
        }
    }

    public class ACMSServer : ACMSElement
    {
        public ACMSServer(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string typeId)
            : base(id, name, iconKey, properties)
        {
        }
    }

    public abstract class ACMSTypeElement : ACMSElement
    {
        protected ACMSTypeElement(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties)
        {
        }
    }

    public class ACMSServerType : ACMSTypeElement
    {
        public ACMSServerType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categoryIds, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    public class ACMSUnitType : ACMSTypeElement
    {
        public ACMSUnitType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categoryIds,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categoryIds, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    public class ACMSUnit : ACMSElement
    {
        public ACMSUnit(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string typeId, string parentId)
            : base(id, name, iconKey, properties)
        {
            TypeId = typeId;
            ParentId = parentId;
        }
        public string TypeId { get; }
        public string ParentId { get; }
    }

    public class ACMSConfiguration
    {
        public ACMSConfiguration(DateTime timeStamp, IEnumerable<ACMSElement> elements)
        {
            Elements = elements?.ToArray();
        }
        public IEnumerable<ACMSElement> Elements { get; }
    }

    // Three forms: failed/cancelled (message only), progress, finished (configuration).
    public class ACMSFetchConfigurationStatusChangedEventArgs : EventArgs
    {
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, object tag, string message)
        {
            SystemId = systemId;
            Message = message;
        }
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, object tag, double progress, string message)
            : this(systemId, tag, message)
        {
            Progress = progress;
        }
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid systemId, object tag, ACMSConfiguration configuration)
            : this(systemId, tag, (string)null)
        {
            Configuration = configuration;
        }
        public Guid SystemId { get; }
        public string Message { get; }
        public double? Progress { get; }
        public ACMSConfiguration Configuration { get; }
    }

    public class ACMSCategoryInfo
    {
        public enum ACMSTypes
        {
            AccessEvent
        }
        public ACMSCategoryInfo(string id, string name, ACMSTypes type)
        {
            Id = id;
        }
        public string Id { get; }
    }

    public class ACMSIcon
    {
        private readonly Func<Stream> m_getStream;
        public ACMSIcon(Guid pluginId, string key, string mediaType, Func<Stream> getStream)
        {
            Key = key;
            MediaType = mediaType;
            m_getStream = getStream;
        }
        public string Key { get; }
        public string MediaType { get; }
        public Stream GetStream()
        {
            return m_getStream();
        }
    }

    public class ACMSImage
    {
        private readonly Func<Stream> m_getStream;
        public ACMSImage(Guid systemId, string key, string mediaType, Func<Stream> getStream)
        {
            m_getStream = getStream;
        }
        public Stream GetStream()
        {
            return m_getStream();
        }
    }

    public class ACMSExternalCommand
    {
    }

    public class ACMSState
    {
        public ACMSState(string operationableInstanceId, IEnumerable<string> stateTypeIds, string iconKey, IEnumerable<ACMSProperty> properties)
        {
            OperationableInstanceId = operationableInstanceId;
            StateTypeIds = stateTypeIds?.ToArray();
            IconKey = iconKey;
        }
        public string OperationableInstanceId { get; }
        public IEnumerable<string> StateTypeIds { get; }
        public string IconKey { get; }
    }

    public class ACMSEvent
    {
        public string Id { get; set; }
        public string EventTypeId { get; set; }
        public string Message { get; set; }
        public DateTime TimeStamp { get; set; }
        public string SourceOperationableInstanceId { get; set; }
        public IEnumerable<string> RelatedCredentialHolderIds { get; set; }
        public IEnumerable<string> RelatedElementIds { get; set; }
        public IEnumerable<ACMSProperty> Properties { get; set; }
    }

    public class ACMSCommandResult
    {
        public ACMSCommandResult(bool success, string message = null)
        {
            Success = success;
            Message = message;
        }
        public bool Success { get; }
        public string Message { get; }
    }

    public class ACMSCredentialHolder
    {
        public ACMSCredentialHolder(string id, string name, IEnumerable<string> roles, string imageKey, IEnumerable<ACMSProperty> properties)
        {
            Id = id;
            Name = name;
            Roles = roles?.ToArray();
            ImageKey = imageKey;
            Properties = properties?.ToArray();
        }
        public string Id { get; }
        public string Name { get; }
        public IEnumerable<string> Roles { get; }
        public string ImageKey { get; }
        public IEnumerable<ACMSProperty> Properties { get; }
    }

    public class ACMSCredentialHolderSearchResult
    {
        public ACMSCredentialHolderSearchResult(string id, string name, string imageKey, IEnumerable<string> roles)
        {
            Id = id;
            Name = name;
            ImageKey = imageKey;
        }
        public string Id { get; }
        public string Name { get; }
        public string ImageKey { get; }
    }

    public class ACMSCredentialHolderSearchResults
    {
        public ACMSCredentialHolderSearchResults(IEnumerable<ACMSCredentialHolderSearchResult> results, bool partial)
        {
            Results = results?.ToArray();
            Partial = partial;
        }
        public IEnumerable<ACMSCredentialHolderSearchResult> Results { get; }
        public bool Partial { get; }
    }

    public class ACMSSearchCredentialHoldersFilter
    {
        public ACMSSearchCredentialHoldersFilter(string searchString, int searchLimit)
        {
            SearchString = searchString;
            SearchLimit = searchLimit;
        }
        public string SearchString { get; }
        public int SearchLimit { get; }
    }

    public class ACMSAlarmUpdate
    {
        public ACMSAlarmUpdate(string op, string comment)
        {
            Operator = op;
            Comment = comment;
        }
        public string Operator { get; }
        public string Comment { get; }
    }

    public class ACMSAlarm
    {
        public ACMSAlarm(int stateId, string stateName, string externalEventId, ACMSAlarmUpdate update)
        {
            StateId = stateId;
            StateName = stateName;
            ExternalEventId = externalEventId;
            Update = update;
        }
        public int StateId { get; }
        public string StateName { get; }
        public string ExternalEventId { get; }
        public ACMSAlarmUpdate Update { get; }
    }

    public class ACMSAlarmChangedEventArgs : EventArgs
    {
        public ACMSAlarmChangedEventArgs(ACMSAlarm alarm)
        {
            Alarm = alarm;
        }
        public ACMSAlarm Alarm { get; }
    }

    public static class ACMSBuiltInIconKeys
    {
        public const string None = "None", ServerUnknown = "ServerUnknown", ServerConnected = "ServerConnected",
            ServerDisconnected = "ServerDisconnected", DoorUnknown = "DoorUnknown", DoorError = "DoorError",
            DoorClosed = "DoorClosed", DoorClosedLocked = "DoorClosedLocked", DoorClosedUnlocked = "DoorClosedUnlocked",
            DoorOpen = "DoorOpen", DoorOpenLocked = "DoorOpenLocked", DoorOpenUnlocked = "DoorOpenUnlocked";
    }

    public static class ACMSBuiltInEventTypeCategories
    {
        public const string Error = "Error";
    }

    public static class ACMSBuiltInStateTypeCategories
    {
        public const string Warning = "Warning", ServerStatusConnectionConnected = "ServerStatusConnectionConnected",
            ServerStatusConnectionNotConnected = "ServerStatusConnectionNotConnected";
    }
}

namespace VideoOS.Platform.AccessControl
{
    public static class TypeCategories
    {
        public static class ACBuiltInStateTypeCategories
        {
            public const string Warning = "Warning", Error = "Error", DoorStateOpen = "DoorStateOpen", DoorStateClosed = "DoorStateClosed",
                DoorStateLocked = "DoorStateLocked", DoorStateUnlocked = "DoorStateUnlocked";
        }
        public static class ACBuiltInEventTypeCategories
        {
            public const string AccessRequest = "AccessRequest", CredentialHolderAccessGranted = "CredentialHolderAccessGranted",
                CredentialHolderAccessDenied = "CredentialHolderAccessDenied", Warning = "Warning", Alarm = "Alarm";
        }
        public static class ACBuiltInCommandTypeCategories
        {
            public const string AccessRequest = "AccessRequest", GrantAccess = "GrantAccess";
        }
        public static class ACBuiltInUnitTypeCategories
        {
            public const string Door = "Door", AccessPoint = "AccessPoint";
        }
    }
}
