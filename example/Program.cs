// The host program's part: a stand-in tN4 network on the line, the driver wired to it, discovery,
// one thermostat setpoint and one snow melt start. The driver's console lines show while a
// License/debug.lic file is in the directory the example runs in.
using System;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Extensions;
using SOLNOTEC.License;
using Stubs;

// Sets up a simulated gateway with three devices and an outdoor reading, and cross-wires the
// gateway and the driver so that what each sends, the other receives. It then links, blocks until
// all three devices have been added, and sends one heat setpoint and one snow-melt start. Last, it
// prints every device's state. Everything the gateway reports is set up before the link starts,
// and every driver callback is set before Link, so no discovery event is missed.
var gateway = new TekmarGateway();
// 527 thermostat with heat, cool and slab at address 1
gateway.addDevice(1, 102302, (ushort)(TekmarAttributes.ZoneHeat | TekmarAttributes.ZoneCool | TekmarAttributes.Slab), 1);
gateway.setValue(1, TekmarMethod.ModeSetting, (byte)TekmarMode.Heat);
gateway.setValue(1, TekmarMethod.ActiveDemand, (byte)TekmarDemand.Heat);
gateway.setValue(1, TekmarMethod.CurrentTemp, TekmarPacket.FtoDegH(68));
gateway.setValue(1, TekmarMethod.CurrentFloorTemp, TekmarPacket.FtoDegH(75));
// Setpoints use toDegE with false for Fahrenheit, and readings use FtoDegH; toDegE(70, false) is
// 42, as the packet tests check.
gateway.setValue(1, TekmarMethod.HeatSetpoint, TekmarPacket.toDegE(70, false), TekmarPacket.SetbackNow);
gateway.setValue(1, TekmarMethod.CoolSetpoint, TekmarPacket.toDegE(76, false), TekmarPacket.SetbackNow);
gateway.setValue(1, TekmarMethod.SlabSetpoint, TekmarPacket.toDegE(80, false), TekmarPacket.SetbackNow);
// 539 thermostat at address 2
gateway.addDevice(2, 99301, (ushort)TekmarAttributes.ZoneHeat, 1);
gateway.setValue(2, TekmarMethod.ModeSetting, (byte)TekmarMode.Heat);
gateway.setValue(2, TekmarMethod.CurrentTemp, TekmarPacket.FtoDegH(71));
gateway.setValue(2, TekmarMethod.HeatSetpoint, TekmarPacket.toDegE(72, false), TekmarPacket.SetbackNow);
// 576 snow-melt zone at address 3, in melt group 1, and the outdoor temperature
gateway.addDevice(3, 105801, 0, 1);
gateway.setValue(3, TekmarMethod.ModeSetting, (byte)TekmarMode.Heat);
gateway.setValue(3, TekmarMethod.CurrentFloorTemp, TekmarPacket.FtoDegH(30));
gateway.setValue(3, TekmarMethod.SlabSetpoint, TekmarPacket.toDegE(40, false), TekmarPacket.SetbackNow);
// Address 0 carries values not tied to one zone: the melt group enable state and the outdoor
// temperature.
gateway.setValue(0, TekmarMethod.SetpointGroupEnable, 0, 1);
gateway.setValue(0, TekmarMethod.OutdoorTemp, TekmarPacket.FtoDegH(25));

using var driver = new SOLNOTECTekmar();
// Both callbacks must be set before Link, or the first frames of discovery would have nowhere to
// go.
driver.onSend = gateway.Received;
gateway.onSend = driver.Received;

// The count matches the three devices set up above, and each onAdd signals once; Wait returns
// false if fewer arrive within 60 seconds, and the program then exits with 1.
var added = new CountdownEvent(3);
driver.onAdd = device => { Console.WriteLine($"added: {describe(device)}"); added.Signal(); };
driver.onUpdate = device => Console.WriteLine($"update: {describe(device)}");
driver.onEnd = () => Console.WriteLine("inventory done");
driver.onError = message => Console.WriteLine($"error: {message}");

using var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECTekmar).Assembly, "Tekmar", false);
// onChanged is set before Start, so a flag that is already on routes the driver's lines to
// debug.Log at once; when the flag goes off, null stops them.
debug.onChanged = on => driver.setConsole(on ? debug.Log : null);
debug.Start();

// false links in Fahrenheit, so setHeatTemp(72) below means 72 °F.
driver.Link(false);
if (!added.Wait(TimeSpan.FromSeconds(60)))
{
    Console.WriteLine("the devices were not all added");
    return 1;
}

// First throws if no thermostat has address 1.
driver.Devices.OfType<TekmarThermostat>().First(t => t.TekmarAddress == 1).setHeatTemp(72);
driver.Devices.OfType<TekmarSnowMelt>().First().setStart();
// The commands and their replies travel asynchronously, so the sleep gives the new state time to
// arrive before it is printed.
Thread.Sleep(2000);

Console.WriteLine($"outdoor: {driver.outdoorTemp}");
foreach (var device in driver.Devices)
{
    Console.WriteLine($"state: {describe(device)}");
}
return 0;

// Chooses the line by base class: thermostats show mode, temperature and the three setpoint
// values, and snow-melt zones show mode, group and both readings; any other device prints only its
// name.
static string describe(SOLNOTECBaseDevice device)
{
    switch (device)
    {
        case CPLLCHVACDevice hvac:
            return $"{hvac.Name}: mode {hvac.currentMode}, temp {hvac.currentTemp}, heat {hvac.heat.value}, cool {hvac.cool.value}, slab {hvac.slab.value} on {hvac.slabOn}, available {hvac.isAvailable}";
        case SOLNOTECSnowMeltDevice melt:
            return $"{melt.Name}: {melt.mode}, group {melt.meltGroup.value}, slab {melt.slabTemp}, outdoor {melt.outdoorTemp}, available {melt.isAvailable}";
        default:
            return device.Name;
    }
}
