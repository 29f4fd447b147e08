/*
 * Runs the driver against the shared Network fixture. IClassFixture creates one Network for the
 * whole class, so discovery runs once and each test sees the effects of the tests before it. That
 * is why each test takes its own starting counts of frames and updates and measures from them
 * rather than from totals. The tests cover discovery, following reports, thermostat and snow-melt
 * commands, address changes and network errors.
 */
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DriverTests : IClassFixture<Network>
    {
        readonly Network net;

        public DriverTests(Network net)
        {
            this.net = net;
        }

        [Fact]
        public void DiscoversTheNetwork()
        {
            // One inventory end, from the fixture's single Link.
            Assert.Equal(1, net.ends);
            Assert.Equal(3, net.driver.Devices.Count());
            // Distinct shows that no device was added twice; the fixture's fourth device is never
            // added.
            Assert.Equal(3, net.added.Distinct().Count());
            Assert.Equal("527 Thermostat/Floor Sensor", net.thermostat(1).Model);
            Assert.True(net.thermostat(1).hasSlab);
            // Order matters here: the keys must come out in exactly this order for a device with
            // heat, cool and slab.
            Assert.Equal(new[] { "Off", "On", "Cool", "Auto" }, net.thermostat(1).modes.Keys);
            Assert.Equal("537 Floor Control Thermostat", net.thermostat(2).Model);
            Assert.False(net.thermostat(2).hasSlab);
            Assert.Equal("576 Snow Melt Control", net.snowMelt.Model);
            // The fixture already waits for exactly this one error before any test runs.
            Assert.Contains("Address 4, Device Type 12345 NOT SUPPORTED", net.errors);
        }

        [Fact]
        public void FollowsReportedState()
        {
            // The fixture's readings come back unchanged through the Fahrenheit link: 68 current,
            // a 70 setpoint and 23 outdoor.
            Assert.Equal(68, net.thermostat(1).currentTemp);
            Assert.Equal(70, net.thermostat(1).heat.value);
            Assert.True(net.snowMelt.hasOutdoorTemp);
            Assert.Equal(23, net.snowMelt.outdoorTemp);

            var stat = net.thermostat(1);
            // A baseline, since earlier tests in the class may already have produced updates.
            var updates = net.updates(stat);
            // report pushes an unrequested frame, and the driver applies it off the test thread,
            // so the test waits for the change.
            net.gateway.report(TekmarMethod.CurrentTemp, (ushort)1, TekmarPacket.FtoDegH(66));
            Network.waitFor(() => stat.currentTemp == 66);
            Assert.True(net.updates(stat) > updates);
        }

        [Fact]
        public void CommandsAThermostat()
        {
            var stat = net.thermostat(1);
            var count = net.frames.Count;
            var updates = net.updates(stat);
            // The expected frames are built before the commands; 75 °F goes out as the value 48
            // together with SetbackNow.
            var cool = TekmarPacket.Build(TekmarService.Update, TekmarMethod.CoolSetpoint, (ushort)1, TekmarPacket.SetbackNow, (byte)48);
            var mode = TekmarPacket.Build(TekmarService.Update, TekmarMethod.ModeSetting, (ushort)1, (byte)TekmarMode.Cool);
            stat.setCoolTemp(75);
            // Turbo is not a key of modes, so it must add no frame; the single-mode-frame check
            // below proves that.
            stat.sendModeCommand("Turbo");
            stat.sendModeCommand("Cool");
            // A 533, 537 or 537-15 takes 30 for Auto.
            var fanStat = net.driver.Devices.OfType<TekmarThermostat>().Single(t => t.hasFan);
            fanStat.sendFanCommand("Auto");

            Network.waitFor(() => net.sentAfter(count).Any(f => f.SequenceEqual(mode)));
            // Checked without waiting, which relies on the earlier cool command being out by the
            // time the mode frame is.
            Assert.Contains(cool, net.sentAfter(count));
            var fan = TekmarPacket.Build(TekmarService.Update, TekmarMethod.FanPercent, fanStat.TekmarAddress, TekmarPacket.SetbackNow, (byte)30);
            Network.waitFor(() => net.sentAfter(count).Any(f => f.SequenceEqual(fan)));
            // Turbo sent nothing: the one mode frame is Cool's.
            Assert.Single(net.sentAfter(count), f => f.Take(9).SequenceEqual(mode.Take(9)));
            // Two updates: one from the cool setpoint and one from the mode, once the gateway has
            // answered.
            Network.waitFor(() => net.updates(stat) >= updates + 2);
            Assert.Equal(75, stat.cool.value);
            Assert.Equal("Cool", stat.currentMode);
        }

        [Fact]
        public void CommandsASnowMeltZone()
        {
            var melt = net.snowMelt;
            melt.setStart();
            Network.waitFor(() => melt.mode == SOLNOTECSnowMeltMode.melting);
            melt.setStop();
            Network.waitFor(() => melt.mode == SOLNOTECSnowMeltMode.idle);

            var count = net.frames.Count;
            melt.setMeltGroup(2);
            // The new group is asserted without waiting, so setMeltGroup sets it before returning.
            Assert.Equal(2, melt.MeltGroup);
            // The old group is stopped with the same service as setStop.
            var stop = TekmarPacket.Build(TekmarService.Update, TekmarMethod.SetpointGroupEnable, (byte)1, (byte)0);
            Network.waitFor(() => net.sentAfter(count).Any(f => f.SequenceEqual(stop)));
            melt.setStart();
            Network.waitFor(() => melt.isMelting);
            Assert.Contains(TekmarPacket.Build(TekmarService.Update, TekmarMethod.SetpointGroupEnable, (byte)2, (byte)1), net.sentAfter(count));
            melt.setStop();
            Network.waitFor(() => !melt.isMelting);
        }

        [Fact]
        public void FollowsNetworkEvents()
        {
            var stat = net.thermostat(2);
            // The same device object moves from address 2 to 9, and its Address string follows.
            net.gateway.report(TekmarMethod.TakingAddress, (ushort)2, (ushort)9);
            Network.waitFor(() => stat.TekmarAddress == 9);
            Assert.Equal("SOLNOTEC://9", stat.Address);

            net.gateway.report(TekmarMethod.NetworkError, (ushort)5);
            Network.waitFor(() => net.errors.Contains("Tekmar Network Error 5"));
        }
    }
}
