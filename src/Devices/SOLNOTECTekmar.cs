/*
 * Runs the protocol side of a serial device network. Outgoing requests built by TekmarPacket.Build
 * go onto txQueue and are passed to onSend with a pause after each; raw incoming bytes go onto
 * rxQueue, parseBytes splits them into frames, and parsePacket dispatches each one. Link sets up
 * the queues, a start timer and two pollers and sends a start sequence, while onLink tears them
 * down. Each address seen in replies gets a TekmarDevice in deviceLut, is asked for its type,
 * attributes and version, is then built as a snow-melt or thermostat object, and is reported
 * through onAdd once its pending requests are answered or its add timer fires. deviceLut is read
 * and changed under a lock on itself, and each entry's pending set under its own lock.
 */
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Drives the serial network. It frames and unframes bytes, builds a TekmarDevice entry per network
    /// address, and reports built devices through onAdd and onUpdate.
    /// </summary>
    public class SOLNOTECTekmar : SOLNOTECBaseActions
    {
        /// <summary>
        /// Milliseconds that sendPacket(byte[]) sleeps on the dequeuing thread after each onSend,
        /// spacing out transmissions.
        /// </summary>
        public const int cTxPacing = 250;
        /// <summary>
        /// Seconds a newly built device gets to answer its first requests before deviceEnd reports
        /// it anyway.
        /// </summary>
        public const int cAddSeconds = 20;
        /// <summary>
        /// Period handed to the inventory poller, which calls onIntervalPolling.
        /// </summary>
        public const int cInventorySeconds = 600;
        /// <summary>
        /// Seconds for the start timer, whose onStart resends the start sequence until an inventory
        /// reply arrives.
        /// </summary>
        public const int cStartSeconds = 5;
        /// <summary>
        /// Period of the alive poller; its backoff is capped at twice this, 60 seconds.
        /// </summary>
        public const int cAliveSeconds = 30;
        /// <summary>
        /// Unanswered alive polls tolerated: the counter goes 0→1→2, and the third poll with no
        /// reply in between calls onOnline(false).
        /// </summary>
        public const int cMissed = 2;
        PCQueue<byte[]> rxQueue;
        PCQueue<byte[]> txQueue;
        SOLNOTECPolling intervalPolling;
        SOLNOTECPolling alivePolling;
        /// <summary>
        /// Alive polls sent since the last reply that proved the network alive; onOnline(true)
        /// resets it.
        /// </summary>
        int aliveCounter;
        SOLNOTECTimer startTimer;
        /// <summary>
        /// Set on the receive path by an inventory response and read by the start timer callback,
        /// hence volatile.
        /// </summary>
        volatile bool intervalDone;
        /// <summary>
        /// True while an inventory request is outstanding; only then is the end-of-inventory reply
        /// (address 0) acted on.
        /// </summary>
        bool isPolling;
        /// <summary>
        /// Makes onEnd fire only after the first completed inventory of each Link.
        /// </summary>
        bool reportDone;
        /// <summary>
        /// One entry per network address, shared by the receive path, timers and public calls.
        /// </summary>
        readonly Dictionary<ushort, TekmarDevice> deviceLut = new Dictionary<ushort, TekmarDevice>();
        /// <summary>
        /// Link resets this to true only when no device entries survived the relink.
        /// </summary>
        bool online = true;
        #region Public
        public Action<byte[]> onSend;
        bool _hasOutdoorTemp = false;
        public bool hasOutdoorTemp
        {
            get { return _hasOutdoorTemp; }
        }
        void setHasOutdoorTemp(bool b)
        {
            _hasOutdoorTemp = b;
        }
        double _outdoorTemp = 0;
        public double outdoorTemp
        {
            get { return _outdoorTemp; }
        }
        void setOutdoorTemp(double b)
        {
            _outdoorTemp = b;
        }
        /// <summary>
        /// Returns a snapshot list taken under the lock, so callers iterate without holding it;
        /// entries not yet built are skipped, but built ones still waiting for deviceEnd are
        /// included.
        /// </summary>
        public IEnumerable<SOLNOTECBaseDevice> Devices
        {
            get
            {
                lock (deviceLut)
                {
                    return deviceLut.Values.Where(d => d.device != null).Select(d => d.device).ToList();
                }
            }
        }
        public override string ToString()
        {
            return "Tekmar";
        }
        public override void Dispose()
        {
            onConsole?.Invoke("Tekmar.Dispose()");
            UnLink();
            base.Dispose();
        }
        #endregion
        #region Base
        /// <summary>
        /// onLink(true) first tears down the previous link, keeping complete device entries and
        /// dropping partial ones, before the unit change is applied to what remains and everything
        /// is rebuilt.
        /// </summary>
        public void Link(bool celsius)
        {
            onConsole?.Invoke($"Tekmar.Link({celsius})");
            try
            {
                onLink(true);
                onBegin?.Invoke();
                // Compared before isCentigrade is overwritten, so a relink with the same unit does
                // not convert the outdoor temperature again.
                bool changed = isCentigrade != celsius;
                isCentigrade = celsius;
                List<TekmarDevice> devices;
                lock (deviceLut)
                {
                    devices = deviceLut.Values.ToList();
                }
                foreach (TekmarDevice device in devices)
                {
                    (device.device as TekmarThermostat)?.setCelsiusScaling(celsius);
                    (device.device as TekmarSnowMelt)?.setCelsiusScaling(celsius);
                }
                if (changed && hasOutdoorTemp)
                {
                    // The converted value is rounded to one decimal, so a result such as 21.1111
                    // is stored as 21.1.
                    setOutdoorTemp(Math.Round(celsius ? TekmarPacket.FtoC(outdoorTemp) : TekmarPacket.CtoF(outdoorTemp), 1));
                }
                // New queues are needed on each link because onLink disposed and cleared the old
                // ones.
                rxQueue = new PCQueue<byte[]>("Tekmar Rx", ThreadPriority.Normal, 500);
                rxQueue.onDequeued += parseBytes;
                txQueue = new PCQueue<byte[]>("Tekmar Tx", ThreadPriority.Normal, 500);
                txQueue.onDequeued += sendPacket;
                // Must be set before sendStartSequence, because sendPacket drops everything while
                // unlinked or while txQueue is null.
                isLinked = true;
                intervalDone = false;
                reportDone = false;
                // If no inventory reply arrives, startTimer calls onStart every cStartSeconds to
                // resend this sequence.
                sendStartSequence();
                startTimer = new SOLNOTECTimer(onStart, cStartSeconds, true, false);
                intervalPolling = new SOLNOTECPolling();
                intervalPolling.onConsole = onConsole;
                intervalPolling.onException = onException;
                intervalPolling.onTimedout += onIntervalPolling;
                intervalPolling.Start(cInventorySeconds);
                aliveCounter = 0;
                // With surviving devices, online starts false, so the first reply makes
                // onOnline(true) mark them available again and resync them; with none there is
                // nothing to restore.
                online = devices.Count == 0;
                alivePolling = new SOLNOTECPolling();
                alivePolling.onConsole = onConsole;
                alivePolling.onException = onException;
                alivePolling.backoffMaximum = cAliveSeconds * 2;
                alivePolling.onTimedout += onAlivePolling;
                alivePolling.Start(cAliveSeconds);
            }
            catch (Exception e)
            {
                onException?.Invoke("Tekmar.Link()", e);
            }
        }
        /// <summary>
        /// Passes the console to the pollers and to devices already built; devices built later take
        /// the onConsole field in deviceStart.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("Tekmar.setConsole");
            if (intervalPolling != null)
            {
                intervalPolling.onConsole = console;
            }
            if (alivePolling != null)
            {
                alivePolling.onConsole = console;
            }
            foreach (var device in Devices)
            {
                device.onConsole = console;
            }
        }
        /// <summary>
        /// Unlike a relink, onLink(false) also empties deviceLut, so every device is forgotten.
        /// </summary>
        public void UnLink()
        {
            onConsole?.Invoke("Tekmar.UnLink()");
            onLink(false);
        }
        /// <summary>
        /// Clears isLinked first so sendPacket stops queuing while the timers and queues are
        /// disposed.
        /// </summary>
        void onLink(bool b)
        {
            onConsole?.Invoke($"Tekmar.onLink({b})");
            isLinked = false;
            startTimer?.Dispose();
            startTimer = null;
            intervalPolling?.Dispose();
            intervalPolling = null;
            alivePolling?.Dispose();
            alivePolling = null;
            rxQueue?.Dispose();
            rxQueue = null;
            txQueue?.Dispose();
            txQueue = null;
            lock (deviceLut)
            {
                foreach (TekmarDevice device in deviceLut.Values)
                {
                    // Add timers and pending requests are dropped, since answers to requests sent
                    // on the old queues are not waited for.
                    device.addTimer?.Dispose();
                    device.setTimer(null);
                    lock (device.pending)
                    {
                        device.pending.Clear();
                    }
                }
                // A relink keeps fully identified entries so devices keep their objects; only
                // entries still marked partial are removed.
                if (b)
                {
                    foreach (ushort address in deviceLut.Where(p => p.Value.partial).Select(p => p.Key).ToList())
                    {
                        deviceLut.Remove(address);
                    }
                }
                else
                {
                    deviceLut.Clear();
                }
            }
            // Clears any half-assembled frame so stale bytes cannot prefix the next link's first
            // packet.
            lock (rxPacket)
            {
                rxPacket.Clear();
            }
        }
        /// <summary>
        /// Switches reporting off, starts an inventory through onIntervalPolling, which also sets
        /// isPolling, and asks for the outdoor temperature; onDeviceInventory switches reporting
        /// back on when the inventory ends.
        /// </summary>
        void sendStartSequence()
        {
            onConsole?.Invoke("Tekmar.sendStartSequence()");
            sendPacket(TekmarService.Update, TekmarMethod.ReportingState, false);
            onIntervalPolling();
            sendPacket(TekmarService.Request, TekmarMethod.OutdoorTemp, (ushort)0);
        }
        /// <summary>
        /// Disposes its own timer once an inventory reply has set intervalDone or the link is down;
        /// otherwise it repeats the start sequence.
        /// </summary>
        void onStart()
        {
            onConsole?.Invoke($"Tekmar.onStart({intervalDone})");
            if (intervalDone || !isLinked)
            {
                startTimer?.Dispose();
                startTimer = null;
                return;
            }
            sendStartSequence();
        }
        /// <summary>
        /// Each tick sends an outdoor-temperature request as a keepalive; its reply reaches
        /// onOnline(true) through parsePacket and resets aliveCounter.
        /// </summary>
        void onAlivePolling()
        {
            onConsole?.Invoke($"Tekmar.onAlivePolling({aliveCounter})");
            if (!isLinked)
            {
                return;
            }
            if (aliveCounter >= cMissed)
            {
                onOnline(false);
            }
            else
            {
                aliveCounter++;
            }
            sendPacket(TekmarService.Request, TekmarMethod.OutdoorTemp, (ushort)0);
        }
        /// <summary>
        /// Called with true on every qualifying reply and with false when alive polls go
        /// unanswered.
        /// </summary>
        void onOnline(bool b)
        {
            onConsole?.Invoke($"Tekmar.onOnline({b}) == {online}");
            if (b)
            {
                aliveCounter = 0;
            }
            // Already online means nothing to do; already offline still falls through so any
            // device whose own flag says available is switched off.
            if (online == b)
            {
                if (b)
                {
                    return;
                }
            }
            bool update = online != b;
            online = b;
            List<TekmarDevice> devices;
            lock (deviceLut)
            {
                devices = deviceLut.Values.Where(d => d.device != null).ToList();
            }
            foreach (TekmarDevice device in devices)
            {
                // Without a state change, only devices whose flag disagrees are touched, such as
                // one built while the network was offline.
                if (update || device.device.isAvailable != b)
                {
                    device.device.isAvailable = b;
                    // Devices not yet reported through onAdd get no onUpdate.
                    if (device.isInitialized)
                    {
                        onUpdate?.Invoke(device.device);
                    }
                }
            }
            if (!update)
            {
                return;
            }
            // Coming back online restarts the inventory and re-requests every device's state;
            // going offline only changes the flags.
            if (!b)
            {
                return;
            }
            onIntervalPolling();
            Refresh();
        }
        /// <summary>
        /// Sets isPolling so the reply that ends this inventory is handled by onDeviceInventory.
        /// </summary>
        void onIntervalPolling()
        {
            onConsole?.Invoke($"Tekmar.onIntervalPolling()");
            isPolling = true;
            sendPacket(TekmarService.Request, TekmarMethod.DeviceInventory, (ushort)0);
        }
        /// <summary>
        /// Re-requests the state of every built device, then the outdoor temperature.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("Tekmar.Refresh()");
            List<TekmarDevice> devices;
            lock (deviceLut)
            {
                devices = deviceLut.Values.Where(d => d.device != null).ToList();
            }
            foreach (TekmarDevice device in devices)
            {
                deviceRequest(device);
            }
            sendPacket(TekmarService.Request, TekmarMethod.OutdoorTemp, (ushort)0);
        }
        /// <summary>
        /// Re-requests one device's state; unknown addresses and devices not built yet are ignored.
        /// </summary>
        internal void sendPacket(ushort address)
        {
            onConsole?.Invoke($"Tekmar.sendPacket({address})");
            TekmarDevice device;
            lock (deviceLut)
            {
                deviceLut.TryGetValue(address, out device);
            }
            if (device?.device != null)
            {
                deviceRequest(device);
            }
        }
        /// <summary>
        /// Requests made while unlinked are dropped without error; exceptions from building the
        /// packet go to onException.
        /// </summary>
        internal void sendPacket(TekmarService service, TekmarMethod method, params object[] args)
        {
            onConsole?.Invoke($"Tekmar.sendData({service}, {method})");
            try
            {
                if (!isLinked || txQueue == null)
                {
                    return;
                }
                txQueue.TryEnqueue(TekmarPacket.Build(service, method, args));
            }
            catch (Exception error)
            {
                onException?.Invoke($"Tekmar.sendData()", error);
            }
        }
        /// <summary>
        /// Transmit-queue handler: hands the packet to onSend, then sleeps cTxPacing before the
        /// queue can send another.
        /// </summary>
        void sendPacket(byte[] packet)
        {
            onConsole?.Invoke($"Tekmar.sendPacket() {SOLNOTECDump.Hex("Tx", packet)}");
            try
            {
                onSend?.Invoke(packet);
                Thread.Sleep(cTxPacing);
            }
            catch (Exception error)
            {
                onException?.Invoke("Tekmar.sendData()", error);
            }
        }
        #endregion
        #region Rx
        /// <summary>
        /// The string is turned into bytes by SOLNOTECCopy.StringToBytes; null or empty input is
        /// ignored.
        /// </summary>
        public void Received(string data)
        {
            onConsole?.Invoke($"Tekmar.Received() Data<{data?.Length}>");
            if (!string.IsNullOrEmpty(data))
            {
                Received(SOLNOTECCopy.StringToBytes(data));
            }
        }
        public void Received(byte[] data)
        {
            onConsole?.Invoke($"Tekmar.Received() {SOLNOTECDump.Hex("Data", data)}");
            if (data == null || data.Length == 0)
            {
                return;
            }
            // Data arriving while unlinked, when rxQueue is null, is dropped.
            rxQueue?.TryEnqueue(data);
        }
        /// <summary>
        /// Kept across calls because an escape byte can end one chunk and the escaped byte begin
        /// the next.
        /// </summary>
        bool rxEscape = false;
        /// <summary>
        /// The frame being assembled, starting with its SOF byte; it also persists across chunks.
        /// </summary>
        readonly List<byte> rxPacket = new List<byte> { };
        /// <summary>
        /// Splits the byte stream into frames: SOF starts a frame, ESC makes the next byte literal,
        /// and EOF ends it. For SOF, a, ESC, x, b, EOF, where x equals EOF, the packet is a, x, b
        /// with SOF stripped, EOF left out, and x kept as received.
        /// </summary>
        void parseBytes(byte[] bytes)
        {
            onConsole?.Invoke($"Tekmar.parsePacket() Bytes<{bytes.Length}>");
            try
            {
                List<byte[]> packets = new List<byte[]> { };
                lock (rxPacket)
                {
                    foreach (byte data in bytes)
                    {
                        if (rxEscape)
                        {
                            rxEscape = false;
                            rxPacket.Add(data);
                            continue;
                        }
                        switch (data)
                        {
                        case TekmarPacket.ESC:
                            // An ESC outside a frame is discarded along with the stray bytes
                            // around it.
                            if (rxPacket.Count > 0)
                            {
                                rxEscape = true;
                            }
                            break;
                        case TekmarPacket.EOF:
                            // A frame holding only SOF yields nothing; Skip(1) removes the SOF
                            // from real frames.
                            if (rxPacket.Count > 1)
                            {
                                packets.Add(rxPacket.Skip(1).ToArray());
                            }
                            rxPacket.Clear();
                            break;
                        default:
                            // A SOF in the middle of a frame throws away the partial frame and
                            // starts a new one.
                            if (data == TekmarPacket.SOF)
                            {
                                rxPacket.Clear();
                                rxPacket.Add(data);
                            }
                            else if (rxPacket.Count > 0)
                            {
                                rxPacket.Add(data);
                            }
                            break;
                        }
                    }
                }
                // Packets are parsed after the rxPacket lock is released, so that lock is never
                // held during dispatch.
                foreach (byte[] packet in packets)
                {
                    parsePacket(packet);
                }
            }
            catch (Exception error)
            {
                onException?.Invoke($"Tekmar.parsePacket()", error);
            }
        }
        void parsePacket(byte[] data)
        {
            onConsole?.Invoke($"Tekmar.parsePacket() {SOLNOTECDump.Hex(string.Empty, data)}");
            try
            {
                TekmarPacket packet = TekmarPacket.Parse(data, out string error);
                if (packet == null)
                {
                    onConsole?.Invoke($"Error parsing packet {error}");
                    return;
                }
                // An inventory response proves the start sequence got through, so onStart stops
                // repeating it.
                if (packet.Service == TekmarService.ResponseRequest && packet.Method == TekmarMethod.DeviceInventory)
                {
                    intervalDone = true;
                }
                onConsole?.Invoke($"Tekmar {packet}");
                // Update and request-service packets do not count as proof the network is alive.
                if (packet.Service == TekmarService.Update || packet.Service == TekmarService.Request)
                {
                    return;
                }
                // Any other decoded reply resets the missed-poll count and restores availability
                // if the network was offline.
                onOnline(true);
                switch (packet.Method)
                {
                case TekmarMethod.DeviceInventory:
                    onDeviceInventory(packet.Address);
                    break;
                case TekmarMethod.TakingAddress:
                    onTakingAddress(packet);
                    break;
                case TekmarMethod.OutdoorTemp:
                    onGetOutdoorTemp(packet.U16(0));
                    break;
                case TekmarMethod.NullMethod:
                case TekmarMethod.ReportingState:
                case TekmarMethod.SetbackEnable:
                case TekmarMethod.FirmwareRevision:
                case TekmarMethod.ProtocolVersion:
                case TekmarMethod.DateTime:
                    break;
                case TekmarMethod.NetworkError:
                    // Zero and the NA16 marker are not treated as errors.
                    if (packet.U16(0) != 0 && packet.U16(0) != TekmarPacket.NA16)
                    {
                        onError?.Invoke($"Tekmar Network Error {packet.U16(0)}");
                    }
                    break;
                case TekmarMethod.SetpointGroupEnable:
                    onSetpointGroupEnable(packet.U8(0), packet.U8(1));
                    break;
                default:
                    // A device-addressed reply from an unknown address creates its entry, which
                    // also sends the type, attributes and version queries.
                    TekmarDevice device = getDevice(packet.Address, true);
                    if (device == null)
                    {
                        break;
                    }
                    switch (packet.Method)
                    {
                    case TekmarMethod.DeviceType:
                        // Reply values start after a two-byte prefix, matching the address that
                        // sendPacket(TekmarDevice, ...) places before the arguments.
                        onDevice(device, packet.U32(2));
                        break;
                    case TekmarMethod.DeviceAttributes:
                        onDevice(device, packet.U16(2));
                        break;
                    case TekmarMethod.DeviceVersion:
                        device.version = packet.U32(2);
                        break;
                    case TekmarMethod.SetbackState:
                        device.setback = packet.U8(2);
                        break;
                    default:
                        // Other replies carry device state and go to the built device object, if
                        // there is one.
                        onPending(device, packet);
                        break;
                    }
                    // The method is cleared from pending after the reply is applied, so deviceEnd
                    // sees the new value when it reports the device.
                    onPending(device, packet.Method);
                    break;
                }
            }
            catch (Exception error)
            {
                onException?.Invoke($"Tekmar.parsePacket()", error);
            }
        }
        /// <summary>
        /// Addresses 0 and 0xFFFF never map to a device; a new entry is added under the lock, but
        /// its three queries are queued after the lock is released.
        /// </summary>
        TekmarDevice getDevice(ushort address, bool create)
        {
            if (address == 0 || address == ushort.MaxValue)
            {
                return null;
            }
            TekmarDevice device;
            lock (deviceLut)
            {
                if (deviceLut.TryGetValue(address, out device))
                {
                    return device;
                }
                if (!create)
                {
                    return null;
                }
                device = new TekmarDevice(address);
                deviceLut[address] = device;
            }
            onConsole?.Invoke($"Tekmar.create Device address {address}");
            sendPacket(device, TekmarMethod.DeviceType, 0u);
            sendPacket(device, TekmarMethod.DeviceAttributes, (ushort)0);
            sendPacket(device, TekmarMethod.DeviceVersion, 0u);
            return device;
        }
        /// <summary>
        /// A non-zero address names a device: unknown ones are created and known ones are asked
        /// again for whatever is still missing. Address 0 ends an inventory.
        /// </summary>
        void onDeviceInventory(ushort address)
        {
            onConsole?.Invoke($"Tekmar.onDeviceInventory({address})");
            if (address != 0)
            {
                TekmarDevice device;
                lock (deviceLut)
                {
                    deviceLut.TryGetValue(address, out device);
                }
                if (device == null)
                {
                    getDevice(address, true);
                }
                else
                {
                    queryDevice(device);
                }
                return;
            }
            // An address-0 reply is ignored unless this side started the inventory.
            if (!isPolling)
            {
                return;
            }
            isPolling = false;
            sendPacket(TekmarService.Update, TekmarMethod.ReportingState, true);
            // Reporting is switched on after every inventory, but onEnd fires only the first time
            // per link.
            if (reportDone)
            {
                return;
            }
            reportDone = true;
            onEnd?.Invoke();
        }
        /// <summary>
        /// Re-queries only what is missing: deviceType still at its uint.MaxValue sentinel, or
        /// attributes not yet received.
        /// </summary>
        void queryDevice(TekmarDevice device)
        {
            onConsole?.Invoke($"Tekmar.queryDevice() Address {device.address}, DeviceType {device.deviceType}, Attributes {device.attributesKnown}, IsInitialized {device.device != null}");
            if (device.device != null)
            {
                return;
            }
            if (device.deviceType == uint.MaxValue)
            {
                sendPacket(device, TekmarMethod.DeviceType, 0u);
            }
            if (!device.attributesKnown)
            {
                sendPacket(device, TekmarMethod.DeviceAttributes, (ushort)0);
            }
        }
        void onTakingAddress(TekmarPacket packet)
        {
            ushort newAddr = packet.U16(0);
            ushort oldAddr = packet.U16(2);
            onConsole?.Invoke($"Tekmar.onTakingAddress() New {newAddr}, Old {oldAddr}");
            lock (deviceLut)
            {
                if (deviceLut.TryGetValue(newAddr, out TekmarDevice device))
                {
                    if (!deviceLut.ContainsKey(oldAddr))
                    {
                        deviceLut.Remove(newAddr);
                        device.address = oldAddr;
                        deviceLut[oldAddr] = device;
                        if (device.device != null)
                        {
                            device.device.Address = $"SOLNOTEC://{oldAddr}";
                        }
                    }
                }
            }
        }
        /// <summary>
        /// NA16 means no outdoor reading, and the previous value is kept; otherwise the raw value
        /// is converted with fromDegH in the current unit.
        /// </summary>
        void onGetOutdoorTemp(ushort temp)
        {
            onConsole?.Invoke($"Tekmar.onGetOutdoorTemp({temp})");
            bool hadOutdoorTemp = hasOutdoorTemp;
            double oldOutdoorTemp = outdoorTemp;
            setHasOutdoorTemp(temp != TekmarPacket.NA16);
            if (hasOutdoorTemp)
            {
                setOutdoorTemp(TekmarPacket.fromDegH(temp, isCentigrade));
            }
            // Snow-melt devices are only updated when presence or value actually changed.
            if (hadOutdoorTemp == hasOutdoorTemp && oldOutdoorTemp == outdoorTemp)
            {
                return;
            }
            List<TekmarDevice> devices;
            lock (deviceLut)
            {
                devices = deviceLut.Values.Where(l => l.device != null && l.device is TekmarSnowMelt).ToList();
            }
            foreach (TekmarDevice device in devices)
            {
                ((TekmarSnowMelt)device.device).setOutdoorTemp(hasOutdoorTemp, outdoorTemp);
                if (device.isInitialized)
                {
                    onUpdate?.Invoke(device.device);
                }
            }
        }
        /// <summary>
        /// NA8 states are ignored; a real state is applied to every built snow-melt device in the
        /// matching melt group.
        /// </summary>
        void onSetpointGroupEnable(byte setpointGroup, byte state)
        {
            onConsole?.Invoke($"Tekmar.onSetpointGroupEnable() SetpointGroup {setpointGroup}, State {state}");
            if (state == TekmarPacket.NA8)
            {
                return;
            }
            List<TekmarDevice> devices;
            lock (deviceLut)
            {
                devices = deviceLut.Values.Where(l => l.device != null && l.device is TekmarSnowMelt d && d.MeltGroup == setpointGroup).ToList();
            }
            foreach (TekmarDevice device in devices)
            {
                ((TekmarSnowMelt)device.device).handle(state);
                if (device.isInitialized)
                {
                    onUpdate?.Invoke(device.device);
                }
            }
        }
        /// <summary>
        /// Chosen over the other overload by the uint from U32. The first answer wins, with
        /// uint.MaxValue meaning the type is not yet known; types listed in TekmarPacket.Models
        /// also set kind and model.
        /// </summary>
        void onDevice(TekmarDevice device, uint deviceType)
        {
            onConsole?.Invoke($"Tekmar.onDevice() Address {device.address}, DeviceType {deviceType}");
            if (device.deviceType != uint.MaxValue)
            {
                return;
            }
            device.deviceType = deviceType;
            if (TekmarPacket.Models.TryGetValue(deviceType, out KeyValuePair<TekmarKind, string> pair))
            {
                device.kind = pair.Key;
                device.model = pair.Value;
            }
            deviceStart(device);
        }
        /// <summary>
        /// Chosen over the other overload by the ushort from U16. Only the first answer counts, and
        /// an NA16 reply is stored as None.
        /// </summary>
        void onDevice(TekmarDevice device, ushort attributes)
        {
            onConsole?.Invoke($"Tekmar.onDevice() Address {device.address}, Attributes {attributes}");
            if (device.attributesKnown)
            {
                return;
            }
            device.attributesKnown = true;
            device.attributes = attributes != TekmarPacket.NA16 ? (TekmarAttributes)attributes : TekmarAttributes.None;
            deviceStart(device);
        }
        /// <summary>
        /// Runs after both the type and the attributes answer and builds the device object once
        /// enough is known: the type is always needed, and attributes too for thermostats and
        /// unlisted types.
        /// </summary>
        void deviceStart(TekmarDevice device)
        {
            onConsole?.Invoke($"Tekmar.deviceStart() Address {device.address}, Kind {device.kind}, Attributes {device.attributesKnown}, IsInitialized {device.device != null}");
            if (device.device != null)
            {
                return;
            }
            if (device.deviceType == uint.MaxValue)
            {
                return;
            }
            TekmarKind kind = device.kind;
            if (kind == TekmarKind.unknown)
            {
                if (!device.attributesKnown)
                {
                    return;
                }
                // An unlisted type is accepted as a thermostat only if it reports ZoneHeat,
                // ZoneCool or Slab.
                if ((device.attributes & (TekmarAttributes.ZoneHeat | TekmarAttributes.ZoneCool | TekmarAttributes.Slab)) == 0)
                {
                    onError?.Invoke($"Address {device.address}, Device Type {device.deviceType} NOT SUPPORTED");
                    return;
                }
                kind = TekmarKind.thermostat;
                device.model = $"SET POINT CONTROL (Type {device.deviceType})";
            }
            // Snow-melt and setpoint kinds are built without waiting for attributes.
            if (kind == TekmarKind.thermostat && !device.attributesKnown)
            {
                return;
            }
            if (kind == TekmarKind.snowMelt)
            {
                device.device = new TekmarSnowMelt(this, device);
            }
            else
            {
                device.device = new TekmarThermostat(this, device, kind == TekmarKind.setpoint);
            }
            device.device.onConsole = onConsole;
            device.device.onException = onException;
            // Asks for the initial state and arms a one-off timer, so deviceEnd reports the device
            // after cAddSeconds even if some replies never come.
            deviceRequest(device);
            device.setTimer(new SOLNOTECTimer(delegate () { deviceEnd(device); }, cAddSeconds, false, false));
        }
        /// <summary>
        /// Every device is asked for mode, demand, current temperature and floor temperature.
        /// Snow-melt devices also get slab setpoint and group state, the group request being sent
        /// without an address and so never pending.
        /// </summary>
        void deviceRequest(TekmarDevice device)
        {
            onConsole?.Invoke($"Tekmar.deviceRequest() Address {device.address}");
            sendPacket(device, TekmarMethod.ModeSetting, (byte)0);
            sendPacket(device, TekmarMethod.ActiveDemand, (byte)0);
            sendPacket(device, TekmarMethod.CurrentTemp, (ushort)0);
            sendPacket(device, TekmarMethod.CurrentFloorTemp, (ushort)0);
            if (device.device is TekmarSnowMelt melt)
            {
                sendPacket(device, TekmarMethod.SlabSetpoint, TekmarPacket.SetbackNow, (byte)0);
                sendPacket(TekmarService.Request, TekmarMethod.SetpointGroupEnable, melt.MeltGroup, (byte)0);
                return;
            }
            // Only snow-melt and thermostat objects are ever built in deviceStart, so a device
            // that is not snow-melt is a thermostat here.
            TekmarThermostat stat = (TekmarThermostat)device.device;
            if (stat.isSetpointControl)
            {
                sendPacket(device, TekmarMethod.SetpointDevice, TekmarPacket.SetbackNow, (ushort)0);
                return;
            }
            // Each setpoint is requested only if the device's attributes include it.
            if (device.hasAttribute(TekmarAttributes.ZoneHeat))
            {
                sendPacket(device, TekmarMethod.HeatSetpoint, TekmarPacket.SetbackNow, (byte)0);
            }
            if (device.hasAttribute(TekmarAttributes.ZoneCool))
            {
                sendPacket(device, TekmarMethod.CoolSetpoint, TekmarPacket.SetbackNow, (byte)0);
            }
            if (device.hasAttribute(TekmarAttributes.Slab))
            {
                sendPacket(device, TekmarMethod.SlabSetpoint, TekmarPacket.SetbackNow, (byte)0);
            }
            if (device.hasAttribute(TekmarAttributes.FanPercent))
            {
                sendPacket(device, TekmarMethod.FanPercent, TekmarPacket.SetbackNow, (byte)0);
            }
            sendPacket(device, TekmarMethod.RelativeHumidity, (byte)0);
        }
        /// <summary>
        /// The method is recorded as pending before the request is queued, and the device address
        /// is added ahead of the arguments, which is the two-byte prefix that replies echo back.
        /// </summary>
        void sendPacket(TekmarDevice device, TekmarMethod method, params object[] args)
        {
            lock (device.pending)
            {
                device.pending.Add(method);
            }
            List<object> objects = new List<object> { device.address };
            objects.AddRange(args);
            sendPacket(TekmarService.Request, method, objects.ToArray());
        }
        /// <summary>
        /// Before the device object exists, a reply only clears its pending entry. Until the device
        /// is reported, the last pending reply triggers deviceEnd; after that, each reply raises
        /// onUpdate.
        /// </summary>
        void onPending(TekmarDevice device, TekmarMethod method)
        {
            int count;
            lock (device.pending)
            {
                device.pending.Remove(method);
                count = device.pending.Count;
            }
            if (device.device == null)
            {
                return;
            }
            if (!device.isInitialized)
            {
                if (count == 0)
                {
                    deviceEnd(device);
                }
            }
            else
            {
                onUpdate?.Invoke(device.device);
            }
        }
        /// <summary>
        /// The flag is checked and set under the pending lock because both the add timer and the
        /// receive path call this, and only the first may report the device.
        /// </summary>
        void deviceEnd(TekmarDevice device)
        {
            onConsole?.Invoke($"Tekmar.deviceEnd() Address {device.address}, IsInitialized {device.isInitialized}");
            lock (device.pending)
            {
                if (device.isInitialized)
                {
                    return;
                }
                device.isInitialized = true;
            }
            device.addTimer?.Dispose();
            device.setTimer(null);
            device.device.isInitialized = true;
            // Snow-melt devices get the current outdoor temperature before onAdd, since they only
            // receive later changes.
            if (device.device is TekmarSnowMelt melt)
            {
                melt.setOutdoorTemp(hasOutdoorTemp, outdoorTemp);
            }
            onConsole?.Invoke($"Tekmar.addDevice() {device.device}");
            onAdd?.Invoke(device.device);
        }
        /// <summary>
        /// For setpoint and fan replies, the byte after the address prefix is the setpoint group,
        /// and replies for groups the device lacks are dropped; others go to the snow-melt or
        /// thermostat handler, and nothing happens if the device object is not built yet.
        /// </summary>
        void onPending(TekmarDevice device, TekmarPacket packet)
        {
            onConsole?.Invoke($"Tekmar.onPending() Address {device.address}, Method {packet.Method}");
            byte setpointGroup = packet.U8(2);
            switch (packet.Method)
            {
            case TekmarMethod.SetpointDevice:
            case TekmarMethod.HeatSetpoint:
            case TekmarMethod.CoolSetpoint:
            case TekmarMethod.SlabSetpoint:
            case TekmarMethod.FanPercent:
                if (!device.hasChannel(setpointGroup))
                {
                    return;
                }
                break;
            }
            if (device.device is TekmarSnowMelt melt)
            {
                melt.handle(packet);
                return;
            }
            (device.device as TekmarThermostat)?.handle(packet);
        }
        #endregion
    }
}
