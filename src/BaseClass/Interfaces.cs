/*
 * Declares the status, category and action enums that drivers share, grouped by device type:
 * appliances, generators, lights, showers, snow melt, switches, cameras, covers, entries,
 * intercoms, locks, media and power. No values are given, so each member's number is its position
 * from zero, and reordering members changes the numbers stored or sent for them.
 */
namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// unknown is zero, so a default-initialised field reads as unknown.
	/// </summary>
	public enum SOLNOTECApplianceStatus {
		unknown,
		off,
		idle,
		running,
		paused,
		delayed,
		finished,
		offline,
	}

	public enum SOLNOTECGeneratorStatus {
		unknown,
		ready,
		running,
		exercising,
		warning,
		stopped,
		offline,
	}

	public enum SOLNOTECLightCat {
		unknown,
		switched,
		dimmable,
		dimmableTunable,
		colorHSV,
		colorHSVTunable,
	}

	/// <summary>
	/// Has no unknown member, so its default is hsv.
	/// </summary>
	public enum SOLNOTECLightMode {
		hsv,
		cct,
	}

	public enum SOLNOTECShowerMode {
		unknown,
		off,
		adjusting,
		almostReady,
		ready,
		paused,
	}

	public enum SOLNOTECSnowMeltMode {
		unknown,
		off,
		idle,
		melting,
	}

	public enum SOLNOTECSwitchCat {
		unknown,
		switched,
		outlet,
	}
}

namespace SOLNOTEC.BaseClass {
	public enum SOLNOTECCameraMove {
		left,
		right,
		up,
		down,
		upLeft,
		upRight,
		downLeft,
		downRight,
		zoomIn,
		zoomOut,
		focusCloser,
		focusFarther,
		brightnessUp,
		brightnessDown,
	}

	public enum SOLNOTECMoveState {
		unknown,
		closed,
		opening,
		opened,
		closing,
		stopped,
	}

	public enum SOLNOTECCoverCat {
		unknown,
		shade,
		curtain,
		garagedoor,
		door,
		gate,
	}
}

namespace SOLNOTEC.BaseClass {
	/// <summary>
	/// none is zero, so the default means no error; unknown comes last here.
	/// </summary>
	public enum SOLNOTECEntryError {
		none,
		jammed,
		objectInPath,
		manuallyStopped,
		unknown,
	}

	public enum SOLNOTECIntercomAction {
		call,
		page,
		monitor,
	}

	public enum SOLNOTECIntercomCall {
		idle,
		ringing,
		connected,
	}

	public enum SOLNOTECIntercomStatus {
		enabled,
		pagingDisabled,
		disabled,
	}

	public enum SOLNOTECLockAccess {
		always,
		weekly,
		weeklyWithDuration,
		temporary,
	}

	public enum SOLNOTECLockError {
		none,
		timedOut,
		invalidPin,
		duplicatePin,
		maxUserLimitReached,
		userNotFound,
		other,
	}

	public enum SOLNOTECMediaKind {
		none,
		movie,
		episode,
		music,
		other,
	}

	public enum SOLNOTECMediaPlayerState {
		stopped,
		playing,
		paused,
		buffering,
	}

	/// <summary>
	/// off is zero, so a default value reads as off.
	/// </summary>
	public enum SOLNOTECPowerState {
		off,
		poweringOn,
		on,
		poweringOff,
	}

	public enum SOLNOTECWeatherSensorKind {
		temperature,
		soilMoisture,
		leak,
		airQuality,
	}
}
