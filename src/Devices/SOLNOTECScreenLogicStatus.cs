/*
 * Decodes the controller status reply into state, freeze flag, air temperature, up to two bodies,
 * circuit on/off states with colours, and optional chemistry readings. The parse method reads in
 * order through a SOLNOTECScreenLogicBuffer. It marks each body on or off from its circuit only
 * after all circuit records are read. The circuit records and the chemistry block are read only
 * while enough bytes remain, so a short reply leaves defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicStatus
    {
        int _state = 0;
        bool _freeze = false;
        int _airTemp = 0;
        List<SOLNOTECScreenLogicBody> _bodies = new List<SOLNOTECScreenLogicBody>();
        /// <summary>
        /// Holds the latest state for each circuit id, so a repeated id keeps the last record's
        /// value. CircuitArray keeps every record.
        /// </summary>
        Dictionary<int, bool> _circuits = new Dictionary<int, bool>();
        List<SOLNOTECScreenLogicCircuitState> _circuitArray = new List<SOLNOTECScreenLogicCircuitState>();
        double _pH = 0;
        int _orp = 0;
        int _salt = 0;

        public SOLNOTECScreenLogicStatus() { }

        public int State { get { return _state;} }
        void _setState(int b) { _state = b; }
        public bool isFreeze {  get { return _freeze;} }
        void _setFreeze(bool b) { _freeze = b; }
        public int AirTemp { get { return _airTemp;} }
        void _setAirTemp(int b) { _airTemp = b; }
        public List<SOLNOTECScreenLogicBody> Bodies { get { return _bodies;} }
        void _setBodies(List<SOLNOTECScreenLogicBody> b) { _bodies = b; }
        public Dictionary<int, bool> Circuits { get { return _circuits;} }
        void _setCircuits(Dictionary<int, bool> b) { _circuits = b; }
        /// <summary>
        /// Every circuit record of the reply, in order, with its colour.
        /// </summary>
        public List<SOLNOTECScreenLogicCircuitState> CircuitArray { get { return _circuitArray;} }
        public List<int> Temperatures { get { return Bodies.Select(t => t.Temperature).ToList(); } }
        public double pH { get { return _pH;} }
        void _setPH(double b) { _pH = b; }
        public int ORP { get { return _orp;} }
        void _setOrp(int b) { _orp = b; }
        public int Salt { get { return _salt;} }
        void _setSalt(int b) { _salt = b; }

        public static SOLNOTECScreenLogicStatus
        parse(byte[] d)
        {
            SOLNOTECScreenLogicBuffer b = new SOLNOTECScreenLogicBuffer(d, 0);
            SOLNOTECScreenLogicStatus c = new SOLNOTECScreenLogicStatus();
            c._setState(b.readInt());
            c._setFreeze(b.readByte() != 0);
            // The seven bytes after the freeze byte are not used.
            b.skipBytes(7);
            c._setAirTemp(b.readInt());
            int bodyCount = b.readInt();
            // Every body record is read, six ints each, so that later fields stay aligned. Only
            // the first two are kept.
            for(int i = 0; i < bodyCount; i++) {
                SOLNOTECScreenLogicBody body = new SOLNOTECScreenLogicBody();
                body.Type = b.readInt();
                body.Temperature = b.readInt();
                body.HeatState = b.readInt();
                body.Setpoint = b.readInt();
                body.CoolSetpoint = b.readInt();
                body.HeatMode = b.readInt();
                if(i < 2) {
                    c.Bodies.Add(body);
                }
            }
            int circuitCount = b.readInt();
            // Each circuit record is 12 bytes: id, state, a colour byte and 3 unused bytes. The
            // loop stops when a whole record no longer fits, even if the count says more.
            for(int i = 0; i < circuitCount && b.position() + 12 <= d.Length; i++) {
                int id = b.readInt();
                bool isOn = b.readInt() != 0;
                // The first of the four bytes after the state is the colour.
                c.CircuitArray.Add(new SOLNOTECScreenLogicCircuitState { Id = id, Color = b.readByte() });
                b.skipBytes(3);
                c.Circuits[id] = isOn;
            }
            // A body whose circuit id has no record keeps Status false.
            foreach(SOLNOTECScreenLogicBody body in c.Bodies) {
                bool on;
                if(c.Circuits.TryGetValue(body.CircuitId, out on)) {
                    body.Status = on;
                }
            }
            // The chemistry block is 16 bytes: pH in hundredths, ORP, 4 unused bytes and salt in
            // units of 50. For example, 740 reads as pH 7.40 and a raw salt of 64 as 3200.
            if(b.position() + 16 <= d.Length) {
                c._setPH(b.readInt() / 100.0);
                c._setOrp(b.readInt());
                b.skipBytes(4);
                c._setSalt(b.readInt() * 50);
            }
            return c;
        }

        public override string ToString()
        {
            return string.Format("S:{0} A:{1} B:", State, AirTemp) + string.Join(", ", Bodies.Select(b => b.ToString()).ToArray()) + ", C:" + string.Join(", ", Circuits.Select(c => string.Format("{0}={1}", c.Key, c.Value)).ToArray());
        }
    }

    /// <summary>
    /// One circuit record of a status reply.
    /// </summary>
    public class SOLNOTECScreenLogicCircuitState
    {
        /// <summary>
        /// Holds the raw colour byte, 0 to 255.
        /// </summary>
        int _id = 0;
        int _color = 0;

        public int Id { get { return _id;} set { _id = value; } }
        public int Color { get { return _color;} set { _color = value; } }
    }
}
