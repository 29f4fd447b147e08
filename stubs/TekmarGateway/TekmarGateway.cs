// Stand-in for the tekmar tN4 gateway on the serial line, a device that is not rebuilt here. It
// answers the driver's packets from the state that the host program or a test sets, in raw
// protocol values (degH, degE, mode bytes), and sends a device's reports when told to.
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Devices;

namespace Stubs
{
    public class TekmarGateway
    {
        /// <summary>
        /// Puts the gateway's framed packets on the line.
        /// </summary>
        public Action<byte[]> onSend;
        public bool isReporting { get; private set; }

        readonly object key = new object();
        readonly List<ushort> devices = new List<ushort>();
        readonly Dictionary<(ushort, TekmarMethod, byte), uint> values = new Dictionary<(ushort, TekmarMethod, byte), uint>();
        readonly List<byte> frame = new List<byte>();
        bool escape;

        public void addDevice(ushort address, uint type, ushort attributes, uint version)
        {
            lock (key)
            {
                devices.Add(address);
                values[(address, TekmarMethod.DeviceType, 0)] = type;
                values[(address, TekmarMethod.DeviceAttributes, 0)] = attributes;
                values[(address, TekmarMethod.DeviceVersion, 0)] = version;
            }
        }

        /// <summary>
        /// The value of a method at an address; group is the setpoint group of the setpoint
        /// methods, or the melt group of SetpointGroupEnable (address 0). OutdoorTemp is at
        /// address 0.
        /// </summary>
        public void setValue(ushort address, TekmarMethod method, uint value, byte group = 0)
        {
            lock (key)
            {
                values[(address, method, group)] = value;
            }
        }

        /// <summary>
        /// Sends a Report as a device does on a change, while reports are on.
        /// </summary>
        public void report(TekmarMethod method, params object[] data)
        {
            if (isReporting) onSend?.Invoke(TekmarPacket.Build(TekmarService.Report, method, data));
        }

        /// <summary>
        /// Takes the bytes the driver sends, unframes them and answers each packet.
        /// </summary>
        public void Received(byte[] bytes)
        {
            var bodies = new List<byte[]>();
            lock (frame)
            {
                foreach (var b in bytes)
                {
                    if (escape) { escape = false; frame.Add(b); }
                    else if (b == TekmarPacket.ESC) escape = true;
                    else if (b == TekmarPacket.SOF) frame.Clear();
                    else if (b == TekmarPacket.EOF) { bodies.Add(frame.ToArray()); frame.Clear(); }
                    else frame.Add(b);
                }
            }
            foreach (var body in bodies)
            {
                var packet = TekmarPacket.Parse(body, out _);
                if (packet != null) answer(packet);
            }
        }

        void answer(TekmarPacket packet)
        {
            var method = packet.Method;
            var data = packet.Data;
            if (packet.Service == TekmarService.Request && method == TekmarMethod.DeviceInventory)
            {
                ushort[] addresses;
                lock (key) { addresses = devices.ToArray(); }
                foreach (var address in addresses.Append((ushort)0))
                {
                    send(TekmarService.ResponseRequest, method, BitConverter.GetBytes(address));
                }
                return;
            }

            // The layout: the address (none for the network-wide methods), then the setpoint or
            // melt group, then the value.
            ushort at = 0;
            byte group = 0;
            var head = 0;
            if (method == TekmarMethod.SetpointGroupEnable)
            {
                group = packet.U8(0);
                head = 1;
            }
            else if (method != TekmarMethod.OutdoorTemp && method != TekmarMethod.ReportingState)
            {
                at = packet.Address;
                head = 2;
                if (method == TekmarMethod.SetpointDevice || method == TekmarMethod.HeatSetpoint || method == TekmarMethod.CoolSetpoint
                    || method == TekmarMethod.SlabSetpoint || method == TekmarMethod.FanPercent)
                {
                    group = packet.U8(2);
                    head = 3;
                }
            }
            if (data.Length < head) return;
            var size = Math.Min(data.Length - head, 4);

            if (packet.Service == TekmarService.Update)
            {
                uint value = 0;
                for (var i = 0; i < size; i++) value |= (uint)data[head + i] << (8 * i);
                lock (key) { values[(at, method, group)] = value; }
                if (method == TekmarMethod.ReportingState) isReporting = value != 0;
                send(TekmarService.ResponseUpdate, method, data);
            }
            else if (packet.Service == TekmarService.Request)
            {
                uint value;
                bool known;
                lock (key) { known = values.TryGetValue((at, method, group), out value); }
                var bytes = known ? BitConverter.GetBytes(value).Take(size) : Enumerable.Repeat(TekmarPacket.NA8, size);
                send(TekmarService.ResponseRequest, method, data.Take(head).Concat(bytes).ToArray());
            }
        }

        void send(TekmarService service, TekmarMethod method, byte[] data)
        {
            onSend?.Invoke(TekmarPacket.Build(service, method, data.Select(b => (object)b).ToArray()));
        }
    }
}
