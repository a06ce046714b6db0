/*
 * Drives a pool controller over a TCP session that exchanges 8-byte-framed binary messages, and
 * publishes its state as a SOLNOTECPoolControllerDevice tree. On connect, sessionEstablished sends
 * a text handshake and a challenge. handleMessage then chains each reply into the next request:
 * login, then version and config, then status and equipment polls. receive slices the incoming
 * byte stream into whole frames and passes them to a queue; handleMessage parses a frame into the
 * held Config, Status, Chemistry or Chlorinator record. Once both config and status are held, load
 * composes the device tree, and each part registers a refresher closure that copies held values
 * into it. Later messages rerun the refreshers and raise onUpdate only when a text snapshot of the
 * tree differs, while setter callbacks on part values turn user changes into framed command
 * messages.
 */
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    ///     Pentair ScreenLogic pool controller over TCP. The controller device is
    ///     composed from the bodies, circuits and equipment present in the config
    ///     and status records; its part devices are refreshed from the held state.
    /// </summary>
    public partial class SOLNOTECScreenLogic : SOLNOTECBaseActions
    {
        #region Public Constants

        public const int defaultPort = 80;
        public const int discoveryPort = 1444;
        public const int refreshSeconds = 30;
        public const int answerSeconds = 5;
        public const int reconnectSeconds = 5;
        public const int clientId = 49151;

        // message codes
        public const ushort mPing = 16;
        /// <summary>
        /// A request's reply arrives under its code plus one, which is how handleMessage matches it
        /// (challenge 14 is answered by 15, status 12526 by 12527); the two push codes are handled
        /// the same way as the status and chemistry replies.
        /// </summary>
        public const ushort mChallenge = 14;
        public const ushort mLogin = 27;
        public const ushort mVersion = 8120;
        public const ushort mStatusPush = 12500;
        public const ushort mChemPush = 12505;
        public const ushort mAddClient = 12522;
        public const ushort mStatus = 12526;
        public const ushort mSetSetpoint = 12528;
        public const ushort mSetCircuit = 12530;
        public const ushort mConfig = 12532;
        public const ushort mSetHeatMode = 12538;
        public const ushort mLight = 12556;
        public const ushort mChlorinator = 12572;
        public const ushort mSetChlorinator = 12576;
        public const ushort mChemistry = 12592;

        #endregion

        // state
        private SOLNOTECTcp tcp;                      // the TCP session
        /// <summary>
        /// receive feeds it one complete frame (header plus payload) at a time, so consumers never
        /// see partial messages.
        /// </summary>
        private PCQueue<byte[]> queue;             // processes assembled messages
        /// <summary>
        /// Unframed bytes carried over between TCP reads; every access locks on this list, and it
        /// is cleared whenever a session opens or closes so stale bytes never prefix a new stream.
        /// </summary>
        private readonly List<byte> received = new List<byte>(); // raw receive bytes
        private readonly object requestLock = new object();
        /// <summary>
        /// Guarded by requestLock; send wraps it below 0x7FFF.
        /// </summary>
        private int requestId;                     // request id counter
        private int port = defaultPort;
        private string name = "";
        private string version = string.Empty;     // firmware version
        private SOLNOTECScreenLogicConfig config;
        private SOLNOTECScreenLogicStatus status;
        private SOLNOTECScreenLogicChemistry chemistry;
        private SOLNOTECScreenLogicChlorinator chlorinator;
        private SOLNOTECPoolControllerDevice controller;
        /// <summary>
        /// Keyed by part device ID and rebuilt by refreshParts; each closure copies the held
        /// Status/Config/Chemistry/Chlorinator values into the value objects its compose method
        /// created. Guarded by deviceLock.
        /// </summary>
        private readonly Dictionary<string, Action> refreshers = new Dictionary<string, Action>(); // per-part refresh
        /// <summary>
        /// Guards Controller's part and pool lists and the refreshers map against concurrent
        /// compose, refresh and availability changes.
        /// </summary>
        private readonly object deviceLock = new object();
        /// <summary>
        /// Set once by load after the first compose; closeSession and unavailable leave it set, so
        /// after a reconnect load refreshes the held tree instead of composing a new one.
        /// </summary>
        private bool loaded;
        private bool loggedIn;
        private string notice = string.Empty;

        // heat modes, by equipment
        private static readonly Dictionary<int, string> heatModes = new Dictionary<int, string>
        {
            { 0, "Off" }, { 1, "Heat" }, { 2, "Solar Preferred" }, { 3, "Solar" }
        };
        /// <summary>
        /// composeHeater picks one of these three tables from the config flags; the slider offers
        /// the table's names and sends the key of the chosen name as the heat mode.
        /// </summary>
        private static readonly Dictionary<int, string> heatPumpModes = new Dictionary<int, string>
        {
            { 0, "Off" }, { 1, "Heater" }, { 2, "Heat Pump Preferred" }, { 3, "Heat Pump" }
        };
        private static readonly Dictionary<int, string> hybridModes = new Dictionary<int, string>
        {
            { 0, "Off" }, { 1, "Heater" }, { 2, "Solar Preferred" }, { 3, "Solar" },
            { 5, "Heat Pump" }
        };
        private static readonly string[] onOff = new[] { "Off", "On" };
        /// <summary>
        /// Serves both directions: composeLights sends the key of a chosen name as the light
        /// command, and maps a circuit's reported Color number back to a name.
        /// </summary>
        private static readonly Dictionary<int, string> lightColors = new Dictionary<int, string>
        {
            { 5, "Blue" }, { 6, "Green" }, { 7, "Red" }, { 8, "White" }, { 9, "Pink" },
            { 10, "Purple" }, { 13, "Light Green" }, { 14, "Cyan" }, { 15, "Gold" },
            { 16, "Teal" }, { 17, "Violet" }, { 4, "Party" }, { 3, "Sam" }
        };

        #region Properties

        public int Port { get { return port; } private set { port = value; } }

        public string Name { get { return name; } set { name = value; } }

        public string Version { get { return version; } private set { version = value; } }

        public SOLNOTECScreenLogicConfig Config { get { return config; } private set { config = value; } }

        public SOLNOTECScreenLogicStatus Status { get { return status; } private set { status = value; } }

        public SOLNOTECScreenLogicChemistry Chemistry { get { return chemistry; } private set { chemistry = value; } }

        public SOLNOTECScreenLogicChlorinator Chlorinator { get { return chlorinator; } private set { chlorinator = value; } }

        public SOLNOTECPoolControllerDevice Controller { get { return controller; } private set { controller = value; } }

        /// <summary>Whether the device set has been composed (after login + config).</summary>
        public bool isLoaded { get { return loaded; } private set { loaded = value; } }

        public bool isLoggedIn { get { return loggedIn; } private set { loggedIn = value; } }

        #endregion

        #region Initialization

        /// <summary>
        /// The controller may be supplied or null; compose creates one with ID "ScreenLogic" when
        /// none is held.
        /// </summary>
        public SOLNOTECScreenLogic(SOLNOTECPoolControllerDevice controller = null)
        {
            Controller = controller;
        }

        /// <summary>Releases the connection.</summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Closed " + Address);
            closeSession();
        }

        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("Serial assigned " + Address);
            // Only sessions and queues that already exist receive the new sink here.
            if (tcp != null) tcp.onConsole = console;
            if (queue != null) queue.onConsole = console;
        }

        #endregion

        #region Discovery

        /// <summary>
        ///     UDP discovery: a broadcast to port 1444 answers with an
        ///     address and port per unit on the network.
        /// </summary>
        public static List<SOLNOTECScreenLogicFound> Discover(int seconds = 2,
            IEnumerable<string> addresses = null, Action<string> console = null,
            Action<string, Exception> exception = null)
        {
            console?.Invoke(string.Format("ScreenLogic discovery; {0} second timeout", seconds));
            // Keyed by address, so several answers from one unit collapse to the last one parsed.
            // Access is locked because the receive callback may run while the final read takes
            // place.
            var found = new Dictionary<string, SOLNOTECScreenLogicFound>();
            try
            {
                using (var udp = new SOLNOTECUdp("0.0.0.0", 0, false, false, true, true))
                {
                    udp.onConsole = console;
                    udp.onException = exception;
                    udp.traceRx = false;
                    udp.onDataBytes = (from, res) =>
                    {
                        var entry = parseDiscovery(res);
                        if (entry == null) return;
                        console?.Invoke(string.Format("> {0}", entry));
                        lock (found) found[entry.Address] = entry;
                    };

                    udp.Start();

                    // The broadcast targets are extended with each extra address that parses as an
                    // IP; unparseable entries are skipped silently, and every target gets port
                    // 1444.
                    var targets = SOLNOTECUdp.broadcastTargets(discoveryPort, console, exception);
                    foreach (var address in addresses ?? new string[0])
                    {
                        IPAddress ip;
                        if (IPAddress.TryParse(address.Trim(), out ip))
                            targets.Add(new IPEndPoint(ip, discoveryPort));
                    }
                    var msg = new byte[] { 0x01, 0, 0, 0, 0, 0, 0, 0 };
                    foreach (var target in targets)
                        udp.Send(msg, target);

                    // Blocks the caller for the whole timeout; answers arriving during the sleep
                    // are collected by the callback, and anything later is lost once Stop runs.
                    System.Threading.Thread.Sleep(seconds * 1000);
                    udp.Stop();
                }
            }
            catch (Exception ex)
            {
                // A failure part way through still returns whatever was collected before it.
                exception?.Invoke("Discovery failed", ex);
            }

            lock (found) return found.Values.ToList();
        }

        /// <summary>Discovery response; null when it is not one.</summary>
        static SOLNOTECScreenLogicFound parseDiscovery(byte[] raw)
        {
            // Accepts a datagram only when it holds at least 12 bytes and its first four read as
            // the value 2. Bytes 4–7 are then the IPv4 octets, bytes 8–9 the port, and the
            // remainder the name. For example, a 20-byte answer yields an 8-byte name with any
            // trailing NULs removed.
            if (raw.Length < 12 || BitConverter.ToUInt32(raw, 0) != 2) return null;
            var entry = new SOLNOTECScreenLogicFound();
            entry.Address = string.Format("{0}.{1}.{2}.{3}", raw[4], raw[5], raw[6], raw[7]);
            entry.Port = BitConverter.ToUInt16(raw, 8);
            entry.Name = Encoding.UTF8.GetString(raw, 12, raw.Length - 12).TrimEnd('\0');
            return entry;
        }

        #endregion

        #region Session

        /// <summary>
        /// Disposes the TCP session and the queue, stops the timers and drops buffered bytes. Login
        /// and online flags are reset, but the composed device tree and isLoaded are kept.
        /// </summary>
        void closeSession()
        {
            onConsole?.Invoke("TCP session closed " + Address);
            tcp?.Dispose();
            tcp = null;
            queue?.Dispose();
            queue = null;
            stopTimers();
            lock (received) received.Clear();
            isOnline = false;
            isLoggedIn = false;
        }

        /// <summary>
        /// The receive buffer is cleared before the handshake so the first frame of the new stream
        /// is parsed from offset 0.
        /// </summary>
        void sessionEstablished()
        {
            onConsole?.Invoke("TCP session established " + Address);
            lock (received) received.Clear();
            isOnline = true;
            isLoggedIn = false;

            try
            {
                tcp.TxSend(Encoding.ASCII.GetBytes("CONNECTSERVERHOST\r\n\r\n"));
            }
            catch (Exception ex)
            {
                onException?.Invoke("Session handshake failed", ex);
            }

            // The challenge is sent even if the handshake write threw; send itself reports the
            // failure when the connection is gone.
            send(mChallenge);
        }

        void unavailable()
        {
            onConsole?.Invoke("Controller unavailable " + Address);
            isOnline = false;
            isLoggedIn = false;
            // Raises onUpdate only on the transition from available to unavailable; before a tree
            // exists, or when it is already marked unavailable, only the flags change.
            if (!isLoaded || !Controller.isAvailable) return;
            setAvailable(false);
            onUpdate?.Invoke(Controller);
        }

        /// <summary>Sends a framed request.</summary>
        public void send(ushort code, byte[] payload = null)
        {
            payload = payload ?? new byte[0];
            ushort rid;
            // Increments and wraps under the lock so concurrent senders get distinct ids; the ids
            // run 1 to 0x7FFE and then 0, because (0x7FFE + 1) % 0x7FFF = 0.
            lock (requestLock) rid = (ushort)(requestId = (requestId + 1) % 0x7FFF);

            // The 8-byte header holds the request id in bytes 0–1, the code in 2–3 and the payload
            // length in 4–7, each in BitConverter byte order. For example, SetCircuit(5, true)
            // gives a 12-byte payload, a 20-byte message and length 12.
            var msg = new byte[payload.Length + 8];
            BitConverter.GetBytes(rid).CopyTo(msg, 0);
            BitConverter.GetBytes(code).CopyTo(msg, 2);
            BitConverter.GetBytes((uint)payload.Length).CopyTo(msg, 4);
            payload.CopyTo(msg, 8);

            onConsole?.Invoke(string.Format("Send {0} message: {1} length: {2}", Address, code, payload.Length));

            try
            {
                // When not connected the message is dropped after an onError report; nothing is
                // queued for retry.
                if (tcp == null || !tcp.isConnected)
                {
                    onError?.Invoke("Send failed " + Address + "; not connected");
                    return;
                }
                tcp.TxSend(msg);
            }
            catch (Exception ex)
            {
                onException?.Invoke("Send failed", ex);
            }
        }

        /// <summary>
        /// Packs each int as 4 bytes in BitConverter order, so { 0, 5, 1 } becomes 12 bytes, and
        /// the first of them is the leading 0 that every request here sends.
        /// </summary>
        static byte[] toBytes(int[] ints)
        {
            var buffer = new byte[ints.Length * 4];
            for (int index = 0; index < ints.Length; index++)
                BitConverter.GetBytes(ints[index]).CopyTo(buffer, index * 4);
            return buffer;
        }

        /// <summary>Polls status, and chemistry/chlorinator where the equipment is present.</summary>
        public void Query()
        {
            onConsole?.Invoke("Query " + Address);
            send(mStatus, toBytes(new[] { 0 }));
            // Before config has arrived, Config?. yields null, so only the status request goes
            // out.
            if (Config?.hasChlorinator == true) send(mChlorinator, toBytes(new[] { 0 }));
            if (Config?.hasIntelliChem == true) send(mChemistry, toBytes(new[] { 0 }));
        }

        public void SetCircuit(int circuit, bool on)
        {
            onConsole?.Invoke(string.Format("Circuit {0} {1}", circuit, on));
            send(mSetCircuit, toBytes(new[] { 0, circuit, on ? 1 : 0 }));
        }

        public void SetSetpoint(int body, int temperature)
        {
            onConsole?.Invoke(string.Format("Setpoint body {0} {1}", body, temperature));
            send(mSetSetpoint, toBytes(new[] { 0, body, temperature }));
        }

        public void SetHeatMode(int body, int mode)
        {
            onConsole?.Invoke(string.Format("Heat mode body {0} {1}", body, mode));
            send(mSetHeatMode, toBytes(new[] { 0, body, mode }));
        }

        public void LightCommand(int command)
        {
            onConsole?.Invoke(string.Format("Light command {0}", command));
            send(mLight, toBytes(new[] { 0, command }));
        }

        public void SetChlorinator(int pool, int spa)
        {
            onConsole?.Invoke(string.Format("Chlorinator pool {0} spa {1}", pool, spa));
            send(mSetChlorinator, toBytes(new[] { 0, pool, spa, 0, 0 }));
            // The read that follows the set makes the controller send back its chlorinator record,
            // so the refreshed output shows the applied value.
            send(mChlorinator, toBytes(new[] { 0 }));
        }

        #endregion

        #region Receive

        /// <summary>
        ///     Accumulates the byte stream and slices it into 8-byte-framed
        ///     messages; assembled messages go to the queue.
        /// </summary>
        void receive(byte[] raw)
        {
            lock (received)
            {
                received.AddRange(raw);

                // Each pass needs the full 8-byte header to read the length at bytes 4–7. Example:
                // with 30 bytes buffered and a declared length of 12, a 20-byte frame is queued
                // and 10 bytes remain; if those declare length 4, they need 12 and the loop waits
                // for more data.
                while (received.Count >= 8)
                {
                    var length = BitConverter.ToInt32(received.GetRange(4, 4).ToArray(), 0);
                    // A negative length, or one above 1 MiB, is taken as loss of framing; all
                    // buffered bytes are discarded, and parsing restarts from the next read.
                    if (length < 0 || length > 1024 * 1024)
                    {
                        // stream out of sync; drop it
                        received.Clear();
                        return;
                    }

                    if (received.Count < length + 8) break;

                    var message = received.GetRange(0, length + 8).ToArray();
                    received.RemoveRange(0, length + 8);

                    // With no queue (session closed) the frame is discarded.
                    queue?.TryEnqueue(message);
                }
            }
        }

        void handleMessage(byte[] buffer)
        {
            try
            {
                // The request id in bytes 0–1 is not read; replies are matched only by code, so
                // two identical requests in flight cannot be told apart.
                var code = BitConverter.ToUInt16(buffer, 2);
                var payload = new byte[buffer.Length - 8];
                Array.Copy(buffer, 8, payload, 0, payload.Length);

                onConsole?.Invoke(string.Format("Handle {0} message: {1} length: {2}", Address, code, payload.Length));

                // Codes not listed fall through and are ignored.
                switch (code)
                {
                    case mChallenge + 1:                            // 15
                        send(mLogin, loginPayload());
                        break;
                    // A successful login leads to the version and config requests, and the config
                    // reply then drives the status and equipment polls.
                    case mLogin + 1:                                // 28, loginSuccessful
                        isLoggedIn = true;
                        send(mVersion, null);
                        send(mConfig, toBytes(new[] { 0, 0 }));
                        break;
                    // The login failure code is handled with no retry; the session stays open and
                    // not logged in.
                    case 13:                                        // loginFailed
                        onInvalidLogin?.Invoke();
                        onError?.Invoke("Login failed " + Address + "; invalid credential");
                        break;
                    case mVersion + 1:                              // 8121
                        Version = new SOLNOTECScreenLogicBuffer(payload, 0).readString();
                        // A version arriving before the tree is composed is held and copied in by
                        // refreshParts.
                        refresh();
                        break;
                    case mConfig + 1:                               // 12533
                        Config = SOLNOTECScreenLogicConfig.parse(payload);
                        send(mStatus, toBytes(new[] { 0 }));
                        send(mAddClient, toBytes(new[] { 0, clientId }));
                        // These polls use the freshly parsed flags, so equipment absent from the
                        // config is never asked for.
                        if (Config.hasChlorinator) send(mChlorinator, toBytes(new[] { 0 }));
                        if (Config.hasIntelliChem) send(mChemistry, toBytes(new[] { 0 }));
                        // Composition needs status too, so this returns early until the status
                        // reply requested above arrives.
                        load(true);
                        break;
                    case mStatusPush:
                    case mStatus + 1:                               // 12527
                        Status = SOLNOTECScreenLogicStatus.parse(payload);
                        load(false);
                        break;
                    case mChemPush:
                    case mChemistry + 1:                            // 12593
                        Chemistry = SOLNOTECScreenLogicChemistry.parse(payload);
                        refresh();
                        break;
                    case mChlorinator + 1:
                        Chlorinator = SOLNOTECScreenLogicChlorinator.parse(payload);
                        refresh();
                        break;
                    case mPing + 1:                                 // 17, ponged
                        // A pong disarms the answer timer, and it restores availability only on a
                        // loaded tree that is currently marked unavailable.
                        answerTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                        if (isLoaded && !Controller.isAvailable)
                        {
                            setAvailable(true);
                            onUpdate?.Invoke(Controller);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported rather than thrown, so one bad payload does not stop the
                // messages that follow.
                onException?.Invoke("Message handling failed", ex);
            }
        }

        /// <summary>The login payload.</summary>
        static byte[] loginPayload()
        {
            var writer = new SOLNOTECScreenLogicWriter();
            writer.write(354);
            writer.write(0);
            writer.write("NodeOS");
            writer.write(16);
            writer.write(new byte[16]);
            writer.write(2);
            return writer.toArray();
        }

        /// <summary>
        /// Config and status must both be held: the body, circuit and equipment lists come from
        /// both records.
        /// </summary>
        void load(bool reconfigured)
        {
            onConsole?.Invoke(string.Format("Load {0} config {1} status {2}", Address, Config != null, Status != null));
            if (Config == null || Status == null) return;

            if (!isLoaded)
            {
                // The first composition raises onAdd only; onUpdate is reserved for later changes.
                compose();
                isLoaded = true;
                onAdd?.Invoke(Controller);
                return;
            }

            // A config reply on a loaded tree rebuilds parts, because circuits or equipment may
            // have changed, before the values are compared.
            if (reconfigured) refreshParts();
            // Coming back available is a change too, even when no value differs.
            var back = !Controller.isAvailable;
            if (back) setAvailable(true);
            if (refreshValues() || back)
                onUpdate?.Invoke(Controller);
        }

        /// <summary>Updates the values; announces onUpdate only on a change.</summary>
        void refresh()
        {
            // Messages that arrive before composition only update the held records, which compose
            // reads when it runs.
            if (!isLoaded) return;
            if (refreshValues())
                onUpdate?.Invoke(Controller);
        }

        #endregion

        #region Model composition

        /// <summary>Composes the controller device tree from the config record.</summary>
        void compose()
        {
            onConsole?.Invoke("Compose " + Address);
            lock (deviceLock)
            {
                // A supplied controller keeps its ID and identity; only the fields below are
                // overwritten.
                if (Controller == null)
                    Controller = new SOLNOTECPoolControllerDevice { ID = "ScreenLogic" };

                Controller.Manufacturer = "Pentair";
                Controller.Model = "Pool Controller";
                Controller.Address = Address;
                Controller.isAvailable = true;
                Controller.Capabilities.poolController.isPoolController = true;
            }

            refreshParts();
        }

        void refreshParts()
        {
            onConsole?.Invoke(string.Format("Refresh {0} config {1}", Address, Config));
            lock (deviceLock)
            {
                var controller = Controller.Capabilities.poolController;

                // held devices stay referenced by ID across recomposes
                var existing = controller.parts.Concat(controller.pools.SelectMany(p => p)).ToDictionary(p => p.ID);
                var existingPools = controller.pools.ToDictionary(p => p.ID);
                // Each compose call below registers its own refresher again; refreshers of parts
                // that are no longer present disappear with this clear.
                refreshers.Clear();

                // one pool per status body, in order
                var pools = new List<SOLNOTECBaseDevice>();
                for (int index = 0; index < Status.Bodies.Count; index++)
                    pools.Add(composeBody(index, existingPools, existing));

                // one part per configured circuit, then the equipment parts
                var parts = new List<SOLNOTECBaseDevice>();
                foreach (var circuit in Config.Circuits.Where(c => c.isShown))
                    parts.Add(composeCircuit(circuit, existing));

                // The lights part is added when IntelliBrite is present or any circuit is a light.
                if (Config.hasIntelliBrite || Config.Circuits.Any(c => c.isLight))
                    parts.Add(composeLights(existing));

                parts.Add(composeAirTemperature(existing));        // air temperature, always

                if (Config.hasChlorinator) parts.Add(composeChlorinator(existing));
                if (Config.hasIntelliChem) parts.Add(composeChemistry(existing));

                // Both lists are replaced whole, so parts missing from the new config drop out of
                // the tree.
                controller.pools = pools;
                controller.parts = parts;
                Controller.Name = Name;
                Controller.FirmwareVersion = Version;
            }
        }

        /// <summary>Refreshes every instance from the held state; true on a change.</summary>
        bool refreshValues()
        {
            onConsole?.Invoke("Part refresh " + Address);
            string before;
            lock (deviceLock)
            {
                // Taking the before and after snapshots under the same lock keeps another refresh
                // from landing between them and hiding or doubling a change.
                before = snapshot();
                foreach (var refresh in refreshers.Values) refresh();
                Controller.Name = Name;
                Controller.FirmwareVersion = Version;
                return snapshot() != before;
            }
        }

        string snapshot()
        {
            var controller = Controller.Capabilities.poolController;
            // Covers the parts, the pool devices themselves and each pool's children, in list
            // order, so reordering alone also counts as a change.
            var all = controller.parts.Concat(controller.pools)
                .Concat(controller.pools.SelectMany(p => p)).ToArray();
            var text = string.Join("~",
                all.Select(describe));
            // Availability, name and firmware are part of the text, so a change in any of them
            // alone triggers onUpdate.
            return string.Format("{0}>{1}>{2}>{3}", Controller.isAvailable, Controller.Name,
                Controller.FirmwareVersion, text);
        }

        static string describe(SOLNOTECBaseDevice device)
        {
            var part = device.Capabilities.poolPart;
            // Numbers are compared at one decimal place. For example, an air temperature going
            // from 78.01 to 78.04 formats as "78.0" both times and is not reported, while 78.04 to
            // 78.06 becomes "78.1" and is. Devices without a pool part contribute an empty string.
            return part == null ? "" : string.Join("|",
                part.values.Select(v => string.Format("{0}:{1:F1}:{2}:{3}",
                    v.name, v.number, v.boolean, v.text)));
        }

        void setAvailable(bool available)
        {
            onConsole?.Invoke(string.Format("Availability {0} {1}", Address, available));
            lock (deviceLock)
            {
                // Before composition there is no tree to mark; callers see no effect.
                if (!isLoaded) return;
                var controller = Controller.Capabilities.poolController;
                // Marks the controller, every part, every pool and every pool child, so no device
                // is left with a stale flag.
                foreach (var device in new[] { Controller }
                    .Concat(controller.parts)
                    .Concat(controller.pools)
                    .Concat(controller.pools.SelectMany(p => p)))
                    device.isAvailable = available;
            }
        }

        string units()
        {
            return Config.isCelsius ? "°C" : "°F";
        }

        /// <summary>One part device by ID, created once and its values rebuilt on each refresh.</summary>
        SOLNOTECPoolPartDevice part(string id, string name, SOLNOTECPoolPartPartType type,
            Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            SOLNOTECBaseDevice existingDevice;
            // An ID held by a device of another type is replaced with a new part device instead of
            // reused.
            var device = existing.TryGetValue(id, out existingDevice) ? existingDevice as SOLNOTECPoolPartDevice : null;
            if (device == null) device = new SOLNOTECPoolPartDevice { ID = id, Manufacturer = "Pentair", Model = "Pool Controller" };
            device.Name = name;
            // A new or reused part follows the controller's current availability, and defaults to
            // available while no controller exists.
            device.isAvailable = Controller?.isAvailable ?? true;
            device.Capabilities.poolPart.type = type;
            // Values are added again by each compose, so a reused part starts empty.
            device.Capabilities.poolPart.values.Clear();
            device.Capabilities.poolPart.properties.Clear();
            return device;
        }

        /// <summary>A pool body's pump part: on/off through the body circuit.</summary>
        /// <param name="existing">Held devices keyed by ID, for identity across refreshes.</param>
        SOLNOTECBaseDevice composePump(int index, string bodyName, bool spa,
            Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            // The pump is tied to the circuit whose Id matches the body's CircuitId; with no match
            // the value is read-only and shows the body's own status.
            SOLNOTECScreenLogicCircuit circuit = Config.Circuits.FirstOrDefault(c => c.Id == Status.Bodies[index].CircuitId);

            // B plus the body index keeps each body's pump the same device across recomposes.
            var device = part(string.Format("B{0}", index), bodyName + " Pump", SOLNOTECPoolPartPartType.FilterPump, existing);
            var poolPart = device.Capabilities.poolPart;

            var value = poolPart.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, circuit != null);
            if (circuit != null) value.onSetOn = on => SetCircuit(circuit.Id, on);

            refreshers[device.ID] = () => value.boolean = circuit != null ? Status.Circuits[circuit.Id] : Status.Bodies[index].Status;
            // Runs once now so the part carries current values before the tree is published.
            refreshers[device.ID]();

            return device;
        }

        /// <summary>A heater part: target (settable), actual, and status from the heat mode.</summary>
        SOLNOTECBaseDevice composeHeater(int index, string bodyName,
            Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            var device = part(string.Format("H{0}", index), bodyName + " Heater", SOLNOTECPoolPartPartType.Heater, existing);
            var poolPart = device.Capabilities.poolPart;

            var target = poolPart.addValue("Target", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointTarget, null, true);
            target.units = units();
            // Body 0 uses the first min/max entry and every later body uses the second; body 2,
            // for example, takes index Math.Min(2, 1) = 1.
            target.range = new SOLNOTECRange { min = Config.Min[Math.Min(index, 1)], max = Config.Max[Math.Min(index, 1)], step = 1d };
            // Fractional input is rounded before sending, so 80.5 becomes 80 (banker's rounding)
            // and 81.5 becomes 82.
            target.onSetNumber = v => SetSetpoint(index, (int)Math.Round(v));

            var actual = poolPart.addValue("Actual", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointActual, "Target", false);
            actual.units = units();

            var status = poolPart.addValue("Status", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, "Target", false);

            var modes = Config.hasHybrid ? hybridModes : Config.hasHeatPump ? heatPumpModes : heatModes;
            // Key 5 is kept only when the config reports hybrid or solar equipment; otherwise the
            // slider omits it.
            var arrange = Config.hasHybrid || Config.hasSolar ? modes : modes.Where(m => m.Key != 5)
                .ToDictionary(m => m.Key, m => m.Value);
            var slider = poolPart.addValue("Slider", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            slider.available = arrange.Values.ToList();
            slider.onSetText = text =>
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                // Text selects the mode of that name; an unmatched text gives key 0, which is Off.
                var mode = arrange.FirstOrDefault(m => m.Value == text.Trim()).Key;
                // For example, choosing "Solar" from the standard table sends mode 3 for this
                // body.
                SetHeatMode(index, mode);
            };

            refreshers[device.ID] = () =>
            {
                // Each body shows its own setpoint, the one that SetSetpoint sets.
                target.number = Status.Bodies[index].Setpoint;
                // Temperature and heater lists are indexed by body but clamped to their last
                // entry; with two temperatures, body 3 shows index 1.
                actual.number = Status.Temperatures[Math.Min(index, Status.Temperatures.Count - 1)];
                status.text = Status.Bodies[index].IsHeating ? Config.Heaters[Math.Min(index, Config.Heaters.Count - 1)].Status : "Off";
                slider.text = arrange[Status.Bodies[index].HeatMode];
            };
            refreshers[device.ID]();

            return device;
        }

        /// <summary>A circuit and feature instance: its single pool part device.</summary>
        SOLNOTECBaseDevice composeCircuit(SOLNOTECScreenLogicCircuit circuit, Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            var device = part(string.Format("C{0}", circuit.Id), circuit.Name, circuit.isLight ? SOLNOTECPoolPartPartType.Light : SOLNOTECPoolPartPartType.Feature, existing);
            var poolPart = device.Capabilities.poolPart;

            var value = poolPart.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            value.onSetOn = on => SetCircuit(circuit.Id, on);

            refreshers[device.ID] = () => value.boolean = Status.Circuits[circuit.Id];
            refreshers[device.ID]();

            return device;
        }

        /// <summary>An IntelliBrite instance: circuit state plus the color command slider.</summary>
        SOLNOTECBaseDevice composeLights(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            // The fixed ID "Light" makes this the single lights part, however many light circuits
            // there are.
            var device = part("Light", "Lights", SOLNOTECPoolPartPartType.PoolLights, existing);
            var poolPart = device.Capabilities.poolPart;

            var value = poolPart.addValue("On/Off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            // Switching uses light command 1 or 0, not SetCircuit, so all lights are switched
            // together.
            value.onSetOn = on => LightCommand(on ? 1 : 0);

            var slider = poolPart.addValue("Slider", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, "On/Off", true);
            slider.available = lightColors.Values.ToList();
            slider.onSetText = text =>
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                // Colors are chosen by name; an unmatched text gives command 0, the same as the Off
                // command.
                int command = lightColors.FirstOrDefault(c => c.Value == text.Trim()).Key;
                LightCommand(command);
            };

            // The light circuit list is captured at compose time; a changed config takes effect
            // only on the next refreshParts.
            var circuits = Config.Circuits.Where(c => c.isLight).Select(c => c.Id).ToList();
            refreshers[device.ID] = () =>
            {
                // Shows on when any light circuit is on.
                value.boolean = circuits.Any(i => Status.Circuits[i]);
                // The color comes from the first light circuit that has an entry in CircuitArray,
                // and a Color of 0 or no entry shows "Off".
                var current = circuits.Select(i => Status.CircuitArray.FirstOrDefault(c => c.Id == i))
                    .FirstOrDefault(c => c != null);
                slider.text = current == null || current.Color == 0 ? "Off" : lightColors[current.Color];
            };
            refreshers[device.ID]();

            return device;
        }

        /// <summary>The air temperature instance.</summary>
        SOLNOTECBaseDevice composeAirTemperature(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            // Added on every compose, with no config flag needed.
            var device = part("T", "Air Temperature", SOLNOTECPoolPartPartType.AirTemperature, existing);
            var value = device.Capabilities.poolPart.addValue("Status", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            value.units = units();
            refreshers[device.ID] = () => value.number = Status.AirTemp;
            refreshers[device.ID]();
            return device;
        }

        /// <summary>The chlorinator instance: output setting and salt level.</summary>
        SOLNOTECBaseDevice composeChlorinator(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            var device = part("CH", "Chlorinator", SOLNOTECPoolPartPartType.Setpoint, existing);
            var poolPart = device.Capabilities.poolPart;

            var output = poolPart.addValue("Output", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Slider, null, true);
            output.units = "%";
            output.range = new SOLNOTECRange { min = 0, max = 100, step = 1 };
            // Setting the pool output resends the held spa value unchanged, or 0 before a
            // chlorinator record has arrived. For example, output 50 with spa 10 sends { 0, 50,
            // 10, 0, 0 }.
            output.onSetNumber = v => SetChlorinator((int)Math.Round(v), Chlorinator?.Spa ?? 0);

            var salt = poolPart.addValue("Salt", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            salt.units = "ppm";

            refreshers[device.ID] = () =>
            {
                output.number = Chlorinator?.Pool ?? 0;
                // Salt falls back to the status record until a chlorinator record is held.
                salt.number = Chlorinator?.Salt ?? Status.Salt;
            };
            refreshers[device.ID]();

            return device;
        }

        /// <summary>The IntelliChem chemistry instance: pH and ORP.</summary>
        SOLNOTECBaseDevice composeChemistry(Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            var device = part("K", "IntelliChem", SOLNOTECPoolPartPartType.Sensor, existing);
            var poolPart = device.Capabilities.poolPart;

            var pH = poolPart.addValue("pH", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            var orp = poolPart.addValue("ORP", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            refreshers[device.ID] = () =>
            {
                // The dedicated chemistry record takes precedence; before it arrives, pH and ORP
                // come from the status record.
                pH.number = Chemistry?.pH ?? Status.pH;
                orp.number = Chemistry?.ORP ?? Status.ORP;
            };

            refreshers[device.ID]();

            return device;
        }

        #endregion

        /// <summary>
        /// Every connect failure is reported through onInvalidIP alone.
        /// </summary>
        void connectFailed(Exception ex)
        {
            onInvalidIP?.Invoke();
        }

        void ping()
        {
            // The reply, code 17, is handled in handleMessage, where it disarms the answer timer
            // and can restore availability.
            send(mPing);
        }
    }
}
