/*
 * Abstract snow-melt zone: derived drivers fill the readings and the mode through protected
 * setters, and hosts change the zone only through the three abstract commands. Each has flag tells
 * whether its matching reading is supported.
 */
namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A snow-melt zone: its slab and outdoor readings, its melt group and whether it is melting.
    /// </summary>
    public abstract class SOLNOTECSnowMeltDevice : SOLNOTECBaseDevice
    {
        public bool useFahrenheit { get; protected set; }
        public bool hasMeltGroup { get; protected set; }
        /// <summary>
        /// Starts at group 1, within 1 to 12 in steps of 1.
        /// </summary>
        public SOLNOTECRange meltGroup { get; } = new SOLNOTECRange { min = 1, max = 12, step = 1, value = 1 };
        public bool hasSlabTemp { get; protected set; }
        public double slabTemp { get; protected set; }
        public bool hasOutdoorTemp { get; protected set; }
        public double outdoorTemp { get; protected set; }
        public SOLNOTECSnowMeltMode mode { get; protected set; }
        public bool isOn { get; protected set; }
        /// <summary>
        /// Derived from mode alone, unlike isOn, which a driver sets separately.
        /// </summary>
        public bool isMelting => mode == SOLNOTECSnowMeltMode.melting;

        public abstract void setStart();
        public abstract void setStop();
        public abstract void setMeltGroup(int group);
    }
}
