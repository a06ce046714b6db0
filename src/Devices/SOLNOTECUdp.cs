/*
 * Wraps one IPv4 UDP socket. The constructor parses the local endpoint and sets the reuse,
 * don't-fragment and broadcast options. Start binds the socket and, only if receiving was asked
 * for, starts a background thread that copies each datagram and passes it with its sender to
 * onDataBytes. Send and the receive loop report errors to onException instead of throwing. The
 * static broadcastTargets works out the directed broadcast address of each IPv4 interface that is
 * up. Stop marks the loop stopped and closes the socket, which ends a blocked ReceiveFrom.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A UDP socket bound to a local address and port that sends datagrams and, when it receives,
    /// hands each one with its sender to onDataBytes.
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly IPEndPoint _local;
        readonly bool _receive;
        volatile bool _stopped = false;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;
        public bool traceRx = false;

        public SOLNOTECUdp(string address, int port, bool reuseAddress, bool dontFragment, bool broadcast, bool receive)
        {
            _local = new IPEndPoint(IPAddress.Parse(address), port);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
            _socket.DontFragment = dontFragment;
            _socket.EnableBroadcast = broadcast;
            _receive = receive;
        }

        public void Start()
        {
            onConsole?.Invoke("SOLNOTECUdp.Start " + _local);
            // Binding happens before the receive thread starts, because ReceiveFrom needs a bound
            // socket.
            _socket.Bind(_local);
            if(_receive) {
                new Thread(_run) { IsBackground = true, Name = "SOLNOTECUdp " + _local }.Start();
            }
        }

        /// <summary>A failed send is reported to onException, so the other targets are still tried.</summary>
        public void Send(byte[] data, IPEndPoint target)
        {
            try {
                onConsole?.Invoke(string.Format("< {0} {1} bytes", target, data.Length));
                _socket.SendTo(data, target);
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECUdp.Send " + target, e);
            }
        }

        public void Stop()
        {
            // The flag is set before Close, so the exception that Close causes in the blocked
            // ReceiveFrom is not reported and the loop ends.
            _stopped = true;
            _socket.Close();
        }

        public void Dispose()
        {
            Stop();
            _socket.Dispose();
        }

        /// <summary>The broadcast address, at the port, of each IPv4 interface that is up.</summary>
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> console, Action<string, Exception> exception)
        {
            List<IPEndPoint> targets = new List<IPEndPoint>();
            try {
                foreach(NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                    if(n.OperationalStatus != OperationalStatus.Up) { continue; }
                    foreach(UnicastIPAddressInformation u in n.GetIPProperties().UnicastAddresses) {
                        if(u.Address.AddressFamily != AddressFamily.InterNetwork) { continue; }
                        byte[] ip = u.Address.GetAddressBytes();
                        byte[] mask = u.IPv4Mask.GetAddressBytes();
                        for(int i = 0; i < ip.Length; i++) { ip[i] = (byte)(ip[i] | ~mask[i]); }
                        IPEndPoint target = new IPEndPoint(new IPAddress(ip), port);
                        console?.Invoke("Broadcast target " + n.Name + " " + target);
                        targets.Add(target);
                    }
                }
            } catch(Exception e) {
                // One try covers the whole scan, so an error on any interface ends it, and the
                // targets found so far are still returned.
                exception?.Invoke("SOLNOTECUdp.broadcastTargets", e);
            }
            return targets;
        }

        void _run()
        {
            // 65536 bytes holds any UDP datagram, so ReceiveFrom never truncates one.
            byte[] buffer = new byte[65536];
            while(!_stopped) {
                try {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = _socket.ReceiveFrom(buffer, ref from);
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    // Hex-dumps every datagram only when traceRx is set.
                    if(traceRx) { onConsole?.Invoke(string.Format("> {0} {1}", from, BitConverter.ToString(data))); }
                    onDataBytes?.Invoke((IPEndPoint)from, data);
                } catch(Exception e) {
                    // The loop keeps running after a receive error; once Stop has set _stopped,
                    // the error is not reported and the while condition ends the loop.
                    if(!_stopped) { onException?.Invoke("SOLNOTECUdp receive", e); }
                }
            }
        }
    }
}
