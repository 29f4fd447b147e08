/*
 * Presents a tekmar snow-melt controller as a snow-melt device. Packets routed by the driver feed
 * it, and it sends melt-group commands back through the driver. The two handle overloads and
 * setOutdoorTemp store the latest mode, demand, melt status and temperatures, and each handle
 * overload then calls processStates to turn the stored bytes into a single melt mode. Temperatures
 * are kept in the scale chosen by useFahrenheit, and setCelsiusScaling converts the cached values
 * when that scale changes. Start, stop and group changes all go out as SetpointGroupEnable for the
 * current melt group.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extensions;

namespace SOLNOTEC.Devices
{
    public class TekmarSnowMelt : SOLNOTECSnowMeltDevice
    {
        readonly SOLNOTECTekmar driver;
        readonly TekmarDevice device;
        /// <summary>
        /// Set while the last CurrentFloorTemp carried a real reading; while set, CurrentTemp
        /// cannot overwrite slabTemp.
        /// </summary>
        bool hasTemp;

        /// <summary>
        /// These start at Unknown and NA8, so processStates reports unknown until a mode, demand or
        /// melt status has arrived.
        /// </summary>
        TekmarMode mode_ = TekmarMode.Unknown;
        byte activeDemand = TekmarPacket.NA8, meltStatus = TekmarPacket.NA8;


        internal TekmarSnowMelt(SOLNOTECTekmar driver, TekmarDevice device)
        {
            this.driver = driver;
            this.device = device;

            useFahrenheit = !driver.isCentigrade;

            ID = $"tekmar-{device.address}";
            Address = ID;
            SerialNumber = ID;

            Manufacturer = "tekmar";
            Model = device.model;
            Name = $"tekmar {device.model} {ID}";

            isAvailable = true;
            hasMeltGroup = true;
        }

        public UInt16 TekmarAddress => device.address;
        /// <summary>
        /// The group is cast to a byte, so values above 255 keep only their low 8 bits.
        /// </summary>
        public byte MeltGroup => (byte)meltGroup.value;

        // Floor/Slab setpoints
        public double slabSetpoint { get; private set; } = 0;
        public bool hasSlabSetpoint { get; private set; }


        #region Internal inbound

        internal void handle(TekmarPacket packet)
        {
            onConsole?.Invoke($"{ID} {packet}");

            try
            {
                var celsius = !useFahrenheit;

                switch (packet.Method)
                {
                    case TekmarMethod.ModeSetting:
                        // Offset 2 is the first byte after the two-byte address.
                        mode_ = (TekmarMode)packet.U8(2);
                        break;

                    case TekmarMethod.ActiveDemand:
                        activeDemand = packet.U8(2);
                        break;

                    // Floor temperature takes priority. A valid floor reading sets hasTemp, and
                    // CurrentTemp is then ignored until a floor packet arrives carrying NA16.
                    case TekmarMethod.CurrentFloorTemp:
                        var floorTemp = packet.U16(2);
                        hasTemp = floorTemp != TekmarPacket.NA16;
                        if (hasTemp)
                        {
                            hasSlabTemp = true;
                            slabTemp = TekmarPacket.fromDegH(floorTemp, celsius);
                        }
                        break;

                    case TekmarMethod.CurrentTemp:
                        var currentTemp = packet.U16(2);
                        if (currentTemp != TekmarPacket.NA16 && !hasTemp)
                        {
                            hasSlabTemp = true;
                            slabTemp = TekmarPacket.fromDegH(currentTemp, celsius);
                        }
                        break;

                    case TekmarMethod.SlabSetpoint:
                        // Setpoint values sit at offset 3, after the address and one more byte.
                        // The outgoing commands put SetbackNow in that position.
                        var setpoint = packet.U8(3);
                        hasSlabSetpoint = setpoint != TekmarPacket.NA8;
                        if (hasSlabSetpoint) { slabSetpoint = TekmarPacket.fromDegE(setpoint, celsius); }
                        break;
                }

                // Runs after every packet that gets this far, whatever its method.
                processStates();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"Error in {ID} handle()", ex);
            }
        }

        /// <summary>
        /// Takes a melt status supplied separately from the packet stream. In processStates, 0x01
        /// counts as melting.
        /// </summary>
        internal void handle(byte status)
        {
            onConsole?.Invoke($"{ID} {nameof(meltStatus)} = {status}");

            meltStatus = status;
            processStates();
        }

        internal void setCelsiusScaling(bool celsius)
        {
            onConsole?.Invoke($"{ID} {nameof(setCelsiusScaling)} = {celsius}");
            // Nothing is converted when the scale is unchanged, so repeated calls never convert
            // the same values twice.
            if (useFahrenheit == !celsius) return;

            // Adjust and cache the current values
            System.Func<double, double> convert = value => celsius ? TekmarPacket.FtoC(value) : TekmarPacket.CtoF(value);
            // Re-init other values
            useFahrenheit = !celsius;

            // Convert temperatures
            slabTemp = convert(slabTemp);
            slabSetpoint = convert(slabSetpoint);
            outdoorTemp = convert(outdoorTemp);
            
        }

        /// <summary>
        /// Stores the value as given, with no scale conversion here.
        /// </summary>
        internal void setOutdoorTemp(bool has, double temp)
        {
            hasOutdoorTemp = has;
            outdoorTemp = temp;
        }

        #endregion


        /// <summary>
        /// The order of the branches sets the priority. Off wins over everything. Next, a melt
        /// status or active demand of 0x01 means melting. Any other received state means idle, and
        /// nothing received means unknown. For example, mode Heat with meltStatus 0 and
        /// activeDemand 1 gives melting.
        /// </summary>
        void processStates()
        {
            var hasStatus = meltStatus != TekmarPacket.NA8 || activeDemand!= TekmarPacket.NA8 || mode_ != TekmarMode.Unknown;

            if (mode_ == TekmarMode.Off)
            {
                mode = SOLNOTECSnowMeltMode.off;
            }
            else if(meltStatus == 0x01 || activeDemand == 0x01)
            {
                mode = SOLNOTECSnowMeltMode.melting;
            }
            else if (hasStatus)
            {
                mode = SOLNOTECSnowMeltMode.idle;
            }
            else
            {
                mode = SOLNOTECSnowMeltMode.unknown;
            }

            // isOn mirrors isMelting and is read after mode has been set.
            isOn = isMelting;
        }

        #region Commands

        public override void setStart()
        {
            onConsole?.Invoke($"{ID} {nameof(setStart)} {MeltGroup}");
            
            // Start melt
            driver.sendPacket(TekmarService.Update, TekmarMethod.SetpointGroupEnable, MeltGroup, (byte)0x01);
        }

        public override void setMeltGroup(int group)
        {
            onConsole?.Invoke($"{ID} {nameof(setMeltGroup)} {group}");

            // Reset status
            meltStatus = TekmarPacket.NA8;
            // Stop melt
            driver.sendPacket(TekmarService.Update, TekmarMethod.SetpointGroupEnable, MeltGroup, (byte)0x00);
            meltGroup.value = group;
        }

        public override void setStop()
        {
            onConsole?.Invoke($"{ID} {nameof(setStop)} {MeltGroup}");

            // Stop melt
            driver.sendPacket(TekmarService.Update, TekmarMethod.SetpointGroupEnable, MeltGroup, (byte)0x00);
        }
        #endregion
    }
}
