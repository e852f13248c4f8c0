/*
 * Holds extra per-reader settings (panel, port, timing, direction, pairing and reader modes) as
 * plain properties, with a copy constructor that copies every field. Identity rests only on
 * PanelId and ReaderId: Equals, GetHashCode and ReaderSupplInfoComparer all use those two fields
 * and ignore the rest.
 */
namespace elrevex.onguard.sql
{
    /// <summary>
    /// Additional info for reader.
    /// </summary>
    public class ReaderSupplInfo
    {
        public ReaderSupplInfo()
        {
        }

        /// <summary>
        /// Field-by-field copy; a null source throws ArgumentException.
        /// </summary>
        public ReaderSupplInfo(ReaderSupplInfo src)
        {
            if (null == src)
            {
                throw new System.ArgumentException("Null source instance");
            }

            Description = src.Description;
            PanelId = src.PanelId;
            PanelTypeName = src.PanelTypeName;
            ReaderId = src.ReaderId;
            ReaderNumber = src.ReaderNumber;
            Port = src.Port;
            PanelAddress = src.PanelAddress;
            StrikeTime = src.StrikeTime;
            HeldOpenTime = src.HeldOpenTime;
            ExtendedStrikeTime = src.ExtendedStrikeTime;
            ExtendedOpenTime = src.ExtendedOpenTime;
            IsEntranceReader = src.IsEntranceReader;
            IsExitReader = src.IsExitReader;
            PairMaster = src.PairMaster;
            PairSlave = src.PairSlave;
            CtrlType = src.CtrlType;
            OfflineMode = src.OfflineMode;
            OnlineMode = src.OnlineMode;
        }

        public string Description { get; set; }

        public int PanelId { get; set; }

        public string PanelTypeName { get; set; }

        public int ReaderId { get; set; }

        public int ReaderNumber { get; set; }

        public int Port
        {
            get; set;
        }

        public int PanelAddress
        {
            get; set;
        }

        public int StrikeTime
        {
            get; set;
        }

        public int HeldOpenTime
        {
            get; set;
        }

        public int ExtendedStrikeTime
        {
            get; set;
        }

        public int ExtendedOpenTime
        {
            get; set;
        }

        public bool IsEntranceReader
        {
            get; set;
        }

        public bool IsExitReader
        {
            get; set;
        }

        public bool PairMaster
        {
            get; set;
        }

        public bool PairSlave
        {
            get; set;
        }

        public int CtrlType
        {
            get; set;
        }

        public data.Reader.TReaderMode OfflineMode
        {
            get; set;
        }

        public data.Reader.TReaderMode OnlineMode
        {
            get; set;
        }

        /// <summary>
        /// False for null or any other type; otherwise equal when PanelId and ReaderId match,
        /// whatever the other settings are.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is ReaderSupplInfo))
            {
                return false;
            }

            return 0 == ReaderSupplInfoComparer.StaticCompare(this, other as ReaderSupplInfo);
        }

        /// <summary>
        /// Uses the same two fields as Equals; an int hashes to its own value, so PanelId 2 and
        /// ReaderId 3 give (493 + 2) * 29 + 3 = 14358.
        /// </summary>
        public override int GetHashCode()
        {
            return (unchecked(17 * 29) + this.PanelId.GetHashCode()) * 29 + this.ReaderId.GetHashCode();
        }
    }

    /// <summary>
    /// Exposes StaticCompare through IComparer&lt;ReaderSupplInfo&gt;.
    /// </summary>
    internal class ReaderSupplInfoComparer : System.Collections.Generic.IComparer<ReaderSupplInfo>
    {
        // System.IComparer Members

        public int Compare(ReaderSupplInfo left, ReaderSupplInfo right)
        {
            return StaticCompare(left, right);
        }

        /// <summary>
        /// The same reference, including two nulls, gives 0; a null left gives -1 and a null right
        /// gives 1. Non-null infos give 0 when PanelId and ReaderId both match and 1 otherwise,
        /// whichever argument comes first.
        /// </summary>
        public static int StaticCompare(ReaderSupplInfo left, ReaderSupplInfo right)
        {
            if ((object)left == (object)right)
            {
                return 0;
            }

            if (null == left)
            {
                return -1;
            }

            if (null == right)
            {
                return 1;
            }

            if (left.PanelId != right.PanelId ||
                left.ReaderId != right.ReaderId)
            {
                return 1;
            }

            return 0;
        }
    } // ReaderSupplInfoComparer
} // elrevex.onguard.sql
