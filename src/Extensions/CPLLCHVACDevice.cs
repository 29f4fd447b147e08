/*
 * Abstract thermostat view: has flags tell which readings and commands a device supports. A
 * SOLNOTECRange per setpoint holds its value and limits, and two dictionaries map display names to
 * device values for modes and fan modes. Derived drivers set state through protected setters, and
 * hosts act only through the abstract commands. In the Tekmar tests those commands send frames,
 * and the new state comes back through the driver's updates.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Extensions
{
    /// <summary>
    /// A thermostat's state as a host reads it, and the commands it takes.
    /// </summary>
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade { get; protected set; }
        public bool hasSync { get; protected set; }
        public bool hasThermostat { get; protected set; }
        public bool hasSlab { get; protected set; }
        public bool hasSlabSwitch { get; protected set; }
        public bool slabOn { get; protected set; }
        public bool useSingleSetPoint { get; protected set; }

        /// <summary>
        /// The values are in the link's unit: in the Tekmar tests a 70 °F heat setpoint reads 21.11
        /// right after relinking in centigrade.
        /// </summary>
        public SOLNOTECRange heat { get; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; } = new SOLNOTECRange();
        public SOLNOTECRange slab { get; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; } = new SOLNOTECRange();

        /// <summary>
        /// Display name -&gt; value.
        /// </summary>
        public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Same display-name-to-value mapping as modes; hasFan turns true once any entry exists.
        /// </summary>
        public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Holds a key of modes, such as "Cool" in the driver tests, and stays empty until a mode
        /// is reported.
        /// </summary>
        public string currentMode { get; protected set; } = string.Empty;
        public string currentFanMode { get; protected set; } = string.Empty;
        public bool hasFan => fanModes.Count > 0;

        public bool hasHumidity { get; protected set; }
        public int humidity { get; protected set; }
        public bool hasCurrentTemp { get; protected set; }
        public double currentTemp { get; protected set; }
        public bool hasFloorTemp { get; protected set; }
        public double floorTemp { get; protected set; }

        /// <summary>
        /// Takes a key of modes; in the Tekmar tests an unknown name such as "Turbo" sends nothing.
        /// </summary>
        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        public abstract void setAutoTemp(double temp);
        public abstract void setSlabTemp(double temp);
        public abstract void setSlabOn(bool on);
        public abstract void sync();
    }
}
