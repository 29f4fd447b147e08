/*
 * Each test builds its own Network, because relinking, unlinking and cutting replies would disturb
 * a shared fixture. The first test checks that Refresh rereads values changed in the gateway and
 * that sync writes a console line. It also checks that Link(true) converts held values to
 * centigrade at once, that UnLink empties the device list, and that Link(false) rediscovers the
 * devices as new objects. The second test cuts the gateway's replies until the devices go
 * unavailable, then restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LinkTests
    {
        [Fact]
        public void RefreshesRelinksAndUnlinks()
        {
            using var net = new Network();
            var stat = net.thermostat(1);
            var melt = net.snowMelt;

            // These change only inside the gateway, and nothing is reported until Refresh asks for
            // them.
            net.gateway.setValue(1, TekmarMethod.CurrentTemp, TekmarPacket.FtoDegH(64));
            net.gateway.setValue(0, TekmarMethod.OutdoorTemp, TekmarPacket.FtoDegH(14));
            net.driver.Refresh();
            Network.waitFor(() => stat.currentTemp == 64 && net.driver.outdoorTemp == 14);

            var lines = new List<string>();
            net.driver.setConsole(line => { lock (lines) lines.Add(line); });
            stat.sync();
            // Asserted without waiting, so sync writes its line before returning.
            lock (lines) Assert.Contains("tekmar-1 sync", lines);

            net.driver.Link(true);
            // Held values convert at once: 14 °F is -10 °C, the 70 °F setpoint is 21.11, and 64 °F
            // is (64 - 32) × 5 / 9 = 17.78.
            Assert.Equal(-10, net.driver.outdoorTemp);
            Assert.Equal(-10, melt.outdoorTemp, 6);
            Assert.True(stat.isCentigrade);
            Assert.Equal(21.11, stat.heat.value, 2);
            Assert.Equal(17.78, stat.currentTemp, 2);
            Assert.Equal(3, net.driver.Devices.Count());
            // The gateway's later reply replaces 21.11 with 21: the stored value 42 reads as 21 in
            // centigrade, as the packet tests check.
            Network.waitFor(() => stat.heat.value == 21);

            net.driver.UnLink();
            Assert.Empty(net.driver.Devices);
            net.driver.Link(false);
            // Six in all: three from the first link and three new, with discovery's 60-second
            // allowance.
            Network.waitFor(() => net.added.Count == 6, 60);
            Assert.Equal(3, net.driver.Devices.Count());
            // Rediscovery makes new objects, so the old thermostat is gone from the list.
            Assert.DoesNotContain(stat, net.driver.Devices);
        }
    }

    public class OnlineTests
    {
        // Runs on the driver's own 30-second alive polls: about two minutes.
        [Fact]
        public void GoesOfflineAfterThreeSilentPollsAndBackOnTheNextReply()
        {
            using var net = new Network();
            // With no gateway callback, every reply is dropped while the driver's frames still
            // reach the gateway.
            net.gateway.onSend = null;
            // The limit allows three full alive intervals plus ten seconds of slack.
            Network.waitFor(() => net.driver.Devices.All(d => !d.isAvailable), 3 * SOLNOTECTekmar.cAliveSeconds + 10);

            var count = net.frames.Count;
            net.gateway.onSend = net.driver.Received;
            Network.waitFor(() => net.driver.Devices.All(d => d.isAvailable), SOLNOTECTekmar.cAliveSeconds + 10);
            var inventory = TekmarPacket.Build(TekmarService.Request, TekmarMethod.DeviceInventory, (ushort)0);
            // On recovery the driver asks address 0 for the inventory again.
            Network.waitFor(() => net.sentAfter(count).Any(f => f.SequenceEqual(inventory)));
        }
    }
}
