/*
 * Declares the enumerations of the Garvevex.SDR namespace: device kinds, download contents,
 * formats and spans, export formats, protocols, and a ushort-backed set of log entry type codes.
 * Members without explicit values are numbered implicitly, so inserting or reordering members
 * changes the numbers of those after them.
 */
using Garvevex;

namespace Garvevex.SDR
{
	// ============================
	//  === Enumerated Types ===
	// ============================
	public enum EDeviceTypes
	{
		SDR,
		WaterMonitor,
		DitchMaster
	}

	public enum EDownloadContents
	{
		Data,
		Events,
		Both
	}

	public enum EDownloadFormats
	{
		Group,
		Flat
	}

	public enum EDownloadSpans
	{
		SinceLast,
		WholeLog,
		StartTimeToEndTime,
		StartTimeToEndLog,
		StartLogToEndTime
	}

	public enum EExportFormats
	{
		Group,
		Flat
	}

	/// <summary>
	/// Each group starts at a single category bit (MEAS_MASK, EVENT_MASK, DEBUG_MASK), and each
	/// following member counts up by one, e.g. STAGE is 0x0101 and POWERUP_RESET 0x0201.
	/// </summary>
	public enum ELogEntryTypes : ushort
	{
		NULL = 0x0000,

		MEAS_MASK = 0x0100,
		STAGE,
		DAILY_STAGE,
		DISCHARGE,
		DAILY_VOLUME,
		BATTERY_VOLTAGE,
		ANALOG_RAW,
		ANALOG_AVG,
		ANALOG_MIN,
		ANALOG_MAX,
		ANALOG_RMS,
		ANALOG_1,
		ANALOG_2,
		ANALOG_3,
		DISTANCE_TO_WATER,
		WATERLEVEL,
		DAILY_WATERLEVEL,
		STAGE_TWO,
		DAILY_STAGE_TWO,
		DISTANCE_TO_WATER_TWO,
		WATERLEVEL_TWO,
		DAILY_WATERLEVEL_TWO,
		GATE_POSITION_PERCENT,
		DITCH_LEVEL,
		DAILY_DITCH,
		CANAL_LEVEL,
		DAILY_CANAL,
		DEBUG_1,
		DEBUG_2,
		DEBUG_3,
		TARGET_WATER,
		DAILY_DISCHARGE,
		GATE_RUN_TIME,
		GATE_ERROR,
		GATE_TARGET_PERCENT,
		VOLUME_DELIVERED,
		TARGET_LEVEL,
		TARGET_DISCHARGE,
		FLOW,
		FLOW_COUNTS,
		FLOW_CUMULATIVE_VOLUME,
		FLOW_VOL_SO_FAR_TODAY,

		/// <summary>
		/// Measurement codes stop at 0x0129, below this bit; more than 255 members after a mask
		/// would spill into the next category bit.
		/// </summary>
		EVENT_MASK = 0x0200,
		POWERUP_RESET,
		WATCHDOG_RESET,
		CLOCK_MONITOR_RESET,
		UPGRADE_RESET,
		PRE_TIME_CHANGE_VALUE,
		POST_TIME_CHANGE_VALUE,
		PRE_CALIBRATION_VALUE,
		POST_CALIBRATION_VALUE,
		LOG_DOWNLOADED,
		SETUP_CHANGED,
		OVERSPEED,
		HARDWARE_ERROR,
		DISPLAY_ON,
		DISPLAY_OFF,
		PASSWORD_FAILURE,
		PASSWORD_LOGIN,
		PASSWORD_CHANGE,
		RESET_ILLEGAL,
		RESET_UNIMPLEMENTED,
		RESET_UNKNOWN,
		GPS_SIGNAL_PROBLEMS,
		GPS_COMM_PROBLEMS,
		GATE_MOVING,
		GATE_STOPPED,
		CONTROL_OVERRIDE,
		CONTROL_AUTO,
		CONTROL_SHUTOFF,
		CONTROL_IDLE,
		CONTROL_STARTUP,
		CONTROL_MAINTAIN,
		GPRS_REGISTERED,
		GPRS_CONNECTED,
		GPRS_DISCONNECTED,
		GPRS_COMMUNICATION,
		GPRS_SIGNAL_STRENGTH,
		GPRS_BYTES_TX_TOTAL,
		GPRS_BYTES_RX_TOTAL,
		GPRS_BYTES_TX_TODAY,
		GPRS_BYTES_RX_TODAY,

		/// <summary>
		/// Debug codes run from 0x0401 to 0x0404.
		/// </summary>
		DEBUG_MASK = 0x0400,
		LOG_TEST,
		SATELLITES_USED,
		GPS_TIME_TO_FIX,
		DEBUG_ASSERT
	}

	public enum EProtocols
	{
		SCP,
		Modbus
	}
}
