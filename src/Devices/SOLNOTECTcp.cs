/*
 * Keeps one TCP client session alive on a background thread. _run connects, calls onConnected,
 * then reads until the stream ends or fails, passing each chunk to onDataBytes. It then closes the
 * client, reports onDisconnected and waits reconnectSeconds before trying again; a failed connect
 * reports onConnectFailed and waits the same delay. TxSend writes on the caller's thread, under a
 * lock shared with the clearing of _client. Dispose sets the stop event, which cuts the waits
 * short, and closes the client so a blocked read ends.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A TCP client session that connects, reports what it receives, and connects again after a drop
    /// or a failed connect, until it is disposed.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        readonly string _address;
        readonly int _port;
        readonly int _reconnectSeconds;
        /// <summary>
        /// Serves as the stop flag and as a sleep that can be interrupted between connection
        /// attempts.
        /// </summary>
        readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);
        readonly object _sendLock = new object();
        TcpClient _client = null;

        public Action<string> onConsole;
        public Action onConnected;
        public Action onDisconnected;
        public Action<byte[]> onDataBytes;
        public Action<Exception> onConnectFailed;

        public SOLNOTECTcp(string address, int port, int reconnectSeconds)
        {
            _address = address;
            _port = port;
            _reconnectSeconds = reconnectSeconds;
        }

        public bool isConnected { get { return _client?.Connected ?? false; } }

        public void Start()
        {
            new Thread(_run) { IsBackground = true, Name = "SOLNOTECTcp " + _address }.Start();
        }

        public void TxSend(byte[] data)
        {
            lock(_sendLock) {
                TcpClient client = _client;
                // Thrown between sessions, when no client is connected; callers must expect it.
                if(client == null) { throw new InvalidOperationException("Not connected to " + _address); }
                client.GetStream().Write(data, 0, data.Length);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECTcp.Dispose " + _address);
            _stop.Set();
            _client?.Close();
        }

        void _run()
        {
            while(!_stop.IsSet) {
                TcpClient client = new TcpClient();
                try {
                    client.Connect(_address, _port);
                } catch(Exception e) {
                    client.Dispose();
                    onConsole?.Invoke("Connect failed " + _address + ":" + _port + "; " + e.Message);
                    if(!_stop.IsSet) { onConnectFailed?.Invoke(e); }
                    // With reconnectSeconds 5 this waits 5000 ms, but it returns at once when
                    // Dispose sets the event.
                    _stop.Wait(_reconnectSeconds * 1000);
                    continue;
                }
                _client = client;
                // Dispose may have run between Connect and storing _client. Closing here makes
                // _receive fail straight away instead of holding a session open.
                if(_stop.IsSet) { client.Close(); }
                _receive(client);
                // Cleared under the send lock, so a concurrent TxSend either finishes its write
                // first or sees null.
                lock(_sendLock) { _client = null; }
                client.Close();
                onConsole?.Invoke("Disconnected " + _address + ":" + _port);
                // After Dispose the loop ends without reporting onDisconnected.
                if(_stop.IsSet) { return; }
                onDisconnected?.Invoke();
                _stop.Wait(_reconnectSeconds * 1000);
            }
        }

        void _receive(TcpClient client)
        {
            try {
                // Called inside the try, so an exception from onConnected ends the session the
                // same way a read error does.
                onConnected?.Invoke();
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[8192];
                int n;
                while((n = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    // Each chunk is copied because the buffer is reused on the next read. Chunks
                    // follow how TCP delivers bytes, not message boundaries.
                    byte[] data = new byte[n];
                    Array.Copy(buffer, data, n);
                    onDataBytes?.Invoke(data);
                }
            } catch(Exception e) {
                onConsole?.Invoke("Receive ended " + _address + "; " + e.Message);
            }
        }
    }
}
