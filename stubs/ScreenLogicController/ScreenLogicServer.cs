// Stand-in for a Pentair ScreenLogic pool controller (a device): it answers the driver's framed
// requests from its own state, read from a JSON setup file, applies the requests that change that
// state, pushes a status to the clients that registered, and answers discovery on UDP 1444.
using Newtonsoft.Json;
using SOLNOTEC.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ScreenLogicController
{
    public class PoolSetup
    {
        public string name = "ScreenLogic";
        public string password = "";
        public string version = "";
        public int controllerId;
        public bool celsius;
        public int equipment;
        public int[] min = new int[2];
        public int[] max = new int[2];
        public int airTemp;
        public double pH;
        public int orp;
        public int salt;
        public int chlorinatorPool;
        public int chlorinatorSpa;
        public List<SOLNOTECScreenLogicBody> bodies = new List<SOLNOTECScreenLogicBody>();
        public List<CircuitSetup> circuits = new List<CircuitSetup>();
    }

    public class CircuitSetup : SOLNOTECScreenLogicCircuit
    {
        public bool On;
        public int Color;
    }

    public class ScreenLogicServer : IDisposable
    {
        readonly PoolSetup _setup;
        readonly IPAddress _address;
        readonly TcpListener _listener;
        readonly UdpClient _discovery;
        readonly List<Stream> _clients = new List<Stream>();        // registered for pushes
        readonly List<TcpClient> _sessions = new List<TcpClient>();

        /// <summary>While set, requests wait unanswered, as if the controller had stopped.</summary>
        public volatile bool paused;

        public ScreenLogicServer(string setupPath, int port, string address = "127.0.0.1")
        {
            _setup = JsonConvert.DeserializeObject<PoolSetup>(File.ReadAllText(setupPath));
            _address = IPAddress.Parse(address);
            _listener = new TcpListener(_address, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
            try
            {
                _discovery = new UdpClient(new IPEndPoint(_address, SOLNOTECScreenLogic.discoveryPort));
                new Thread(discover) { IsBackground = true }.Start();
            }
            catch (SocketException ex)
            {
                Console.WriteLine("No discovery on {0}: {1}", address, ex.Message);
            }
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Dispose()
        {
            _listener.Stop();
            _discovery?.Close();
            lock (_sessions) foreach (var session in _sessions) session.Close();
        }

        void accept()
        {
            try
            {
                while (true)
                {
                    var session = _listener.AcceptTcpClient();
                    lock (_sessions) _sessions.Add(session);
                    new Thread(() => serve(session)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }

        void discover()
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var request = _discovery.Receive(ref from);
                    if (request.Length < 4 || BitConverter.ToInt32(request, 0) != 1) continue;
                    var reply = new SOLNOTECScreenLogicWriter();
                    reply.write(2);
                    reply.write(_address.GetAddressBytes());
                    reply.write(BitConverter.GetBytes((ushort)Port));
                    reply.write(new byte[2]);
                    reply.write(Encoding.UTF8.GetBytes(_setup.name + "\0"));
                    var bytes = reply.toArray();
                    _discovery.Send(bytes, bytes.Length, from);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }

        void serve(TcpClient session)
        {
            var stream = session.GetStream();
            try
            {
                var greeting = new List<byte>();
                while (!Encoding.ASCII.GetString(greeting.ToArray()).EndsWith("\r\n\r\n"))
                    greeting.Add(read(stream, 1)[0]);
                while (true)
                {
                    var header = read(stream, 8);
                    var payload = read(stream, BitConverter.ToInt32(header, 4));
                    while (paused) Thread.Sleep(50);
                    var code = BitConverter.ToUInt16(header, 2);
                    var ints = Enumerable.Range(0, payload.Length / 4).Select(i => BitConverter.ToInt32(payload, i * 4)).ToArray();
                    var answer = code == SOLNOTECScreenLogic.mLogin && _setup.password != "" ? (ushort)13 : (ushort)(code + 1);
                    send(stream, header, answer, reply(code, ints, stream));
                    if (!apply(code, ints)) continue;
                    var pushed = status();
                    lock (_clients) foreach (var client in _clients) send(client, header, SOLNOTECScreenLogic.mStatusPush, pushed);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is EndOfStreamException) { }
            finally
            {
                lock (_clients) _clients.Remove(stream);
                lock (_sessions) _sessions.Remove(session);
                session.Close();
            }
        }

        static byte[] read(Stream stream, int length)
        {
            var buffer = new byte[length];
            stream.ReadExactly(buffer, 0, length);
            return buffer;
        }

        static void send(Stream stream, byte[] header, ushort code, byte[] payload)
        {
            var message = new byte[payload.Length + 8];
            Array.Copy(header, message, 2);
            BitConverter.GetBytes(code).CopyTo(message, 2);
            BitConverter.GetBytes(payload.Length).CopyTo(message, 4);
            payload.CopyTo(message, 8);
            lock (stream) stream.Write(message, 0, message.Length);
        }

        byte[] reply(ushort code, int[] ints, Stream stream)
        {
            var w = new SOLNOTECScreenLogicWriter();
            lock (_setup)
            {
                switch (code)
                {
                    case SOLNOTECScreenLogic.mChallenge:
                        // This stub always answers the challenge with this fixed string, while the
                        // real gateway answers with its own MAC address.
                        w.write("00-00-00");
                        break;
                    case SOLNOTECScreenLogic.mVersion:
                        w.write(_setup.version);
                        break;
                    case SOLNOTECScreenLogic.mAddClient:
                        lock (_clients) _clients.Add(stream);
                        break;
                    case SOLNOTECScreenLogic.mConfig:
                        w.write(_setup.controllerId);
                        w.write(new byte[] { (byte)_setup.min[0], (byte)_setup.max[0], (byte)_setup.min[1], (byte)_setup.max[1],
                            (byte)(_setup.celsius ? 1 : 0), 0, 0, 0 });
                        w.write(_setup.equipment);
                        w.write("");
                        w.write(_setup.circuits.Count);
                        foreach (var c in _setup.circuits)
                        {
                            w.write(c.Id);
                            w.write(c.Name);
                            w.write(new byte[] { 0, (byte)c.Function, (byte)c.Interface, 0, 0, 0, 0, 0 });
                            w.write("");
                            w.write(new byte[2]);
                        }
                        break;
                    case SOLNOTECScreenLogic.mStatus:
                        return status();
                    case SOLNOTECScreenLogic.mChlorinator:
                        foreach (var value in new[] { 1, 0, _setup.chlorinatorPool, _setup.chlorinatorSpa, _setup.salt / 50 })
                            w.write(value);
                        break;
                    case SOLNOTECScreenLogic.mChemistry:
                        // Only pH, ORP and salt are filled in here and every other byte stays
                        // zero, whereas the real controller also reports readings such as calcium
                        // hardness, total alkalinity and cyanuric acid in this message.
                        var chemistry = new byte[36];
                        var pH = (int)Math.Round(_setup.pH * 100);
                        chemistry[5] = (byte)(pH >> 8);
                        chemistry[6] = (byte)pH;
                        chemistry[7] = (byte)(_setup.orp >> 8);
                        chemistry[8] = (byte)_setup.orp;
                        chemistry[34] = (byte)(_setup.salt / 50);
                        w.write(chemistry);
                        break;
                }
            }
            return w.toArray();
        }

        /// <summary>Applies a request that changes the state; true when it was one.</summary>
        bool apply(ushort code, int[] ints)
        {
            lock (_setup)
            {
                switch (code)
                {
                    case SOLNOTECScreenLogic.mSetCircuit:
                        foreach (var c in _setup.circuits.Where(c => c.Id == ints[1])) c.On = ints[2] != 0;
                        return true;
                    case SOLNOTECScreenLogic.mSetSetpoint:
                        _setup.bodies[ints[1]].Setpoint = ints[2];
                        return true;
                    case SOLNOTECScreenLogic.mSetHeatMode:
                        _setup.bodies[ints[1]].HeatMode = ints[2];
                        return true;
                    case SOLNOTECScreenLogic.mLight:
                        foreach (var c in _setup.circuits.Where(c => c.isLight))
                        {
                            if (ints[1] > 1) c.Color = ints[1];
                            else c.On = ints[1] == 1;
                        }
                        return true;
                    case SOLNOTECScreenLogic.mSetChlorinator:
                        _setup.chlorinatorPool = ints[1];
                        _setup.chlorinatorSpa = ints[2];
                        return true;
                }
                return false;
            }
        }

        byte[] status()
        {
            var w = new SOLNOTECScreenLogicWriter();
            lock (_setup)
            {
                w.write(1);
                w.write(new byte[8]);
                w.write(_setup.airTemp);
                w.write(_setup.bodies.Count);
                foreach (var b in _setup.bodies)
                {
                    // A body heats while its heat mode is not Off and it is below its setpoint.
                    var heating = b.HeatMode != 0 && b.Temperature < b.Setpoint;
                    foreach (var value in new[] { b.Type, b.Temperature, heating ? 1 : 0, b.Setpoint, b.CoolSetpoint, b.HeatMode })
                        w.write(value);
                }
                w.write(_setup.circuits.Count);
                foreach (var c in _setup.circuits)
                {
                    w.write(c.Id);
                    w.write(c.On ? 1 : 0);
                    w.write(new byte[] { (byte)c.Color, 0, 0, 0 });
                }
                foreach (var value in new[] { (int)Math.Round(_setup.pH * 100), _setup.orp, 0, _setup.salt / 50 })
                    w.write(value);
            }
            return w.toArray();
        }
    }
}
