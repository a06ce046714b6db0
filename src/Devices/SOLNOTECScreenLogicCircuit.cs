/*
 * Holds one circuit from the controller configuration, filled field by field by the config parser.
 * Its kind is derived from the Function and Interface codes.
 */
namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicCircuit
    {
        int _id = 0;
        string _name = string.Empty;
        int _function = 0;
        int _interface = 0;

        public SOLNOTECScreenLogicCircuit() { }

        public int Id { get { return _id;} set { _id = value; } }
        public string Name { get { return _name;} set { _name = value; } }
        public int Function { get { return _function;} set { _function = value; } }
        public int Interface { get { return _interface;} set { _interface = value; } }

        public bool isBody { get { return Function == 1 || Function == 2; } }
        /// <summary>
        /// Functions 7 to 12 and 16 to 18 count as lights. Every code that isColor accepts falls
        /// inside these ranges.
        /// </summary>
        public bool isLight { get { return (Function >= 7 && Function <= 12) || (Function >= 16 && Function <= 18); } }
        public bool isColor { get { return Function == 9 || Function == 10 || Function == 12 || Function == 16 || Function == 17; } }
        /// <summary>
        /// Interface values below 5 count as shown, and 5 and up are hidden.
        /// </summary>
        public bool isShown { get { return Interface < 5; } }
    }
}
