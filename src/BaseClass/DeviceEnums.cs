/*
 * Declares the enumerations that name categories, states, modes, errors and commands for devices
 * such as lights, covers, locks, intercoms, cameras and appliances. Members get int values
 * implicitly from 0 in declared order, so inserting or reordering members renumbers every member
 * after the change.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECSwitchCat
    {
        unknown,
        switched,
        outlet
    }

    /// <summary>
    /// There is no unknown member, so a default or uninitialized value reads as off.
    /// </summary>
    public enum SOLNOTECPowerState
    {
        off,
        poweringOn,
        on,
        poweringOff
    }

    public enum SOLNOTECLightCat
    {
        unknown,
        switched,
        dimmable,
        dimmableTunable,
        colorHSV,
        colorHSVTunable
    }

	public enum SOLNOTECLightMode
	{
		hsv,
		cct
	}

	public enum SOLNOTECCoverCat
    {
        unknown,
        shade,
        curtain,
        garagedoor,
        door,
        gate
    }

    public enum SOLNOTECMoveState
    {
        unknown,
        closed,
        opening,
        opened,
        closing,
        stopped
    }

	public enum SOLNOTECLockAccess
	{
		always,
		weekly,
		weeklyWithDuration,
		temporary
	}

	/// <summary>
	/// none is 0, so a default value means no error.
	/// </summary>
	public enum SOLNOTECLockError
	{
		none,
		timedOut,
		invalidPin,
		duplicatePin,
		maxUserLimitReached,
		userNotFound,
		other
	}

	public enum SOLNOTECIntercomStatus
	{
		enabled,
		pagingDisabled,
		disabled
	}

	public enum SOLNOTECIntercomCall
	{
		idle,
		ringing,
		connected
	}

	public enum SOLNOTECIntercomAction
	{
		call,
		page,
		monitor
	}

	/// <summary>
	/// There is no unknown member, so a default value is left.
	/// </summary>
	public enum SOLNOTECCameraMove
    {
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
        brightnessDown
    }

	public enum SOLNOTECAmplifierKind
	{
		unknown,
		mono,
		stereo
	}

	public enum SOLNOTECGeneratorStatus
	{
		unknown,
		ready,
		running,
		exercising,
		warning,
		stopped,
		offline
	}

	public enum SOLNOTECApplianceStatus
	{
		unknown,
		off,
		idle,
		running,
		paused,
		delayed,
		finished,
		offline
	}

	public enum SOLNOTECShowerMode
	{
		unknown,
		off,
		adjusting,
		almostReady,
		ready,
		paused
	}

	/// <summary>
	/// none is 0, so a default value means no error; unknown sits last, with value 4.
	/// </summary>
	public enum SOLNOTECEntryError
	{
		none,
		jammed,
		objectInPath,
		manuallyStopped,
		unknown
	}

	public enum SOLNOTECWeatherSensorKind
	{
		temperature,
		soilMoisture,
		leak,
		airQuality
	}

	public enum SOLNOTECSnowMeltMode
	{
		unknown,
		off,
		idle,
		melting
	}
}
