/*
 * Holds a mask group's type, state and panel settings, its linked devices, and arming operations
 * that check the group type. The type is fixed by the constructor. arm accepts only Alarm groups,
 * while armAway, armStay and armStayInstant accept only Intrusion groups; each rejects other types
 * by logging and throwing InvalidOperationException. MaskGroupLinkedDevice pairs a Reader and an
 * Input reference for one entry in the list.
 */
using Milestone.DotNet.Logging;
using System;
using System.Collections.Generic;

namespace elrevex.onguard.data
{
    public class MaskGroup : BaseGroup
    {
        public enum TMaskGroupType
        {
            Unknown = 0,
            Alarm = 1,
            Intrusion = 2
        }

        public enum TMaskGroupState
        {
            Unknown = 0,
            Armed = 1,
            Disarmed = 2
        }

        /// <summary>
        /// Created with the object and returned as the same instance by LinkedDevices, so it is
        /// never null and callers add or remove devices on it directly.
        /// </summary>
        private List<MaskGroupLinkedDevice> m_LinkedDevices = new List<MaskGroupLinkedDevice>();

        public MaskGroup(TMaskGroupType type)
        {
            Type = type;
        }

        public TMaskGroupType Type
        {
            get;
            private set;
        }

        public TMaskGroupState State
        {
            get;
            internal set;
        }

        public int PanelId
        {
            get;
            internal set;
        }

        public int MaxIndividualMask
        {
            get;
            internal set;
        }

        public int EntryDelay
        {
            get;
            internal set;
        }

        public int ExitDelay
        {
            get;
            internal set;
        }

        public List<MaskGroupLinkedDevice> LinkedDevices
        {
            get
            {
                return m_LinkedDevices;
            }
        }

        public void disarm()
        {
        }
        /// <summary>
        /// A group of type Unknown passes none of the arm checks, e.g. both arm and armAway throw
        /// for it.
        /// </summary>
        public void arm()
        {
            if (TMaskGroupType.Alarm != Type) {
                Logger.Error("MaskGroup.arm() - Not applicable for mask group type = {0}", Type);
                throw new InvalidOperationException(string.Format("Not applicable for mask group type = {0}", Type));
            }
        }
        public void armAway()
        {
            if (TMaskGroupType.Intrusion != Type) {
                Logger.Error("MaskGroup.armAway() - Not applicable for mask group type = {0}", Type);
                throw new InvalidOperationException(string.Format("Not applicable for mask group type = {0}", Type));
            }
        }
        public void armStay()
        {
            if (TMaskGroupType.Intrusion != Type) {
                Logger.Error("MaskGroup.armStay() - Not applicable for mask group type = {0}", Type);
                throw new InvalidOperationException(string.Format("Not applicable for mask group type = {0}", Type));
            }
        }
        public void armStayInstant()
        {
            if (TMaskGroupType.Intrusion != Type) {
                Logger.Error("MaskGroup.armStayInstant() - Not applicable for mask group type = {0}", Type);
                throw new InvalidOperationException(string.Format("Not applicable for mask group type = {0}", Type));
            }
        }
    }

    /// <summary>
    /// Both references start null and can be assigned only through internal setters.
    /// </summary>
    public class MaskGroupLinkedDevice : BaseDataObject
    {
        public Reader Reader { get; internal set; }
        public Input Input { get; internal set; }

        public MaskGroupLinkedDevice()
            : base()
        {
        }
    }
}
