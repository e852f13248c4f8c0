/*
 * Models a door as a non-empty list of Reader objects. Its id is DOOR_ID_PREFIX plus the readers'
 * ids joined by createConcatenatedId, and its name comes from the first reader that has a display
 * name. Panel, live-property checks and the open command all go through the readers, with opening
 * sent through the DataConduit singleton for the first reader only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;

namespace elrevex.onguard.data
{
    public class Door : BaseDataObject
    {
        /// <summary>
        /// Copies the list, so later changes to the caller's list don't alter the door, though the
        /// Reader objects are shared. Readers with display names blank and "Lobby" give "Door for
        /// Lobby"; if none has one, the name is "Unnamed Door".
        /// </summary>
        public Door(List<Reader> readers)
        {
            if (null == readers || readers.Count == 0)
            {
                throw new ArgumentNullException("A door must have at least one reader.");
            }

            this.Readers = new List<Reader>();
            this.Readers.AddRange(readers);

            this.InstanceId = Constants.DOOR_ID_PREFIX + this.createConcatenatedId(this.Readers.ToArray<BaseDataObject>());
            foreach (Reader reader in this.Readers)
            {
                if (!string.IsNullOrWhiteSpace(reader.DisplayName))
                {
                    this.Name = "Door for " + reader.DisplayName;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(this.Name))
            {
                this.Name = "Unnamed Door";
            }
        }

        /// <summary>
        /// Deep copy: each reader goes through its copy constructor, and Readers stays null when
        /// the source has none. Name is copied rather than rebuilt.
        /// </summary>
        public Door(Door src)
            : base(src)
        {
            if (null == src)
            {
                Logger.Error("Door.Door() - Null source instance.");
                throw new ArgumentException("Null source instance");
            }

            this.Name = src.Name;
            if (null != src.Readers)
            {
                this.Readers = new List<Reader>();
                foreach (Reader reader in src.Readers)
                {
                    this.Readers.Add(new Reader(reader));
                }
            }
        }

        public List<Reader> Readers { get; internal set; }

        public string Name { get; private set; }

        /// <summary>
        /// Taken from the first reader; 0 when there are no readers.
        /// </summary>
        public int PanelId
        {
            get
            {
                if (null != this.Readers && this.Readers.Count > 0)
                {
                    return this.Readers[0].PanelId;
                }

                return 0;
            }
        }

        /// <summary>
        /// Due as soon as any reader is due; the loop stops at the first one.
        /// </summary>
        public override bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
        {
            bool shouldUpdateProps = false;
            foreach (Reader reader in this.Readers)
            {
                if (reader.shouldUpdateLiveProperties(livePropertyUpdateIntervalInSec))
                {
                    shouldUpdateProps = true;
                    break;
                }
            }

            return shouldUpdateProps;
        }

        /// <summary>
        /// Without readers it logs and does nothing; a failed open command is only logged, never
        /// thrown.
        /// </summary>
        internal void Open()
        {
            if (null == this.Readers || this.Readers.Count == 0)
            {
                Logger.Error("Door.Open() - Door with instance id = \"{0}\" has no readers.", this.InstanceId);
                return;
            }

            Reader reader = this.Readers[0]; // At the door level, we just need to call Access Open on ONE (any one) of its readers.
            if (!((DataConduit)ElrevexOnGuardFactory.instance).readerOpenDoor(reader))
            {
                Logger.Error("Door.Open() - Failed to open the door.");
            }
        }

        private Door()
        {
        }
    } // Door
}
