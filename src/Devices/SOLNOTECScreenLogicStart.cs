using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Devices
{
    /// <summary>
    ///     The start of the ScreenLogic session: the message queue, the TCP session that reconnects
    ///     by itself, and the timers that ping and poll the controller.
    /// </summary>
    public partial class SOLNOTECScreenLogic
    {
        private Timer pollTimer;                   // a ping and a query every refreshSeconds
        private Timer answerTimer;                 // a ping unanswered within answerSeconds

        /// <summary>Connects to the controller at the address and port, and logs in.</summary>
        public void Start(string address, int port = defaultPort)
        {
            Address = address;
            Port = port;
            onConsole?.Invoke(string.Format("Start {0}:{1}", address, port));
            queue = new PCQueue<byte[]>(handleMessage) { onConsole = onConsole };
            tcp = new SOLNOTECTcp(address, port, reconnectSeconds)
            {
                onConsole = onConsole,
                onConnected = sessionEstablished,
                onDisconnected = unavailable,
                onDataBytes = receive,
                onConnectFailed = connectFailed
            };
            answerTimer = new Timer(_ => unavailable());
            pollTimer = new Timer(_ => poll(), null, refreshSeconds * 1000, refreshSeconds * 1000);
            tcp.Start();
        }

        /// <summary>Pings and queries while a composed tree has its session.</summary>
        void poll()
        {
            if (!isLoaded || tcp == null || !tcp.isConnected) return;
            answerTimer.Change(answerSeconds * 1000, Timeout.Infinite);
            ping();
            Query();
        }

        void stopTimers()
        {
            pollTimer?.Dispose();
            answerTimer?.Dispose();
        }

        /// <summary>One pool device a body, reused by ID, holding the body's pump and heater.</summary>
        SOLNOTECBaseDevice composeBody(int index, Dictionary<string, SOLNOTECBaseDevice> existingPools,
            Dictionary<string, SOLNOTECBaseDevice> existing)
        {
            var id = string.Format("P{0}", index);
            var name = Status.Bodies[index].Type == 1 ? "Spa" : "Pool";
            SOLNOTECBaseDevice pool;
            if (!existingPools.TryGetValue(id, out pool))
                pool = new SOLNOTECBaseDevice { ID = id, Manufacturer = "Pentair", Model = "Pool Controller" };
            pool.Name = name;
            pool.isAvailable = Controller?.isAvailable ?? true;
            pool.Add(composePump(index, name, Status.Bodies[index].Type == 1, existing));
            pool.Add(composeHeater(index, name, existing));
            return pool;
        }
    }
}
