using SOLNOTEC.Support;


namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Whether or not a Tekmar Zone Controller is simple or complex
    /// </summary>
    public enum TekmarKind
    {
        unknown,
        thermostat,
        setpoint,
        snowMelt
    }

    /// <summary>
    /// Bits combine, so 3 means both ZoneHeat and ZoneCool.
    /// </summary>
    [System.Flags]
    public enum TekmarAttributes : ushort
    {
        None = 0,
        ZoneHeat = 1,
        ZoneCool = 2,            // ZoneHeat & ZoneCool can both be set
        Slab = 4,
        FanPercent = 8
    }

    /// <summary>
    /// Values fit in one byte, and Update (0) is the default.
    /// </summary>
    public enum TekmarService : byte
    {
        Update = 0x00,
        Request = 0x01,
        Report = 0x02,
        ResponseUpdate = 0x03,
        ResponseRequest = 0x04
    }

    /// <summary>
    /// NullMethod (0) is the default. Most codes step by 8, but several temperature and humidity
    /// codes sit between those steps, so a code cannot be derived from a member's position.
    /// </summary>
    public enum TekmarMethod : uint
    {
        NullMethod = 0x00,
        NetworkError = 0x0107,
        // Connection and Power-Up Methods 
        ReportingState = 0x010F, //Attempt to establish a working connection. 
        OutdoorTemp = 0x0117, //Report designated outdoor temperature source. 
        DeviceAttributes = 0x011F, //The type of CTP2 device. 
        // Demand and Mode Management 
        ModeSetting = 0x0127, //Mode of operation. 
        ActiveDemand = 0x012F, //Active mode of operation. 
        // Temperature Management 
        CurrentTemp = 0x0137, //Zone main temperature. 
        CurrentFloorTemp = 0x0138, //Zone floor temperature. 
        SetpointGroupEnable = 0x013d, //Setpoint Group: MASTER ENABLE / ASSERT ZONE CALL 
        SetpointDevice = 0x013e, //Setpoint on Embedded Thermostat 
        HeatSetpoint = 0x013f, //Heat setpoint. 
        CoolSetpoint = 0x0147, //Cooling setpoint. 
        SlabSetpoint = 0x014f, //Calculated operating target (read only) 
        RelativeHumidity = 0x0150, //Relative humidity. 
        HumidityMax = 0x0151, //Maximum high end of relative humidity. 
        HumidityMin = 0x0152, // Minimum low end of relative humidity. 
        FanPercent = 0x0157, //Fan percent settings 
        TakingAddress = 0x015F, //Taking address. 
        DeviceInventory = 0x0167, //Bitmap of installed devices. 
        SetbackEnable = 0x016f, //Enables unoccupied setback schedule. 
        SetbackState = 0x0177, //Determines if currently in occupied or unoccupied setback mode. 
        SetbackEvents = 0x017F, //Local scheduled events. 
        FirmwareRevision = 0x0187, //Device firmware revision. 
        ProtocolVersion = 0x018F, //Device protocol version. 
        DeviceType = 0x0197, //Device Type: network controller or thermostat. 
        DeviceVersion = 0x019F, //Device firmware version. 
        DateTime = 0x01A7, //Date and Time 
    }

    /// <summary>
    /// There is no member for 5, so a cast from 5 yields an undefined value.
    /// </summary>
    public enum TekmarMode : byte
    {
        Off = 0,
        Heat = 1,
        Auto = 2,
        Cool = 3,
        Vent = 4,
        Emergency = 6,
        Unknown = 0xFF
    }

    /// <summary>
    /// There is no member for 0x02, so a cast from 2 yields an undefined value.
    /// </summary>
    public enum TekmarDemand : byte
    {
        None = 0,
        Heat = 0x01,
        Cool = 0x03
    }
}
