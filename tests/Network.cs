/*
 * Wires the driver's onSend to record each frame under a lock before passing it to the gateway, so
 * tests can inspect what was sent; the gateway's replies go straight to the driver. The driver's
 * callbacks collect added and updated devices, errors and the inventory end count. Each is guarded
 * because it fires on driver threads while tests read it. The constructor blocks for up to 60
 * seconds until discovery has finished, so every test starts from a linked network. Dispose
 * disposes only the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// A stand-in network of a 527 thermostat (1), a 537 thermostat with a fan (2), a 576
    /// snow-melt zone (3) in melt group 1 and an unlisted type without zone or slab (4), with the
    /// driver wired to it and linked in Fahrenheit as a host does.
    /// </summary>
    public class Network : IDisposable
    {
        public readonly TekmarGateway gateway = new TekmarGateway();
        public readonly SOLNOTECTekmar driver = new SOLNOTECTekmar();
        public readonly List<byte[]> frames = new List<byte[]>();
        public readonly List<SOLNOTECBaseDevice> added = new List<SOLNOTECBaseDevice>();
        public readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
        public readonly List<string> errors = new List<string>();
        public int ends;

        public Network()
        {
            // Values are set before Link so that discovery reads them.
            gateway.addDevice(1, 102302, (ushort)(TekmarAttributes.ZoneHeat | TekmarAttributes.ZoneCool | TekmarAttributes.Slab), 1);
            gateway.setValue(1, TekmarMethod.ModeSetting, (byte)TekmarMode.Heat);
            gateway.setValue(1, TekmarMethod.CurrentTemp, TekmarPacket.FtoDegH(68));
            gateway.setValue(1, TekmarMethod.HeatSetpoint, TekmarPacket.toDegE(70, false), TekmarPacket.SetbackNow);
            gateway.addDevice(2, 107201, (ushort)(TekmarAttributes.ZoneHeat | TekmarAttributes.FanPercent), 1);
            gateway.addDevice(3, 105801, 0, 1);
            gateway.setValue(3, TekmarMethod.ModeSetting, (byte)TekmarMode.Heat);
            gateway.addDevice(4, 12345, 0, 1);
            gateway.setValue(0, TekmarMethod.OutdoorTemp, TekmarPacket.FtoDegH(23));

            // Recording before handing on means a reply can never appear before the frame that
            // caused it.
            driver.onSend = bytes => { lock (frames) frames.Add(bytes); gateway.Received(bytes); };
            gateway.onSend = driver.Received;
            driver.onAdd = device => { lock (added) added.Add(device); };
            driver.onUpdate = device => { lock (updated) updated.Add(device); };
            driver.onError = message => { lock (errors) errors.Add(message); };
            // Interlocked because onEnd may fire on a driver thread while tests read ends.
            driver.onEnd = () => Interlocked.Increment(ref ends);
            driver.Link(false);
            // Waiting for the single error as well keeps tests from starting before the unlisted
            // device has been rejected.
            waitFor(() => added.Count == 3 && errors.Count == 1, 60);
        }

        /// <summary>
        /// First throws when no thermostat has the address, for example 2 after a TakingAddress
        /// report has moved it to 9.
        /// </summary>
        public TekmarThermostat thermostat(ushort address) => driver.Devices.OfType<TekmarThermostat>().First(t => t.TekmarAddress == address);
        public TekmarSnowMelt snowMelt => driver.Devices.OfType<TekmarSnowMelt>().First();

        public byte[][] sentAfter(int count)
        {
            // ToArray copies under the lock, so callers can enumerate while new frames arrive.
            lock (frames) return frames.Skip(count).ToArray();
        }

        public int updates(SOLNOTECBaseDevice device)
        {
            // Counts by reference, so only callbacks for this very object are counted.
            lock (updated) return updated.Count(d => d == device);
        }

        /// <summary>
        /// Checks the condition before the deadline, so it is always tried at least once. It then
        /// retries every 50 ms and fails the test with "timed out" once the limit, 10 seconds by
        /// default, has passed.
        /// </summary>
        public static void waitFor(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            driver.Dispose();
        }
    }
}
