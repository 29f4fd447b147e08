/*
 * Presents a tekmar thermostat, floor-only sensor or setpoint control as an HVAC device. The
 * constructor reads the device attributes to decide whether there is a floor slab, which of heat
 * and cool exist, and which modes and fan modes to offer. It sets every range from Fahrenheit
 * limits converted to the current scale. handle applies packets routed from the driver to
 * setpoints, mode, demand and readings, and setTemperature derives the displayed current
 * temperature from the air and floor readings. Each command method updates the local value first
 * and then has the driver send an Update packet addressed to the device.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Extensions;
using System;

namespace SOLNOTEC.Devices
{
    public class TekmarThermostat : CPLLCHVACDevice
    {
        readonly SOLNOTECTekmar driver;
        readonly TekmarDevice device;
        /// <summary>
        /// Holds the last slab setpoint used while the floor was on. Because off is sent as NA8,
        /// setSlabOn resends this value when the floor is switched back on.
        /// </summary>
        double slabOnTemp;

        bool isSetpointControl_;
        bool isFloorOnly_;
        double airTemp_;
        bool hasAirTemp_;
        TekmarDemand demand_;

        internal TekmarThermostat(SOLNOTECTekmar driver, TekmarDevice device, bool isSetPoint)
        {
            this.driver = driver;
            this.device = device;

            isSetpointControl_ = isSetPoint;
            isCentigrade = driver.isCentigrade;

            ID = $"tekmar-{device.address}";
            Address = ID;
            SerialNumber = ID;

            Manufacturer = "tekmar";
            Model = device.model;
            Name = $"{(isSetPoint ? "Setpoint" : "Thermostat")} tekmar {device.model} {ID}";

            hasSync = true;
            isAvailable = true;

            var canHeat = device.hasAttribute(TekmarAttributes.ZoneHeat);
            var canCool = device.hasAttribute(TekmarAttributes.ZoneCool);

            // Floor sensor is visible
            hasSlab = !isSetPoint && device.hasAttribute(TekmarAttributes.Slab);
            // Heat/Cool operation
            isFloorOnly_ = (hasSlab && !canHeat && !canCool);
            // Whether has heat/cool or not
            hasThermostat = !isFloorOnly;
            hasSlabSwitch = hasSlab;

            // Temperature adjustment
            setRanges(heat, 40, 95);
            setRanges(cool, 50, 100);
            setRanges(slab, 40, 122);
            setRanges(auto, 40, 190);

            // Starts at the default slab value, so switching the floor on before any setpoint
            // arrives sends 21 °C or 70 °F.
            slabOnTemp = slab.value;

            if (isSetPoint)
            {
                useSingleSetPoint = true; // no off/heat/cool/auto support, single temperature setting

                currentMode = "On";
            }
            else 
            {
                // HVAC operation and mode selections
                if (!isFloorOnly)
                {
                    // Keys are the labels shown to users, and values are the TekmarMode names that
                    // sendModeCommand parses back. Auto appears only when both heat and cool
                    // exist.
                    modes.Add("Off", $"{TekmarMode.Off}");
                    if (canHeat)
                    {
                        modes.Add("On", $"{TekmarMode.Heat}");
                    }
                    if (canCool)
                    {
                        modes.Add("Cool", $"{TekmarMode.Cool}");
                    }
                    if (canHeat && canCool)
                    {
                        modes.Add("Auto", $"{TekmarMode.Auto}");
                    }
                }

                currentMode = "Off";

                // Fan percentages are stored as strings and parsed back in sendFanCommand. Devices
                // with a slab get no fan modes.
                if (device.hasAttribute(TekmarAttributes.FanPercent) && !hasSlab)
                {
                    fanModes.Add("Off", "0");
                    fanModes.Add("Auto", "10");
                    currentFanMode = "Off";
                }

                // Depends on Model having been set above, since modelNumber is taken from it.
                hasHumidity = (modelNumber == "537" || modelNumber == "537-15");
            }
        }

        public bool isSetpointControl => isSetpointControl_;
        public bool isFloorOnly => isFloorOnly_;
        
        public double airTemp => airTemp_;
        public bool hasAirTemp => hasAirTemp_;
        public TekmarDemand demand => demand_;
        public bool isCalling => demand != TekmarDemand.None;


        public ushort TekmarAddress => device.address;

        /// <summary>
        /// Model holds the full name; its number comes first.
        /// </summary>
        string modelNumber => Model?.Split(' ')[0];

        public override string ToString()
        {
            return $"{base.ToString()} {Model} {(isSetpointControl ? "setpoint" : isFloorOnly ? "floor" : "ambient")}, demand = {demand}{(hasSlab ? $", floor = {floorTemp}, slab = {slab.value}, on = {slabOn}" : "")}, air = {airTemp}";
        }

        /// <summary>
        /// Used by the constructor and by setCelsiusScaling. Each call overwrites min, max, step
        /// and value.
        /// </summary>
        void setRanges(SOLNOTECRange range, double minF, double maxF)
        {
            range.min = isCentigrade ? Math.Round(TekmarPacket.FtoC(minF) * 2.0) / 2.0 : minF;
            range.max = isCentigrade ? Math.Round(TekmarPacket.FtoC(maxF) * 2.0) / 2.0 : maxF;
            range.step = isCentigrade ? 0.5 : 1;
            range.value = isCentigrade ? 21 : 70;
        }

        #region Internal inbound

        /// <summary>
        /// Passing true switches to Celsius and converts F -&gt; C. The
        /// setpoints are converted before setRanges resets them and restored afterwards. Restored
        /// values are not snapped to the step, e.g. 70 °F -&gt; 21.11 °C.
        /// </summary>
        internal void setCelsiusScaling(bool celsius)
        {
            onConsole?.Invoke($"{ID} {nameof(setCelsiusScaling)} = {celsius}");
            // Returns before any conversion when the scale is unchanged, so a repeated call cannot
            // convert values twice.
            if (isCentigrade == celsius)
                return;

            // Adjust and cache the current values
            System.Func<double, double> convert = value => celsius ? TekmarPacket.FtoC(value) : TekmarPacket.CtoF(value);
            var oldValues = new double[] { convert(heat.value), convert(cool.value), convert(slab.value), convert(auto.value) };

            // Re-init ranges and adjust values
            isCentigrade = celsius;
            setRanges(heat, 40, 95);
            setRanges(cool, 50, 100);
            setRanges(slab, 40, 122);
            setRanges(auto, 40, 190);

            // Restore HVAC settings
            heat.value = oldValues[0];
            cool.value = oldValues[1];
            slab.value = oldValues[2];
            auto.value = oldValues[3];

            // Update current values
            slabOnTemp = convert(slabOnTemp);
            setAirTemp(convert(airTemp));
            floorTemp = convert(floorTemp);

            setTemperature();
        }

        internal void handle(TekmarPacket packet)
        {
            onConsole?.Invoke($"{ID} {packet}");

            try
            {
                // Captured once so every conversion in this packet uses the same scale.
                var celsius = isCentigrade;

                switch (packet.Method)
                {
                    // The mode byte sits at offset 2, right after the two-byte address. For
                    // floor-only devices, any non-zero mode also means the floor is on.
                    case TekmarMethod.ModeSetting:
                        var mode = packet.U8(2);
                        if (mode != TekmarPacket.NA8)
                        {
                            currentMode = convertMode((TekmarMode)mode);
                            if (isFloorOnly)
                            {
                                slabOn = mode != 0;
                            }

                        }
                        break;
                    case TekmarMethod.ActiveDemand:
                        var active = packet.U8(2);
                        // A missing demand (NA8) is stored as demand value 0.
                        demand_ = (TekmarDemand)(active == TekmarPacket.NA8 ? 0 : active);
                        break;

                    // Both temperature cases call setTemperature whether or not the reading was
                    // valid, so currentTemp and hasCurrentTemp follow the latest flags.
                    case TekmarMethod.CurrentTemp:
                        var currentTemp = packet.U16(2);
                        hasAirTemp_ = currentTemp != TekmarPacket.NA16;
                        if (hasAirTemp)
                        {
                            setAirTemp(TekmarPacket.fromDegH(currentTemp, celsius));
                        }
                        setTemperature();
                        break;

                    case TekmarMethod.CurrentFloorTemp:
                        var floorTemp = packet.U16(2);
                        hasFloorTemp = floorTemp != TekmarPacket.NA16;
                        if (hasFloorTemp)
                        {
                            this.floorTemp = TekmarPacket.fromDegH(floorTemp, celsius);
                        }
                        setTemperature();
                        break;

                    case TekmarMethod.HeatSetpoint:
                        // Setpoints are read at offset 3. The byte at offset 2 is the slot where
                        // outgoing commands place SetbackNow.
                        var heat = packet.U8(3);
                        if (heat != TekmarPacket.NA8)
                            this.heat.value = TekmarPacket.fromDegE(heat, celsius);
                        break;

                    case TekmarMethod.CoolSetpoint:
                        var cool = packet.U8(3);
                        if (cool != TekmarPacket.NA8)
                            this.cool.value = TekmarPacket.fromDegE(cool, celsius);
                        break;

                    case TekmarMethod.SlabSetpoint:
                        var slab = packet.U8(3);
                        // NA8 and 0 both mean the floor is off, which matches setSlabOn sending
                        // NA8 to switch it off. Floor-only devices take slabOn from ModeSetting
                        // instead. The last real setpoint is kept in slabOnTemp.
                        var off = (slab == TekmarPacket.NA8 || slab == 0x00);
                        if (!isFloorOnly)
                        {
                            slabOn = !off;
                        }
                        if (!off)
                        {
                            this.slab.value = TekmarPacket.fromDegE(slab, celsius);
                            slabOnTemp = this.slab.value;
                        }
                        break;

                    case TekmarMethod.SetpointDevice:
                        // The device setpoint is a 16-bit value in the same raw unit as the
                        // temperature readings, not a half-degree byte.
                        var setpoint = packet.U16(3);
                        if (setpoint != TekmarPacket.NA16)
                            auto.value = TekmarPacket.fromDegH(setpoint, celsius);
                        break;

                    case TekmarMethod.FanPercent:
                        var fan = packet.U8(3);
                        // Any non-zero fan percentage is shown as Auto. The value is ignored when
                        // the device has no fan.
                        if (fan != TekmarPacket.NA8 && hasFan)
                        {
                            currentFanMode = (fan == 0 ? "Off" : "Auto");
                        }
                        break;

                    case TekmarMethod.RelativeHumidity:
                        var humidity = packet.U8(2);
                        // Values above 100, or NA8, clear hasHumidity. A valid reading sets it,
                        // even on models not flagged in the constructor.
                        hasHumidity = !(humidity == TekmarPacket.NA8 || humidity > 100);
                        if (hasHumidity)
                        {
                            this.humidity = humidity;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"Error in {ID} handle()", ex);
            }
        }

        /// <summary>
        /// Floor-only devices use the floor reading. Other devices use air when it is available and
        /// fall back to floor. For example, an ambient thermostat whose air reading is NA16 shows
        /// the floor temperature, and with neither reading hasCurrentTemp is false.
        /// </summary>
        void setTemperature()
        {
            // if device is floor sensor only, use current temp
            var floorUsed = isFloorOnly && hasFloorTemp;

            hasCurrentTemp = floorUsed || hasAirTemp || hasFloorTemp;
            currentTemp = floorUsed || !hasAirTemp ? floorTemp : airTemp;
        }

        void setAirTemp(double temp)
        {
            airTemp_ = temp;
        }

        /// <summary>
        /// Heat and Emergency both show as On, and any mode not listed shows as Off.
        /// </summary>
        static string convertMode(TekmarMode mode)
        {
            switch (mode)
            {
                case TekmarMode.Heat: case TekmarMode.Emergency: return "On";
                case TekmarMode.Cool: return "Cool";
                case TekmarMode.Auto: return "Auto";
                case TekmarMode.Vent: return "Vent";
                default: return "Off";
            };
        }
        #endregion


        #region Commands
        public override void sendModeCommand(string mode)
        {
            onConsole?.Invoke($"{ID} {nameof(sendModeCommand)} {mode}");

            // Only labels present in modes are sent, and null is looked up as an empty string.
            // currentMode is set before the packet goes out, and the mode byte follows the address
            // without a SetbackNow byte.
            if (!modes.TryGetValue(mode??string.Empty, out var value)) return;
            if(!Enum.TryParse(value, out TekmarMode tekmarMode)) return;

            currentMode = mode;
            driver.sendPacket(TekmarService.Update, TekmarMethod.ModeSetting, device.address, (byte)tekmarMode);
        }

        public override void sendFanCommand(string command)
        {
            onConsole?.Invoke($"{ID} {nameof(sendFanCommand)} {command}");

            if (!fanModes.TryGetValue(command??string.Empty, out var value)) return;
            if (!byte.TryParse(value, out byte fan)) return;

            // Auto is stored as 10 percent. For the 533, 537 and 537-15 models, any non-zero value
            // is sent as 30 instead.
            if (fan > 0)
            {
                var fan30or100 = (modelNumber == "533" || modelNumber == "537" || modelNumber == "537-15");
                if (fan30or100) fan = 30;
            }
            currentFanMode = command;
            driver.sendPacket(TekmarService.Update, TekmarMethod.FanPercent, device.address, TekmarPacket.SetbackNow, fan);
        }

        public override void setHeatTemp(double temp)
        {
            onConsole?.Invoke($"{ID} {nameof(setHeatTemp)} {temp}");

            heat.value = temp;
            // For example, 21 °C and 70 °F both encode as 42.
            driver.sendPacket(TekmarService.Update, TekmarMethod.HeatSetpoint, device.address, TekmarPacket.SetbackNow, TekmarPacket.toDegE(temp, isCentigrade));
        }

        public override void setCoolTemp(double temp)
        {
            onConsole?.Invoke($"{ID} {nameof(setCoolTemp)} {temp}");

            cool.value = temp;
            driver.sendPacket(TekmarService.Update, TekmarMethod.CoolSetpoint, device.address, TekmarPacket.SetbackNow, TekmarPacket.toDegE(temp, isCentigrade));
        }

        public override void setAutoTemp(double temp)
        {
            onConsole?.Invoke($"{ID} {nameof(setAutoTemp)} {temp}");

            // Ordinary thermostats have no separate auto setpoint. The value goes to cool in Cool
            // mode and to heat otherwise, and auto.value is left unchanged.
            if (!isSetpointControl)
            {
                // use current mode
                if (currentMode == "Cool")
                {
                    setCoolTemp(temp);
                    return;
                }
                
                // thermostat does not have auto, defaults to heat
                setHeatTemp(temp);
                return;
            }

            auto.value = temp;
            // Setpoint controls take the 16-bit unit, so 21 °C is sent as 1548.
            driver.sendPacket(TekmarService.Update, TekmarMethod.SetpointDevice, device.address, TekmarPacket.SetbackNow, TekmarPacket.toDegH(temp, isCentigrade));
        }

        public override void setSlabTemp(double temp)
        {
            onConsole?.Invoke($"{ID} {nameof(setSlabTemp)} {temp}");
            
            if (!hasSlab) return;

            slab.value = temp;
            // Remembered so that a later setSlabOn(true) resends this value.
            slabOnTemp = temp;
            driver.sendPacket(TekmarService.Update, TekmarMethod.SlabSetpoint, device.address, TekmarPacket.SetbackNow, TekmarPacket.toDegE(temp, isCentigrade));
        }

        public override void setSlabOn(bool on)
        {
            onConsole?.Invoke($"{ID} {nameof(setSlabOn)} {on}, floor only {isFloorOnly}");

            if (!hasSlab) return;

            slabOn = on;
            // Floor-only devices switch via ModeSetting with 1 or 0, and also update currentMode.
            if (isFloorOnly)
            {
                currentMode = on ? "On" : "Off";
                driver.sendPacket(TekmarService.Update, TekmarMethod.ModeSetting, device.address, (byte)(on ? 0x01 : 0x00));
                return;
            }

            // Other devices switch the floor by sending either the remembered slabOnTemp or NA8,
            // which handle reads back as off.
            var floorOn = on ? TekmarPacket.toDegE(slabOnTemp, isCentigrade) : TekmarPacket.NA8;
            driver.sendPacket(TekmarService.Update, TekmarMethod.SlabSetpoint, device.address, TekmarPacket.SetbackNow, floorOn);
        }

        public override void sync()
        {
            onConsole?.Invoke($"{ID} {nameof(sync)}");

            driver.sendPacket(device.address);
        }

        #endregion
    }
}
