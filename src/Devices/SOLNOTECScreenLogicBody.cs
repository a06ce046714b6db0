using System;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Holds one water body as read from a status reply; every field is a raw int from the reply
    /// and left unconverted.
    /// </summary>
    public class SOLNOTECScreenLogicBody
    {
        int _type = 0;
        int _temp = 0;
        int _heatState = 0;
        int _setpoint = 0;
        int _coolSetpoint = 0;
        int _heatMode = 0;
        bool _status = false;

        /// <summary>
        /// Filled field by field through the setters.
        /// </summary>
        public SOLNOTECScreenLogicBody() { }

        public int Type { get { return _type;} set { _type = value; } }
        public int Temperature { get { return _temp; } set { _temp = value; } }
        public int HeatState { get { return _heatState; }  set { _heatState = value; } }
        public int Setpoint { get { return _setpoint; } set { _setpoint = value; } }
        public int CoolSetpoint { get { return _coolSetpoint;} set { _coolSetpoint = value; } }
        public int HeatMode { get { return _heatMode;} set { _heatMode = value; } }
        /// <summary>
        /// Whether the body's circuit is on, as the circuit records of the status reply say.
        /// </summary>
        public bool Status { get { return _status;} set { _status = value; } }
        public bool IsHeating { get { return HeatState != 0; } }
        /// <summary>
        /// The body's circuit: 505 for the pool (type 0), 500 for the spa (type 1).
        /// </summary>
        public int CircuitId { get { return Type == 1 ? 500 : 505; } }
    }
}
