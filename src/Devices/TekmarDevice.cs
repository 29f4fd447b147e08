using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The driver's entry for one network address: what discovery has learned of the device, the
    /// replies it still waits for, and the device object once built.
    /// </summary>
    internal class TekmarDevice
    {
        public TekmarDevice(ushort address)
        {
            this.address = address;
        }

        public ushort address;
        public SOLNOTECBaseDevice device;
        public bool isInitialized;
        public bool partial => !isInitialized;

        /// <summary>
        /// Methods asked and not yet answered; the driver locks it.
        /// </summary>
        public readonly HashSet<TekmarMethod> pending = new HashSet<TekmarMethod>();

        public SOLNOTECTimer addTimer { get; private set; }
        public void setTimer(SOLNOTECTimer timer)
        {
            addTimer = timer;
        }

        public uint deviceType = uint.MaxValue;
        public TekmarKind kind;
        public string model;
        public bool attributesKnown;
        public TekmarAttributes attributes;
        public uint version;
        public byte setback = TekmarPacket.NA8;

        public bool hasAttribute(TekmarAttributes attribute)
        {
            return (attributes & attribute) != 0;
        }

        /// <summary>
        /// The group the driver asks and commands with, SetbackNow, or the reported setback group.
        /// </summary>
        public bool hasChannel(byte setpointGroup)
        {
            return setpointGroup == TekmarPacket.SetbackNow || setpointGroup == setback;
        }
    }
}
