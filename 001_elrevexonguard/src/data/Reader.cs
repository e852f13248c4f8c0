/*
 * Models one access-control reader: its identity, live mode and hardware status, supplementary
 * settings, and the auxiliary inputs and outputs wired to it. fromWmiReader fills a reader from a
 * WMI object plus a ReaderSupplInfo, then asks the DataConduit behind
 * ElrevexOnGuardFactory.instance for the live mode, the hardware status and the input and output
 * lists. How many aux inputs and outputs to keep is looked up in a static map. The static
 * constructor builds that map once from the AUX_IN_OUTPUT_DATA table, keyed by control type and
 * panel type, with a null panel type as the fallback. Readers can be deep-copied, sorted by panel
 * and reader position, and asked whether their live values are stale.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Milestone.DotNet.Json;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;


namespace elrevex.onguard.data
{
	/// <summary>
	/// Many getters below read through SupplInfo. A Reader whose SupplInfo is null therefore throws
	/// NullReferenceException from them, and from CompareTo once two PanelIds tie.
	/// </summary>
	public class Reader : BaseDataObject, IComparable<Reader>
	{
		/// <summary>
		/// Values are implicit: NotUsed 0, Entrance 1, Exit 2. fromWmiReader unboxes the WMI
		/// TimeAttendanceType value straight into this enum, so that value must be a boxed int or
		/// this enum for the unboxing to succeed.
		/// </summary>
		public enum TTimeAttendanceType
		{
			NotUsed,
			Entrance,
			Exit
		};

		/// <summary>
		/// Implicit values run from Locked at 0 to Automatic at 7. A new Reader therefore reports
		/// Locked until a mode is loaded or copied in.
		/// </summary>
		public enum TReaderMode
		{
			Locked,
			CardOnly,
			PinOrCard, 
			PinAndCard,
			Unlocked,
			FacCodeOnly,
			CypherLock,
			Automatic
		};
		/// <summary>
		/// getReaderModeLive returns this when the conduit cannot report the mode. A failed query
		/// then shows the reader as Unlocked rather than failing the load.
		/// </summary>
		private const TReaderMode DEFAULT_RDR_MODE = TReaderMode.Unlocked;

		/// <summary>
		/// Named bits combine freely; for example, Online together with DoorHeldOpen gives 0x41.
		/// </summary>
		[Flags]
		public enum THardwareStatus
		{
			/// <summary>
			/// Unknown is zero, so it stands for a status with no bit set rather than for a
			/// separate bit.
			/// </summary>
			Unknown								= 0x00000000,
			Online								= 0x00000001,
			OptionsMismatch						= 0x00000002,
			CabinetTamper						= 0x00000004,
			PowerFailure						= 0x00000008,
			ReaderTamper						= 0x00000010,
			DoorForcedOpen						= 0x00000020,
			DoorHeldOpen						= 0x00000040,
			AuxInput1							= 0x00000080,
			AuxInput2							= 0x00000100,
			AuxInput3							= 0x00000400,
			BioVerify							= 0x00000800,
			DcGroundFault						= 0x00001000,
			DcShortFault						= 0x00002000,
			DcOpenFault							= 0x00004000,
			DcGenericFault						= 0x00008000,
			RxGroundFault						= 0x00010000,
			RxShortFault						= 0x00020000,
			RxOpenFault							= 0x00040000,
			RxGenericFault						= 0x00080000,
			FirstCardUnlockMode					= 0x00100000,
			ExtendedHeldMode					= 0x00200000,
			CipherMode							= 0x00400000,
			LowBattery							= 0x00800000,
			MotorStalled						= 0x01000000,
			ReadHeadOffline						= 0x02000000,
			Offline								= 0x04000000,
			DoorcontactOffline					= 0x08000000
		};

		/// <summary>
		/// getHardwareStatusLive passes this to the two-argument overload as its default status.
		/// </summary>
		private const THardwareStatus DEFAULT_HW_STATUS = THardwareStatus.Offline;

		/// <summary>
		/// Only the numbers matter here. Each table row casts its control type to int, and lookups
		/// use the int CtrlType from SupplInfo. Declaration order is therefore free, and values
		/// need not ascend; for example, 96 is declared after 105.
		/// </summary>
		private enum TControlType
		{
			CTRL_TYPE_UNDEFINED									= 0,
			CTRL_TYPE_SINGLE_MAGNETIC							= 1,
			ALARM_TYPE_LINXCON									= 10,
			ALARM_TYPE_SMARTCON									= 11,
			ALARM_TYPE_LINXMON									= 12,
			ALARM_TYPE_SMARTMON									= 13,
			ALARM_TYPE_ELEVINPUT								= 14,
			ALARM_TYPE_ELEVOUTPUT								= 15,
			CTRL_TYPE_2RDR_BIOSCRYPT_RDR						= 16,
			CTRL_TYPE_SLV_BIOSCRYPT_RDR							= 17,
			CTRL_TYPE_SINGLE_BIOSCRYPT_RDR						= 18,
			CTRL_TYPE_2RDR_OSDP_RDR								= 19,
			CTRL_TYPE_SLV_OSDP_RDR								= 20,
			CTRL_TYPE_SINGLE_OSDP_RDR							= 21,
			CTRL_TYPE_ONBOARD_RDR1_OTHER							= 30,
			CTRL_TYPE_ONBOARD_RDR1_WEIGAND						= 31,
			CTRL_TYPE_ONBOARD_RDR1_MAGNETIC						= 32,
			CTRL_TYPE_ONBOARD_RDR1_F2F							= 33,
			CTRL_TYPE_ONBOARD_RDR1_BIOSCRYPT					= 34,
			CTRL_TYPE_ONBOARD_RDR1_OSDP							= 41,
			CTRL_TYPE_ONBOARD_RDR2_OTHER							= 35,
			CTRL_TYPE_ONBOARD_RDR2_WEIGAND						= 36,
			CTRL_TYPE_ONBOARD_RDR2_MAGNETIC						= 37,
			CTRL_TYPE_ONBOARD_RDR2_F2F							= 38,
			CTRL_TYPE_ONBOARD_RDR2_BIOSCRYPT					= 39,
			CTRL_TYPE_ONBOARD_RDR2_OSDP							= 40,
			CTRL_TYPE_HID_WIEGAND_RDR1_INTERFACE				= 48,
			CTRL_TYPE_HID_CLOCK_DATA_RDR1_INTERFACE				= 49,
			CTRL_TYPE_HID_WIEGAND_RDR2_INTERFACE				= 50,
			CTRL_TYPE_HID_CLOCK_DATA_RDR2_INTERFACE				= 51,
			CTRL_TYPE_ONITY_LOCK								= 52,
			CTRL_TYPE_ONITY_ILS_LOCK_FIRST						= 53,
			/// <summary>
			/// Shares 53 with CTRL_TYPE_ONITY_ILS_LOCK_FIRST, so both names denote the same control
			/// type and the same map entry.
			/// </summary>
			CTRL_TYPE_ONITY_ILS_LOCK_MAGNETIC					= 53,
			CTRL_TYPE_ONITY_ILS_LOCK_ICLASS						= 54,
			CTRL_TYPE_ONITY_ILS_LOCK_PROX						= 55,
			CTRL_TYPE_ONITY_ILS_LOCK_MIFARE						= 56,
			CTRL_TYPE_ONITY_ILS_LOCK_LAST						= 61,
			CTRL_TYPE_NGP_ONBOARD_DOOR1							= 62,
			CTRL_TYPE_NGP_ONBOARD_DOOR2							= 63,
			CTRL_TYPE_NGP_OUT_READER							= 64,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR1						= 65,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR2						= 66,
			CTRL_TYPE_NGP_SINGLE_INTF_DOOR						= 67,
			CTRL_TYPE_M5_20DI_1									= 68,
			CTRL_TYPE_M5_20DI_2									= 69,
			CTRL_TYPE_M5_16DO									= 70,
			CTRL_TYPE_M5_16DOR									= 71,
			CTRL_TYPE_M5_20DI_1_ELEVATOR						= 72,
			CTRL_TYPE_M5_20DI_2_ELEVATOR						= 73,
			CTRL_TYPE_M5_16DO_ELEVATOR							= 74,
			CTRL_TYPE_M5_16DOR_ELEVATOR							= 75,
			CTRL_TYPE_NGP_IN_READER								= 80,
			CTRL_TYPE_NGP_ONBOARD_DOOR1_MAG						= 81,
			CTRL_TYPE_NGP_ONBOARD_DOOR2_MAG						= 82,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR1_MAG					= 83,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR2_MAG					= 84,
			CTRL_TYPE_NGP_SINGLE_INTF_DOOR_MAG					= 85,
			CTRL_TYPE_M5_2SRP_RDR1_MAGNETIC						= 90,
			CTRL_TYPE_M5_2SRP_RDR1_WIEGAND						= 91,
			CTRL_TYPE_M5_2SRP_RDR1_MAG_W_WIEGAND_OUT			= 92,
			CTRL_TYPE_M5_2SRP_RDR1_F2F							= 93,
			CTRL_TYPE_M5_2SRP_RDR1_SUPERVISED_F2F_READER		= 94,
			CTRL_TYPE_M5_2SRP_RDR1_SUPERVISED_F2F_BOARD			= 95,
			CTRL_TYPE_M5_2SRP_RDR2_MAGNETIC						= 97,
			CTRL_TYPE_M5_2SRP_RDR2_WIEGAND						= 98,
			CTRL_TYPE_M5_2SRP_RDR2_MAG_W_WIEGAND_OUT			= 99,
			CTRL_TYPE_M5_2SRP_RDR2_F2F							= 100,
			CTRL_TYPE_M5_2SRP_RDR2_SUPERVISED_F2F_READER		= 101,
			CTRL_TYPE_M5_2SRP_RDR2_SUPERVISED_F2F_BOARD			= 102,
			CTRL_TYPE_M5_8RP_F2F								= 104,
			CTRL_TYPE_M5_8RP_SUPERVISED_F2F_READER				= 105,
			CTRL_TYPE_M5_8RP_SUPERVISED_F2F_BOARD				= 96,
 
			CTRL_TYPE_WEIGAND_RDR								= 112,
			CTRL_TYPE_MAG_W_WEIGAND_OUT							= 113,
			CTRL_TYPE_2RDR_INTERFACE							= 114,
			CTRL_TYPE_2RDR_WEIGAND_RDR							= 115,
			CTRL_TYPE_2RDR_MAG_W_WEIGAND_OUT					= 116,
			CTRL_TYPE_SLV_INTERFACE								= 117,
			CTRL_TYPE_SLV_WEIGAND_RDR							= 118,
			CTRL_TYPE_SLV_MAG_W_WEIGAND_OUT						= 119,
			CTRL_TYPE_2RDR_F2F_RDR								= 126,
			CTRL_TYPE_SLV_F2F_RDR								= 127,
			CTRL_TYPE_F2F_RDR									= 128,
			CTRL_TYPE_MR16IN									= 129,
			CTRL_TYPE_MR16OUT									= 130,
			CTRL_TYPE_DMPKEYPAD_INTERFACE						= 144,
			CTRL_TYPE_BIO_RSI_GATEWAY_INTERFACE					= 148,
			CTRL_TYPE_BEST_OFFLINE								= 146,
			CTRL_TYPE_BEST_OFFLINE_GUEST						= 147,
			CTRL_TYPE_BEST_GUEST								= 149,
			CTRL_TYPE_RS485_LCD_KEYPAD_ALL_OTHER				= 151,
			CTRL_TYPE_RS485_LCD_KEYPAD_WEIGAND_RDR				= 152,
			CTRL_TYPE_RS485_LCD_KEYPAD_MAG_W_WEIGAND_OUT		= 153,
			CTRL_TYPE_BIO_BIOSCRYPT_VFLEX						= 154,
			CTRL_TYPE_RECOGNITION_SOURCE_WEIGAND_RDR			= 155,
			CTRL_TYPE_RECOGNITION_SOURCE_MAG_RDR				= 157,
			CTRL_TYPE_GENERIC_READER							= 156,
			CTRL_TYPE_VISONICS_GENERIC							= 160,
			CTRL_TYPE_SI540										= 161,
			CTRL_TYPE_SI544										= 162,
			CTRL_TYPE_SI561										= 163,
			CTRL_TYPE_SLC5										= 164,
			CTRL_TYPE_SR500										= 165,
			CTRL_TYPE_SR520										= 166,
			CTRL_TYPE_SR521										= 167,
			CTRL_TYPE_SR522										= 168,
			CTRL_TYPE_SRP50										= 169,
			CTRL_TYPE_SRP51										= 170,
			CTRL_TYPE_SVC580									= 171,
			CTRL_TYPE_WR200_PAS									= 172,
			CTRL_TYPE_SCP522									= 173,
			CTRL_TYPE_LDVS_INPUT_PANEL							= 174,
			CTRL_TYPE_LNVR_PANEL								= 175,
			CTRL_TYPE_OAAP_RECORDER_INPUT_PANEL					= 176,
			CTRL_TYPE_OAAP_RECORDER_OUTPUT_PANEL				= 177,
			CTRL_TYPE_NGP_ALARM_PANEL							= 178,
			CTRL_TYPE_NGP_LCD_KEYPAD							= 179,
			CTRL_TYPE_NGP_POWER_SUPPLY							= 180,
			CTRL_TYPE_NGP_ONBOARD_ALARM_PANEL					= 181,
			CTRL_TYPE_NGP_UNIVERSALIO_OCM						= 182,
			CTRL_TYPE_NGP_UNIVERSALIO_ICM						= 183,
			CTRL_TYPE_CASI_DD_ONBOARD							= 184,
			CTRL_TYPE_CASI_DD_DDIO								= 185,
			CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR					= 186,
			CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR_MAG				= 187,
			CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR_OSDP				= 188,
			CTRL_TYPE_CASI_M2000_8DO							= 192,
			CTRL_TYPE_CASI_M2000_10DI							= 193,
			CTRL_TYPE_CASI_M3000_16DO							= 194,
			CTRL_TYPE_CASI_M3000_20DI							= 195,
			CTRL_TYPE_CASI_MAGSTRIPE_F2F						= 196,
			CTRL_TYPE_CASI_MAGSTRIPE_STROBED					= 197,
			CTRL_TYPE_CASI_WIEGAND_PROX							= 198,
			CTRL_TYPE_NGP_ONBOARD_DOOR1_OSDP					= 199,
			CTRL_TYPE_NGP_ONBOARD_DOOR2_OSDP					= 200,
			CTRL_TYPE_NGP_SINGLE_INTF_DOOR_OSDP					= 201,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR1_OSDP					= 208,
			CTRL_TYPE_NGP_DUAL_INTF_DOOR2_OSDP					= 209,
			CTRL_TYPE_ELEVINPUT_NGP_1100_U						= 210,
			CTRL_TYPE_NGP_1100_ELEVATOR							= 211,
			CTRL_TYPE_ELEVINPUT_CASI_20DI						= 212,
			CTRL_TYPE_ELEVOUTPUT_NGP_1200_U						= 213,
			CTRL_TYPE_ELEVOUTPUT_CASI_16DO						= 215,
			CTRL_TYPE_M5_2RP_RDR1_MAGNETIC						= 216,
			CTRL_TYPE_M5_2RP_RDR1_WIEGAND						= 217,
			CTRL_TYPE_M5_2RP_RDR1_MAG_W_WIEGAND_OUT				= 218,
			CTRL_TYPE_M5_2RP_RDR1_F2F							= 219,
			CTRL_TYPE_M5_2RP_RDR1_SUPERVISED_F2F_READER			= 220,
			CTRL_TYPE_M5_2RP_RDR1_SUPERVISED_F2F_BOARD			= 221,
			CTRL_TYPE_M5_2RP_RDR2_MAGNETIC						= 223,
			CTRL_TYPE_M5_2RP_RDR2_WIEGAND						= 224,
			CTRL_TYPE_M5_2RP_RDR2_MAG_W_WIEGAND_OUT				= 225,
			CTRL_TYPE_M5_2RP_RDR2_F2F							= 226,
			CTRL_TYPE_M5_2RP_RDR2_SUPERVISED_F2F_READER			= 227,
			CTRL_TYPE_M5_2RP_RDR2_SUPERVISED_F2F_BOARD			= 228,
			CTRL_TYPE_APERIO_1_TO_1_WIEGAND						= 230,
			CTRL_TYPE_APERIO_1_TO_8_WIEGAND						= 231,
			CTRL_TYPE_SCHLAGE_PIM_WEIGAND_RDR					= 232,
			CTRL_TYPE_SCHLAGE_PIM_MAG_RDR						= 233,
			CTRL_TYPE_SCHLAGE_AD300_PIM_WEIGAND_RDR				= 240,
			CTRL_TYPE_SCHLAGE_AD300_PIM_MAG_RDR					= 241,
			CTRL_TYPE_LNL1300E_ALARMPANEL						= 234,
			CTRL_TYPE_LNL1300E_RDR1_ALL_OTHER_READERS			= 235,
			CTRL_TYPE_LNL1300E_RDR1_WIEGAND						= 236,
			CTRL_TYPE_LNL1300E_RDR1_MAG_W_WIEGAND_OUT			= 237,
			CTRL_TYPE_LNL1300E_RDR1_F2F							= 242,
			CTRL_TYPE_LNL1300E_RDR1_SUPERVISED_F2F				= 243,
			CTRL_TYPE_LNL1300E_RDR1_OSDP						= 244,
			CTRL_TYPE_LNL1300E_RDR2_ALL_OTHER_READERS			= 246,
			CTRL_TYPE_LNL1300E_RDR2_WIEGAND						= 247,
			CTRL_TYPE_LNL1300E_RDR2_MAG_W_WIEGAND_OUT			= 248,
			CTRL_TYPE_LNL1300E_RDR2_F2F							= 249,
			CTRL_TYPE_LNL1300E_RDR2_SUPERVISED_F2F				= 251,
			CTRL_TYPE_OTIS_COMPASS_DEC_READER					= 250,
			CTRL_TYPE_GENERIC_OUTPUT_PANEL						= 254,
			CTRL_TYPE_GENERIC_INPUT_PANEL						= 255,
			CTRL_TYPE_M5_1340_F2F								= 238,
			CTRL_TYPE_M5_1340_SUPERVISED_F2F_READER				= 239,
			CTRL_TYPE_M5_1340_SUPERVISED_F2F_BOARD				= 252,
			CTRL_TYPE_M5_1340_ALARM_PANEL						= 253,
			CTRL_TYPE_ONBOARD_RDR1_OSDP_BIOMETRIC				= 256,
			CTRL_TYPE_ONBOARD_RDR2_OSDP_BIOMETRIC				= 257,
			CTRL_TYPE_LNL1300E_RDR1_OSDP_BIOMETRIC				= 258,
			CTRL_TYPE_PYRO_GENERIC								= 288,
			CTRL_TYPE_PYRO_MMB_1								= 289,
			CTRL_TYPE_PYRO_MKB_1								= 290,
			CTRL_TYPE_PYRO_XLD_1								= 291,
			CTRL_TYPE_PYRO_ALD_2								= 292,
			CTRL_TYPE_PYRO_CZM_4								= 293,
			CTRL_TYPE_PYRO_CRM_4								= 295,
			CTRL_TYPE_PYRO_CSM_4								= 297,
			CTRL_TYPE_PYRO_ANN_1								= 299,
			CTRL_TYPE_PYRO_PSR_1								= 303,
			CTRL_TYPE_PYRO_MOI_1								= 304,
			CTRL_TYPE_PYRO_CMI_300								= 306,
			CTRL_TYPE_PYRO_ALD_2I								= 307,
			CTRL_TYPE_PYRO_NET_7								= 308,
			CTRL_TYPE_PYRO_OCC_1								= 309,
			CTRL_TYPE_PYRO_ACM_1								= 310,
			CTRL_TYPE_PYRO_ACM_1_X								= 311,
			CTRL_TYPE_PYRO_ACM1_MR								= 312,
			CTRL_TYPE_PYRO_DMC_1								= 313,
			CTRL_TYPE_PYRO_NIM_1								= 314,
			CTRL_TYPE_PYRO_NIM_FSI								= 315,
			CTRL_TYPE_PYRO_PSEUDO_MOD							= 316,
			CTRL_TYPE_PYRO_CSGM									= 318
			};

		/// <summary>
		/// These panel type names have their own rows in AUX_IN_OUTPUT_DATA. PanelTypeName from
		/// SupplInfo is compared to them with string equality, so case and spelling must match
		/// exactly for those rows to be found.
		/// </summary>
		private const string PANEL_TYPE_NAME_2210		= "LNL-2210";
		private const string PANEL_TYPE_NAME_2220		= "LNL-2220";

		/// <summary>
		/// Column positions within each AUX_IN_OUTPUT_DATA row, read by initAuxInputOutputMap. They
		/// must follow the column order of the table literal.
		/// </summary>
		private const int INDEX_CTRL_TYPE			= 0;
		private const int INDEX_PANEL_TYPE			= 1;
		private const int INDEX_NUM_AUX_INPUTS		= 2;
		private const int INDEX_NUM_AUX_OUTPUTS		= 3;

		/// <summary>
		/// Serves both as the dictionary key and as the stored value in m_AuxInputOutputs. Equality
		/// and hashing look only at ControlType and PanelType. A probe built with the two-argument
		/// constructor, whose counts stay 0, therefore finds the full entry and yields its counts.
		/// </summary>
		public class AuxInputOutputInfo
		{
			/// <summary>
			/// Used for table rows. It chains to the two-argument constructor for the key fields
			/// and then records the counts.
			/// </summary>
			public AuxInputOutputInfo(int ctrlType, string panelType, uint numAuxInputs, uint numAuxOutputs)
				: this(ctrlType, panelType)
			{
				NumAuxInputs	= numAuxInputs;
				NumAuxOutputs	= numAuxOutputs;
			}

			/// <summary>
			/// Used for lookup probes. NumAuxInputs and NumAuxOutputs stay 0, which has no effect
			/// on matching.
			/// </summary>
			public AuxInputOutputInfo(int ctrlType, string panelType)
			{
				this.ControlType	= ctrlType;
				this.PanelType		= panelType;
			}

			public int		ControlType				{ get; private set; }
			/// <summary>
			/// Settable within the assembly so a probe can be switched to the null wildcard panel
			/// type. Changing it on an object already stored in the map would change its hash and
			/// leave that entry unreachable.
			/// </summary>
			public string	PanelType				{ get; internal set; }
			public uint		NumAuxInputs			{ get; private set; }
			public uint		NumAuxOutputs			{ get; private set; }

			/// <summary>
			/// Value equality on ControlType and PanelType only. A null PanelType equals only
			/// another null, because string == compares contents and treats two nulls as equal.
			/// </summary>
			public override bool Equals(Object other)
			{
				if (other == null)
				{
					return false;
				}

				if (!(other is AuxInputOutputInfo))
				{
					return false;
				}

				// Since other is typed Object, == here compares references; it is a shortcut for
				// the same instance.
				if (this == other)
				{
					return true;
				}

				AuxInputOutputInfo otherAIOInfo = (AuxInputOutputInfo)other;

				// The counts take no part in equality, which keeps it consistent with GetHashCode,
				// as that also hashes only these two fields.
				return ControlType == otherAIOInfo.ControlType && PanelType == otherAIOInfo.PanelType;
			}

			/// <summary>
			/// Combines the same two fields that Equals compares, so equal objects get equal
			/// hashes. unchecked lets the multiplication wrap around instead of throwing in a
			/// checked build. Example: ControlType 31 with a null PanelType gives 17*29+31 = 524,
			/// then 524*29+0 = 15196.
			/// </summary>
			public override int GetHashCode()
			{
				unchecked
				{
					int hash = 17;

					hash = hash * 29 + ControlType.GetHashCode();
					// A null PanelType adds 0, which is the case for every wildcard row.
					hash = hash * 29 + (PanelType != null ? PanelType.GetHashCode() : 0);

					return hash;
				}
			}
		}

		/// <summary>
		/// A null panel type marks the fallback row for its control type, used when no row names
		/// the reader's panel. The onboard reader types have only rows that name a panel, so they
		/// match only when the reader's panel name has a row for that type. A later row with the
		/// same control and panel pair replaces an earlier one when the map is built.
		/// </summary>
		private static readonly object[,] AUX_IN_OUTPUT_DATA =
		{
			//-----------------------------------------------------------------------------------
			// Control Type															Panel Type			Num Aux			Num Aux
			//																							Inputs			Outputs 
			//-----------------------------------------------------------------------------------
			{ TControlType.CTRL_TYPE_UNDEFINED,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_SINGLE_MAGNETIC,					null,				0,				1 },
			{ TControlType.ALARM_TYPE_LINXCON,							null,				0,				0 },
			{ TControlType.ALARM_TYPE_SMARTCON,						null,				0,				0 },
			{ TControlType.ALARM_TYPE_LINXMON,							null,				0,				0 },
			{ TControlType.ALARM_TYPE_SMARTMON,						null,				0,				0 },
			{ TControlType.ALARM_TYPE_ELEVINPUT,						null,				0,				0 },
			{ TControlType.ALARM_TYPE_ELEVOUTPUT,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_2RDR_BIOSCRYPT_RDR,				null,				2,				2 },	// Has 3 but only uses 2
			{ TControlType.CTRL_TYPE_SLV_BIOSCRYPT_RDR,				null,				2,				2 },
			{ TControlType.CTRL_TYPE_SINGLE_BIOSCRYPT_RDR,				null,				0,				1 },
			{ TControlType.CTRL_TYPE_2RDR_OSDP_RDR,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_SLV_OSDP_RDR,						null,				2,				2 },
			{ TControlType.CTRL_TYPE_SINGLE_OSDP_RDR,					null,				0,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_OTHER,				PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_WEIGAND,				PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_MAGNETIC,			PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_F2F,					PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_BIOSCRYPT,			PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_OSDP,				PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_OTHER,				PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_WEIGAND,				PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_MAGNETIC,			PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_F2F,					PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_BIOSCRYPT,			PANEL_TYPE_NAME_2220, 2,				1 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_OSDP,				PANEL_TYPE_NAME_2220, 2,				1 },
			//** 2210
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_OTHER,				PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_WEIGAND,				PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_MAGNETIC,			PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_F2F,					PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_BIOSCRYPT,			PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_OSDP,				PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_OTHER,				PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_WEIGAND,				PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_MAGNETIC,			PANEL_TYPE_NAME_2210, 0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_F2F,					PANEL_TYPE_NAME_2210, 0,				0 },
			// **
			{ TControlType.CTRL_TYPE_HID_WIEGAND_RDR1_INTERFACE,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_HID_CLOCK_DATA_RDR1_INTERFACE,	null,				0,				0 },
			{ TControlType.CTRL_TYPE_HID_WIEGAND_RDR2_INTERFACE,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_HID_CLOCK_DATA_RDR2_INTERFACE,	null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_LOCK,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_FIRST,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_FIRST,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_ICLASS,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_PROX,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_MIFARE,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONITY_ILS_LOCK_LAST,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR1,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR2,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_OUT_READER,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR1,				null,				2,				1 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR2,				null,				2,				2 },
			{ TControlType.CTRL_TYPE_NGP_SINGLE_INTF_DOOR,				null,				2,				1 },
			{ TControlType.CTRL_TYPE_M5_20DI_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_20DI_2,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_16DO,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_16DOR,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_20DI_1_ELEVATOR,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_20DI_2_ELEVATOR,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_16DO_ELEVATOR,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_16DOR_ELEVATOR,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_IN_READER,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR1_MAG,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR2_MAG,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR1_MAG,			null,				2,				1 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR2_MAG,			null,				2,				2 },
			{ TControlType.CTRL_TYPE_NGP_SINGLE_INTF_DOOR_MAG,			null,				2,				1 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_MAGNETIC,			null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_WIEGAND,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_MAG_W_WIEGAND_OUT,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_F2F,					null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_SUPERVISED_F2F_READER,	null,			0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR1_SUPERVISED_F2F_BOARD,	null,			0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_MAGNETIC,			null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_WIEGAND,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_MAG_W_WIEGAND_OUT,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_F2F,					null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_SUPERVISED_F2F_READER,	null,			0,				2 },
			{ TControlType.CTRL_TYPE_M5_2SRP_RDR2_SUPERVISED_F2F_BOARD,	null,			0,				2 },
			{ TControlType.CTRL_TYPE_M5_8RP_F2F,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_8RP_SUPERVISED_F2F_READER,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_8RP_SUPERVISED_F2F_BOARD,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_WEIGAND_RDR,						null,				0,				1 },
			{ TControlType.CTRL_TYPE_MAG_W_WEIGAND_OUT,				null,				0,				1 },
			{ TControlType.CTRL_TYPE_2RDR_INTERFACE,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_2RDR_WEIGAND_RDR,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_2RDR_MAG_W_WEIGAND_OUT,			null,				2,				2 },
			{ TControlType.CTRL_TYPE_SLV_INTERFACE,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_SLV_WEIGAND_RDR,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_SLV_MAG_W_WEIGAND_OUT,			null,				2,				2 },
			{ TControlType.CTRL_TYPE_2RDR_F2F_RDR,						null,				2,				2 },
			{ TControlType.CTRL_TYPE_SLV_F2F_RDR,						null,				2,				2 },
			{ TControlType.CTRL_TYPE_F2F_RDR,							null,				0,				1 },
			{ TControlType.CTRL_TYPE_MR16IN,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_MR16OUT,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_DMPKEYPAD_INTERFACE,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_BIO_RSI_GATEWAY_INTERFACE,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_BEST_OFFLINE,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_BEST_OFFLINE_GUEST,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_BEST_GUEST,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_RS485_LCD_KEYPAD_ALL_OTHER,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_RS485_LCD_KEYPAD_WEIGAND_RDR,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_RS485_LCD_KEYPAD_MAG_W_WEIGAND_OUT,null,				0,				0 },
			{ TControlType.CTRL_TYPE_BIO_BIOSCRYPT_VFLEX,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_RECOGNITION_SOURCE_WEIGAND_RDR,	null,				0,				0 },
			{ TControlType.CTRL_TYPE_RECOGNITION_SOURCE_MAG_RDR,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_GENERIC_READER,					null,				2,				2 },
			{ TControlType.CTRL_TYPE_VISONICS_GENERIC,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_SI540,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SI544,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SI561,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SLC5,								null,				0,				0 },
			{ TControlType.CTRL_TYPE_SR500,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SR520,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SR521,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SR522,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SRP50,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SRP51,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_SVC580,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_WR200_PAS,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_SCP522,							null,				0,				0 },
			{ TControlType.CTRL_TYPE_LDVS_INPUT_PANEL,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_LNVR_PANEL,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_OAAP_RECORDER_INPUT_PANEL,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_OAAP_RECORDER_OUTPUT_PANEL,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ALARM_PANEL,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_LCD_KEYPAD,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_POWER_SUPPLY,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_ALARM_PANEL,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_UNIVERSALIO_OCM,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_UNIVERSALIO_ICM,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_DD_ONBOARD,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_DD_DDIO,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR_MAG,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_IP_SINGLE_INTF_DOOR_OSDP,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_M2000_8DO,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_M2000_10DI,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_M3000_16DO,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_M3000_20DI,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_CASI_MAGSTRIPE_F2F,				null,				0,				2 },	//Has 3 but only uses 2
			{ TControlType.CTRL_TYPE_CASI_MAGSTRIPE_STROBED,			null,				0,				2 },	//Has 3 but only uses 2
			{ TControlType.CTRL_TYPE_CASI_WIEGAND_PROX,				null,				0,				2 },	//Has 3 but only uses 2
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR1_OSDP,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_ONBOARD_DOOR2_OSDP,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_SINGLE_INTF_DOOR_OSDP,		null,				2,				1 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR1_OSDP,			null,				2,				1 },
			{ TControlType.CTRL_TYPE_NGP_DUAL_INTF_DOOR2_OSDP,			null,				2,				2 },
			{ TControlType.CTRL_TYPE_ELEVINPUT_NGP_1100_U,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_NGP_1100_ELEVATOR,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ELEVINPUT_CASI_20DI,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ELEVOUTPUT_NGP_1200_U,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_ELEVOUTPUT_CASI_16DO,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_MAGNETIC,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_WIEGAND,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_MAG_W_WIEGAND_OUT,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_F2F,					null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_SUPERVISED_F2F_READER,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR1_SUPERVISED_F2F_BOARD,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_MAGNETIC,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_WIEGAND,				null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_MAG_W_WIEGAND_OUT,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_F2F,					null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_SUPERVISED_F2F_READER,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_M5_2RP_RDR2_SUPERVISED_F2F_BOARD,	null,				0,				2 },
			{ TControlType.CTRL_TYPE_APERIO_1_TO_1_WIEGAND,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_APERIO_1_TO_8_WIEGAND,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_SCHLAGE_PIM_WEIGAND_RDR,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_SCHLAGE_PIM_MAG_RDR,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_SCHLAGE_AD300_PIM_WEIGAND_RDR,	null,				0,				0 },
			{ TControlType.CTRL_TYPE_SCHLAGE_AD300_PIM_MAG_RDR,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_LNL1300E_ALARMPANEL,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_ALL_OTHER_READERS,	null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_WIEGAND,			null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_MAG_W_WIEGAND_OUT,	null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_F2F,				null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_SUPERVISED_F2F,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_OSDP,				null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR2_ALL_OTHER_READERS,	null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR2_WIEGAND,			null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR2_MAG_W_WIEGAND_OUT,	null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR2_F2F,				null,				2,				1 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR2_SUPERVISED_F2F,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_OTIS_COMPASS_DEC_READER,			null,				0,				0 },
			{ TControlType.CTRL_TYPE_GENERIC_OUTPUT_PANEL,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_GENERIC_INPUT_PANEL,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_1340_F2F,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_1340_SUPERVISED_F2F_READER,	null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_1340_SUPERVISED_F2F_BOARD,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_M5_1340_ALARM_PANEL,				null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR1_OSDP_BIOMETRIC,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_ONBOARD_RDR2_OSDP_BIOMETRIC,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_LNL1300E_RDR1_OSDP_BIOMETRIC,		null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_GENERIC,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_MMB_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_MKB_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_XLD_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ALD_2,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_CZM_4,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_CRM_4,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_CSM_4,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ANN_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_PSR_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_MOI_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_CMI_300,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ALD_2I,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_NET_7,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_OCC_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ACM_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ACM_1_X,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_ACM1_MR,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_DMC_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_NIM_1,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_NIM_FSI,						null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_PSEUDO_MOD,					null,				0,				0 },
			{ TControlType.CTRL_TYPE_PYRO_CSGM,						null,				0,				0 },
		};

		/// <summary>
		/// The static constructor fills this once, and after that only getNumAuxInputsOutputs reads
		/// it. Each entry maps an AuxInputOutputInfo to itself, so a probe can retrieve the stored
		/// counts. Static field initializers run in textual order before the static constructor
		/// body, so both the table and this dictionary exist when the map is built.
		/// </summary>
		private static Dictionary<AuxInputOutputInfo, AuxInputOutputInfo>	m_AuxInputOutputs = new Dictionary<AuxInputOutputInfo, AuxInputOutputInfo>();

		/// <summary>
		/// Leaves every property at its default: SupplInfo, AuxInputs and AuxOutputs are null and
		/// Mode is Locked. fromWmiReader or the setters must fill the object before the
		/// SupplInfo-backed getters are used.
		/// </summary>
		public Reader()
		{
		}

		/// <summary>
		/// Runs once, before Reader is first used. If a table cell holds an unexpected type, its
		/// cast throws here. The type then fails to initialize, and every later use of Reader
		/// throws TypeInitializationException.
		/// </summary>
		static Reader()
		{
			initAuxInputOutputMap();
		}

		/// <summary>
		/// A deep copy: SupplInfo and each aux input and output are cloned, so edits to the copy do
		/// not reach src. Mode, hardware status and their timestamps are copied as they are.
		/// </summary>
		public Reader(Reader src)
			: base(src)
		{
			// The base constructor has already been called with src at this point, so this check
			// guards only the member copies below.
			if (null == src)
			{
				Logger.Error("Reader.Reader() - Null source instance.");
				throw new ArgumentException("Null source instance");
			}

			// The timestamps keep the source's values. shouldUpdateLiveProperties therefore judges
			// the copy by the source's last refresh, not by when the copy was made.
			ReaderId		= src.ReaderId;
			PanelId			= src.PanelId;
			DisplayName		= src.DisplayName;
			TimeAttendanceType	= src.TimeAttendanceType;
			HostName		= src.HostName;
			Mode			= src.Mode;
			ModeLastModified	= src.ModeLastModified;
			HardwareStatus	= src.HardwareStatus;
			HardwareStatusLastModified	= src.HardwareStatusLastModified;
			// A null SupplInfo stays null in the copy. The same holds for each aux list below,
			// which is left null rather than made empty.
			if (src.SupplInfo != null)
				SupplInfo = new sql.ReaderSupplInfo(src.SupplInfo);

			if (src.AuxInputs != null)
			{
				AuxInputs = new List<Input>();
				foreach (Input aux in src.AuxInputs)
					AuxInputs.Add(new Input(aux));
			}

			if (src.AuxOutputs != null)
			{
				AuxOutputs = new List<Output>();
				foreach (Output aux in src.AuxOutputs)
					AuxOutputs.Add(new Output(aux));
			}
		}

		/// <summary>
		/// These are set only by fromWmiReader and the copy constructor. ReaderId and PanelId come
		/// from required WMI properties, and PanelId is the first sort key in CompareTo.
		/// </summary>
		public int							ReaderId					{ get; private set; }
		public int							PanelId						{ get; private set; }
		public String						DisplayName					{ get; private set; }
		public TTimeAttendanceType			TimeAttendanceType			{ get; private set; }
		public String						HostName					{ get; private set; }
		public TReaderMode					Mode						{ get; private set; }
		public DateTime						ModeLastModified			{ get; private set; }
		public THardwareStatus				HardwareStatus				{ get; private set; }
		public DateTime						HardwareStatusLastModified	{ get; private set; }
		/// <summary>
		/// Publicly settable, unlike the properties above. fromWmiReader replaces both with new
		/// lists holding at most the counts given by the map.
		/// </summary>
		public List<Input>					AuxInputs					{ get; set; }
		public List<Output>					AuxOutputs					{ get; set; }

		/// <summary>
		/// Each of these reads SupplInfo on every call and is marked JsonIgnore. Their values reach
		/// JSON only through SupplInfo itself, which is not marked.
		/// </summary>
		[JsonIgnore]
		public int							ReaderNumber				{ get { return SupplInfo.ReaderNumber; } }
		[JsonIgnore]
		public int							Port						{ get { return SupplInfo.Port; } }
		[JsonIgnore]
		public int							PanelAddress				{ get { return SupplInfo.PanelAddress; } }
		[JsonIgnore]
		public String						PanelTypeName				{ get { return SupplInfo.PanelTypeName; } }
		[JsonIgnore]
		public int							StrikeTime					{ get { return SupplInfo.StrikeTime; } }
		[JsonIgnore]
		public int							HeldOpenTime				{ get { return SupplInfo.HeldOpenTime; } }
		[JsonIgnore]
		public int							ExtendedStrikeTime			{ get { return SupplInfo.ExtendedStrikeTime; } }
		[JsonIgnore]
		public int							ExtendedOpenTime			{ get { return SupplInfo.ExtendedOpenTime; } }
		[JsonIgnore]
		public bool							IsEntranceReader			{ get { return SupplInfo.IsEntranceReader; } }
		[JsonIgnore]
		public bool							IsExitReader				{ get { return SupplInfo.IsExitReader; } }
		[JsonIgnore]
		public bool							PairMaster					{ get { return SupplInfo.PairMaster; } }
		[JsonIgnore]
		public bool							PairSlave					{ get { return SupplInfo.PairSlave; } }
		[JsonIgnore]
		public int							CtrlType					{ get { return SupplInfo.CtrlType; } }
		[JsonIgnore]
		public TReaderMode					OfflineMode					{ get { return SupplInfo.OfflineMode; } }
		[JsonIgnore]
		public TReaderMode					OnlineMode					{ get { return SupplInfo.OnlineMode; } }

		/// <summary>
		/// Must be set before CtrlType, PanelTypeName or the other pass-through getters are read.
		/// fromWmiReader assigns it ahead of every step that depends on them.
		/// </summary>
		public sql.ReaderSupplInfo			SupplInfo					{ get; set; }

		/// <summary>
		/// Asks the conduit to change the mode on the device. Neither Mode nor ModeLastModified is
		/// updated here, so the stored Mode keeps its old value until it is read again. A failure
		/// is only logged, and the caller is not told.
		/// </summary>
		public void setReaderModeLive(TReaderMode mode)
		{
			// The cast throws InvalidCastException if the factory instance is not a DataConduit.
			// The same cast recurs in every live call in this class.
			if (!((DataConduit)ElrevexOnGuardFactory.instance).setReaderMode(this, mode))
			{
				Logger.Error("Reader.setReaderModeLive() - Failed to set reader mode.");
			}
		}

		/// <summary>
		/// Reports true when either live value is at least the given number of seconds old. Example
		/// with an interval of 30: a status read 10 seconds ago and a mode read 45 seconds ago give
		/// true, while both read 10 seconds ago give false. A reader whose timestamps are still
		/// DateTime.MinValue is always due.
		/// </summary>
		public override bool shouldUpdateLiveProperties(uint livePropertyUpdateIntervalInSec)
		{
			// DateTime.Now is local time, so a clock change shifts the elapsed seconds. With an
			// interval of 0 the result is true unless the clock has gone backwards.
			bool shouldUpdate = (DateTime.Now.Subtract(HardwareStatusLastModified).TotalSeconds >= livePropertyUpdateIntervalInSec);
			if (!shouldUpdate)
			{
				// The mode timestamp is checked only when the hardware status is still fresh.
				shouldUpdate = (DateTime.Now.Subtract(ModeLastModified).TotalSeconds >= livePropertyUpdateIntervalInSec);
			}

			return shouldUpdate;
		}

		// IComparable
		public int CompareTo(Reader other)
		{
			// A null other sorts before every reader. Otherwise readers are ordered by PanelId,
			// then PanelAddress, then ReaderNumber, and the last two come from SupplInfo. Example:
			// two readers on panel 3 at address 1 with reader numbers 0 and 1 compare as -1. Equal
			// triples give 0 even when the ReaderIds differ.
			if (null == other)
			{
				return 1;
			}

			if (PanelId < other.PanelId)
			{
				return -1;
			}

			if (PanelId > other.PanelId)
			{
				return 1;
			}

			if (PanelAddress < other.PanelAddress)
			{
				return -1;
			}

			if (PanelAddress > other.PanelAddress)
			{
				return 1;
			}

			if (ReaderNumber < other.ReaderNumber)
			{
				return -1;
			}

			if (ReaderNumber > other.ReaderNumber)
			{
				return 1;
			}

			return 0;
		}
		// ~IComparable

		internal bool fromWmiReader(ManagementObject wmiReader, sql.ReaderSupplInfo readerSupplInfo)
		{
			// Fills this reader from a WMI object and its supplementary info, and returns false
			// when an argument or key is missing, the counts are out of range, or the conduit's
			// lists are too short. Properties set before a failing step keep their new values, so
			// a false result can leave the object partly filled. The live mode and status queries
			// never cause false, because they fall back to defaults.
			if (null == wmiReader || null == readerSupplInfo)
			{
				Logger.Error("Reader.fromWmiReader() - Invalid args.");
				return false;
			}

			// InstanceId is read first. A null result stops the load before any reader property is
			// set.
			InstanceId = WmiUtils.getInstanceId(wmiReader);
			if (null == InstanceId)
			{
				Logger.Error("Reader.fromWmiReader() - Null instance id.");
				return false;
			}

			object key;
			key = WmiUtils.getProperty(wmiReader, "ReaderId");
			if (null == key)
			{
				Logger.Error("Reader.fromWmiReader() - Null \"{0}\" key property value.", "ReaderId");
				return false;
			}

			// The WMI value is unboxed, so it must be a boxed int. Any other type throws
			// InvalidCastException rather than returning false.
			ReaderId =  (int) key;

			// PanelId is required in the same way as ReaderId, and the same unboxing rule applies.
			key = WmiUtils.getProperty(wmiReader, "PanelId");
			if (null == key)
			{
				Logger.Error("Reader.fromWmiReader() - Null \"{0}\" key property value.", "PanelId");
				return false;
			}

			PanelId = (int)key;

			// If getProperty yields null, the string cast keeps it, leaving DisplayName or
			// HostName null.
			DisplayName = (String)WmiUtils.getProperty(wmiReader, "Name");
			HostName = (String)WmiUtils.getProperty(wmiReader, "HostName");
			key = WmiUtils.getProperty(wmiReader, "TimeAttendanceType");
			// An absent value leaves TimeAttendanceType unchanged, which is NotUsed on a fresh
			// reader.
			if (null != key)
			{
				TimeAttendanceType = (TTimeAttendanceType) key;
			}

			// Assigned before the live queries and the count lookup, because CtrlType and
			// PanelTypeName read through SupplInfo.
			SupplInfo = readerSupplInfo;

			Mode = getReaderModeLive();
			// Both timestamps are set to now. With a nonzero interval, shouldUpdateLiveProperties
			// then reports false until that interval has passed.
			ModeLastModified = DateTime.Now;

			HardwareStatus = getHardwareStatusLive();
			HardwareStatusLastModified = DateTime.Now;

			uint numAuxInputs, numAuxOutputs;
			// An unknown control type only logs and yields 0 and 0, which does not fail the load.
			getNumAuxInputsOutputs(out numAuxInputs, out numAuxOutputs);
			// Counts above 3 inputs or 2 outputs are rejected. Every row of AUX_IN_OUTPUT_DATA
			// stays within these limits.
			if (numAuxInputs > 3)
			{
				Logger.Error("Reader.fromWmiReader() - Unexpected number of aux inputs = {0}.", numAuxInputs);
				return false;
			}

			if (numAuxOutputs > 2)
			{
				Logger.Error("Reader.fromWmiReader() - Unexpected number of aux outputs = {0}.", numAuxOutputs);
				return false;
			}

			// Fresh empty lists replace any earlier ones. A reader with zero counts therefore ends
			// with empty lists rather than null, and a reload drops aux entries from a previous
			// load.
			AuxInputs = new List<Input>();
			AuxOutputs = new List<Output>();

			// The conduit is queried only when at least one count is nonzero.
			if (numAuxInputs > 0 || numAuxOutputs > 0)
			{
				List<Input>		allAuxInputs;
				List<Output>	allAuxOutputs;

				if (!((DataConduit)ElrevexOnGuardFactory.instance).getInputsOutputsForReader("Reader.fromWmiReader", this, out allAuxInputs, out allAuxOutputs))
				{
					Logger.Error("Reader.fromWmiReader() - Failed to get aux inputs/outputs.");
					return false;
				}

				// The conduit may return more entries than the map asks for, but not fewer; fewer
				// fails the load.
				if (numAuxInputs > allAuxInputs.Count)
				{
					Logger.Error("Reader.fromWmiReader() - Incorrect number of aux inputs for reader with id = \"{0}\". Expected {1}, found {2}.", InstanceId,
								 numAuxInputs, allAuxInputs.Count);
					return false;
				}

				if (numAuxOutputs > allAuxOutputs.Count)
				{
					Logger.Error("Reader.fromWmiReader() - Incorrect number of aux outputs for reader with id = \"{0}\". Expected {1}, found {2}.", InstanceId,
								 numAuxOutputs, allAuxOutputs.Count);
					return false;
				}

				// Only the leading entries are kept. Example: counts of 2 and 1 against 3 inputs
				// and 2 outputs returned keep inputs 0 and 1 and output 0. The int index is
				// compared with the uint count after both widen to long.
				for (int i = 0; i < numAuxInputs; i++)
				{
					AuxInputs.Add(allAuxInputs[i]);
				}

				for (int i = 0; i < numAuxOutputs; i++)
				{
					AuxOutputs.Add(allAuxOutputs[i]);
				}
			}

			return true;
		}

		/// <summary>
		/// The local's starting value is never returned. Success returns the conduit's value, and
		/// failure logs and returns DEFAULT_RDR_MODE.
		/// </summary>
		private TReaderMode getReaderModeLive()
		{
			TReaderMode mode = TReaderMode.Unlocked;
			if (((DataConduit)ElrevexOnGuardFactory.instance).getReaderMode(this, out mode))
			{
				return mode;
			}

			Logger.Error("Reader.getReaderModeLive() - Failed to get reader mode. Will default to {0}.", DEFAULT_RDR_MODE);
			return DEFAULT_RDR_MODE;
		}

		/// <summary>
		/// Delegates to the two-argument overload, passing a caller name and DEFAULT_HW_STATUS as
		/// the default status.
		/// </summary>
		private THardwareStatus getHardwareStatusLive()
		{
			return getHardwareStatusLive("Reader.getHardwareStatusLive", DEFAULT_HW_STATUS);
		}

		/// <summary>
		/// Does two lookups: first the exact pair of CtrlType and PanelTypeName, then the same
		/// control type with a null panel type. Examples: control type 31 on "LNL-2220" matches
		/// exactly and gives 2 and 1, and on "LNL-2210" it gives 0 and 0. Control type 115 on
		/// "LNL-2220" has no exact row and falls back to its null row, giving 2 and 2. With no
		/// match, both outputs stay 0.
		/// </summary>
		private void getNumAuxInputsOutputs(out uint numAuxInputs, out uint numAuxOutputs)
		{
			numAuxInputs = 0;
			numAuxOutputs = 0;

			AuxInputOutputInfo info = new AuxInputOutputInfo(CtrlType, PanelTypeName);

			AuxInputOutputInfo foundInfo = null;
			if (m_AuxInputOutputs.TryGetValue(info, out foundInfo))
			{
				dumpAuxInputOutputInfo("getNumAuxInputs", foundInfo);
				numAuxInputs = foundInfo.NumAuxInputs;
				numAuxOutputs = foundInfo.NumAuxOutputs;
				return;
			}

			// Retry using wildcard panel type
			info.PanelType = null;
			// The probe is a local object the map does not hold, so changing its PanelType is
			// allowed. If PanelTypeName was already null, this repeats the first lookup.
			if (m_AuxInputOutputs.TryGetValue(info, out foundInfo))
			{
				dumpAuxInputOutputInfo("getNumAuxInputs", foundInfo);
				numAuxInputs = foundInfo.NumAuxInputs;
				numAuxOutputs = foundInfo.NumAuxOutputs;
				return;
			}

			Logger.Error("Reader.getNumAuxInputs() - Failed to find a mapping for control type = {0}.", CtrlType);
			return;
		}

		/// <summary>
		/// Logs the matched entry at debug level, using fnName as the method name in the message.
		/// </summary>
		private void dumpAuxInputOutputInfo(string fnName, AuxInputOutputInfo info)
		{
			Logger.Debug("Reader.{0}() - Aux input info: Control type = {1}, Panel type = {2}, num inputs = {3}, num outputs = {4}.",

						   fnName, info.ControlType, info.PanelType, info.NumAuxInputs, info.NumAuxOutputs);
		}

		/// <summary>
		/// Walks the table row by row. GetUpperBound(0) is the index of the last row, hence the
		/// &lt;= bound. Each row becomes one AuxInputOutputInfo used as both key and value.
		/// </summary>
		private static void initAuxInputOutputMap()
		{
			AuxInputOutputInfo aioInfo = null;

			for (int i = 0; i <= AUX_IN_OUTPUT_DATA.GetUpperBound(0); i++)
			{
				// The control type cell holds a boxed TControlType, which unboxes to int because
				// int is the enum's underlying type. The count cells hold boxed ints, which
				// Convert.ToUInt32 turns into uint.
				aioInfo = new AuxInputOutputInfo((int)AUX_IN_OUTPUT_DATA[i, INDEX_CTRL_TYPE], (string)AUX_IN_OUTPUT_DATA[i, INDEX_PANEL_TYPE],
												   Convert.ToUInt32(AUX_IN_OUTPUT_DATA[i, INDEX_NUM_AUX_INPUTS]), Convert.ToUInt32(AUX_IN_OUTPUT_DATA[i, INDEX_NUM_AUX_OUTPUTS]));
				// The indexer, unlike Add, replaces an existing entry instead of throwing, so a
				// repeated control and panel pair keeps its last row. The two
				// CTRL_TYPE_ONITY_ILS_LOCK_FIRST rows collapse into one entry this way.
				m_AuxInputOutputs[aioInfo] = aioInfo;
			}
		}
	}
}
