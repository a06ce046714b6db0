/*
 * Decodes the controller configuration reply into a controller id, two setpoint ranges, the unit,
 * an equipment word and a circuit list. It reads in order through a SOLNOTECScreenLogicBuffer, and
 * each read moves past the last. The equipment word drives the feature flags and the single
 * reported heater. Only parse sets the fields. Min, Max and Circuits are returned as the live
 * collections, so callers can change them in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicConfig
    {
        int _controllerId = 0;
        /// <summary>
        /// Slots 0 and 1 are filled in the order Min[0], Max[0], Min[1], Max[1]. ToString prints
        /// them as Min:Min[0].Min[1], not as ranges.
        /// </summary>
        int[] _min = new int[2];
        int[] _max = new int[2];
        bool _celsius = false;
        int _equipment = 0;
        List<SOLNOTECScreenLogicCircuit> _circuits = new List<SOLNOTECScreenLogicCircuit>();

        public SOLNOTECScreenLogicConfig() { }

        public int ControllerId { get { return _controllerId; } }
        void _setControllerId(int b) { _controllerId = b; }
        public int[] Min { get { return _min; } }
        void _setMin(int[] b) { _min = b; }
        public int[] Max { get { return _max; } }
        void _setMax(int[] b) { _max = b; }
        public bool isCelsius { get { return _celsius; } }
        void _setCelsius(bool b) { _celsius = b; }
        public int Equipment { get { return _equipment; } }
        void _setEquipment(int b) { _equipment = b; }
        public List<SOLNOTECScreenLogicCircuit> Circuits { get { return _circuits; } }
        void _setCircuits(List<SOLNOTECScreenLogicCircuit> b) { _circuits = b; }

        /// <summary>
        /// When the top 16 bits are all set, only the low 16 count: 0xFFFF0005 gives 5, which means
        /// solar and chlorinator. Otherwise the whole word is used, so hasHybrid can only be true
        /// in that case.
        /// </summary>
        public int Flags { get { return (Equipment & 0xffff0000) != 0xffff0000 ? Equipment : Equipment & 0xffff; } }
        public bool hasSolar { get { return (Flags & 0x1) != 0; } }                                                        // Solar
        public bool hasHeatPump { get { return (Flags & 0x2) != 0; } }                                                     // Heat Pump
        public bool hasHybrid { get { return (Flags & 0x10000) != 0; } }                                                    // Hybrid
        public bool hasChlorinator { get { return (Flags & 0x4) != 0; } }                                                  // Chlorinator
        public bool hasIntelliBrite { get { return (Flags & 0x8) != 0 || (Flags & 0x4000) != 0; } }                        // Lights
        public bool hasIntelliChem { get { return (Flags & 0x8000) != 0; } }                                               // IntelliChem
        /// <summary>
        /// The heater, named for the heat source that the equipment bits name; never empty.
        /// </summary>
        public List<SOLNOTECScreenLogicHeater> Heaters
        {
            // Heat pump wins when both the heat pump and solar bits are set, and with neither the
            // generic name is used. A new list is built on each read.
            get { return new List<SOLNOTECScreenLogicHeater> { new SOLNOTECScreenLogicHeater(hasHeatPump ? "Heat Pump" : hasSolar ? "Solar" : "Heater") }; }
        }

        public static SOLNOTECScreenLogicConfig
        parse(byte[] d)
        {
            // The buffer holds no field markers, so every read and skip below must stay in this
            // exact order. Dropping or reordering one shifts every later value.
            SOLNOTECScreenLogicBuffer b = new SOLNOTECScreenLogicBuffer(d, 0);
            SOLNOTECScreenLogicConfig c = new SOLNOTECScreenLogicConfig();
            c._setControllerId(b.readInt());
            c.Min[0] = b.readByte();
            c.Max[0] = b.readByte();
            c.Min[1] = b.readByte();
            c.Max[1] = b.readByte();
            c._setCelsius(b.readByte() != 0);
            // The three bytes after the unit byte are not used.
            b.skipBytes(3);
            c._setEquipment(b.readInt());
            // A string after the equipment word is read and dropped.
            b.readString();
            int circuitCount = b.readInt();
            // The loop also ends once b.readOk() is false, so the declared count is not relied on
            // by itself.
            for(int i = 0; i < circuitCount && b.readOk(); i++) {
                SOLNOTECScreenLogicCircuit circuit = new SOLNOTECScreenLogicCircuit();
                circuit.Id = b.readInt();
                circuit.Name = b.readString();
                // The byte before Function is read and dropped.
                b.readByte();
                circuit.Function = b.readByte();
                circuit.Interface = b.readByte();
                // Each record ends with 5 bytes, a string and 2 bytes, none of which are kept.
                b.skipBytes(5);
                b.skipString();
                b.skipBytes(2);
                c.Circuits.Add(circuit);
            }
            return c;
        }

        public override string ToString()
        {
            return string.Format("{0} C:{1} Min:{2}.{3} Max:{4}.{5} Eq:{6} Crts:", ControllerId, isCelsius ? "Y" : "N", Min[0], Min[1], Max[0], Max[1], Equipment) + string.Join(", ", Circuits.Select(c => c.ToString()).ToArray());
        }
    }

    /// <summary>
    /// A heater: Status is the text shown while its body heats.
    /// </summary>
    public class SOLNOTECScreenLogicHeater
    {
        readonly string _status;

        public SOLNOTECScreenLogicHeater(string status) { _status = status; }

        public string Status { get { return _status; } }
    }
}
