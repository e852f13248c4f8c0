/*
 * Pairs an instance ID with a type tag and a set of condition flags, and can hold the data object
 * that the ID refers to. Each typed constructor first runs the validating (type, id, value)
 * constructor. It then requires a non-null object and stores it in the property that matches the
 * tag. getInstance reads the tag to pick which property to return, and the panel and device ID
 * helpers pass that object to Utils.
 */
using elrevex.onguard;
using Milestone.DotNet.Logging;
using System;
using System.Text;

namespace elrevex.onguard.data
{
    public class State
    {
        /// <summary>
        /// The logger is keyed to BaseDataObject, so errors from State are logged under that
        /// category rather than under State.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(BaseDataObject));

        /// <summary>
        /// Only the property that matches Type is set by the typed constructors; the others stay
        /// null.
        /// </summary>
        public Panel Panel { get; internal set; }
        public Door Door { get; internal set; }
        public Reader Reader { get; internal set; }
        public Input Input { get; internal set; }
        public Output Output { get; internal set; }
        public IoControlModule IoControlModule { get; internal set; }
        public MaskGroup MaskGroup { get; internal set; }

        /// <summary>
        /// Selects which of the object properties getInstance returns; Server has no backing
        /// object, and it is the default value (0) of the enum.
        /// </summary>
        public enum TType
        {
            Server,
            Panel,
            Door,
            Reader,
            Input,
            Output,
            IoControlModule,
            MaskGroup,
        }

        /// <summary>
        /// Values are powers of two so several conditions can be combined in one state, e.g. Online
        /// | Locked = 1 + 16 = 17; Unknown (0) means no flag is set.
        /// </summary>
        [Flags]
        public enum TValue
        {
            Unknown = 0,
            Online = 1,
            Offline = 2,
            Open = 4,
            Closed = 8,
            Locked = 16,
            Unlocked = 32,
            Forced = 64,
            Tampered = 128,
            Held = 256,
            PowerFailure = 512,
            OptionsMismatch = 1024,
            DownloadFirmware = 2048,
            Triggered = 4096,
            Cancelled = 8192,
            Armed = 16384,
            Disarmed = 32768,
            Masked = 65536,
        };

        /// <summary>
        /// Does no validation: InstanceId stays null, Type is Server and Value is Unknown until the
        /// setters are used.
        /// </summary>
        public State()
        { }

        public State(TType type, string instanceId, TValue value)
        {
            // Rejects null, empty and whitespace-only IDs, so every state built through a typed
            // constructor has a usable ID.
            if (string.IsNullOrWhiteSpace(instanceId))
                throw new ArgumentException("The instance id must not be null or blank.");
            InstanceId = instanceId;
            Type = type;
            Value = value;
        }

        /// <summary>
        /// The chained constructor runs first, so a blank ID throws before the door is checked for
        /// null.
        /// </summary>
        public State(string instanceId, Door door, TValue value)
            : this(TType.Door, instanceId, value)
        {
            if (null == door)
                throw new ArgumentException("The door must not be null.");
            this.Door = door;
        }

        public State(string instanceId, Reader reader, TValue value)
            : this(TType.Reader, instanceId, value)
        {
            if (null == reader)
                throw new ArgumentException("The reader must not be null.");
            this.Reader = reader;
        }

        public State(string instanceId, Panel panel, TValue value)
            : this(TType.Panel, instanceId, value)
        {
            if (null == panel)
                throw new ArgumentException("The panel must not be null.");
            this.Panel = panel;
        }

        public State(string instanceId, Input input, TValue value)
            : this(TType.Input, instanceId, value)
        {
            if (null == input)
                throw new ArgumentException("The input must not be null.");
            this.Input = input;
        }

        public State(string instanceId, Output output, TValue value)
            : this(TType.Output, instanceId, value)
        {
            if (null == output)
                throw new ArgumentException("The output must not be null.");
            this.Output = output;
        }

        public State(string instanceId, IoControlModule ioControlModule, TValue value)
            : this(TType.IoControlModule, instanceId, value)
        {
            if (null == ioControlModule)
                throw new ArgumentException("The I/O control module must not be null.");
            this.IoControlModule = ioControlModule;
        }

        public State(string instanceId, MaskGroup maskGroup, TValue value)
            : this(TType.MaskGroup, instanceId, value)
        {
            if (null == maskGroup)
                throw new ArgumentException("The mask group must not be null.");
            this.MaskGroup = maskGroup;
        }

        /// <summary>
        /// The setters are public, so Type can be changed after construction to a tag whose
        /// property was never set; getInstance then returns null.
        /// </summary>
        public string InstanceId { get; set; }
        public TType Type { get; set; }
        public TValue Value { get; set; }

        /// <summary>
        /// Convenience method to get the panel ID of the instance associated with this state.
        /// </summary>
        /// <returns>The panel ID of the associated instance.</returns>
        public int getInstancePanelId()
        {
            // getInstance returns null for Server states and for tags whose property is unset, and
            // that null is passed to Utils as is.
            return Utils.getInstancePanelId(getInstance());
        }

        /// <summary>
        /// Convenience method to get the device ID of the instance.
        /// </summary>
        /// <returns>The device ID of the associated instance.</returns>
        public int getInstanceDeviceId()
        {
            return Utils.getInstanceDeviceId(getInstance());
        }

        /// <summary>
        /// Gets the associated elrevex.onguard.data object.
        /// </summary>
        /// <returns>A elrevex.onguard.data object, or null for the server state.</returns>
        public BaseDataObject getInstance()
        {
            // A Door-typed state returns Door even if other properties are also set; the tag, not
            // the non-null property, decides.
            switch (Type)
            {
                case TType.Server:
                    return null;
                case TType.Panel:
                    return this.Panel;
                case TType.Door:
                    return this.Door;
                case TType.Reader:
                    return this.Reader;
                case TType.Input:
                    return this.Input;
                case TType.Output:
                    return this.Output;
                case TType.IoControlModule:
                    return this.IoControlModule;
                case TType.MaskGroup:
                    return this.MaskGroup;
                // Reached only when Type holds an integer that is not a named member, e.g. one
                // cast from outside the enum.
                default:
                    Logger.Error("State.getInstance() - Unexpected type = {0}.", Type);
                    return null;
            }
        }

        /// <summary>
        /// Returns a user readable description of this state.
        /// </summary>
        /// <returns>An informative string.</returns>
        public override string ToString()
        {
            try
            {
                // A flags value prints as its named parts, e.g. "door-7; Door; Open, Locked", and
                // as "Unknown" when no flag is set.
                StringBuilder builder = new StringBuilder(InstanceId);
                builder.Append("; " + Type);
                builder.Append("; " + Value);
                return builder.ToString();
            }
            catch (Exception x)
            {
                // Logs the exception and returns an empty string instead of throwing, so callers
                // such as logging code still get a string.
                Logger.Error(x, "State.ToString() - Unexpected exception.");
                return "";
            }
        }
    }
}
