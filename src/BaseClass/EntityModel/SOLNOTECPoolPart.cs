/*
 * Defines the data behind the pool part API. A part has a type, a string property map and an
 * ordered list of values. Each value fixes its name, kind, render hint, parent name and settable
 * flag when it is made; its reading (number, boolean or text), units, range and choices stay
 * writable. Kind decides which of number, boolean or text is read, and which setter callback a
 * change from the host goes through. Those callbacks belong to whoever builds the value, and
 * nothing here updates the stored reading when they are called.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>
    /// Decides which of number, boolean or text holds the reading, and which of onSetOn,
    /// onSetNumber or onSetText receives a change.
    /// </summary>
    public enum SOLNOTECPoolValueKind { OnOff, Number, Text }

    public enum SOLNOTECPoolPartRenderHint { OnOff, SetpointTarget, SetpointActual, Status, Slider }

    public enum SOLNOTECPoolPartPartType { FilterPump, Heater, Light, Feature, PoolLights, AirTemperature, Setpoint, Sensor }

    /// <summary>
    /// Defaults to min 0, max 0 and step 1; nothing here checks that min is at most max or that
    /// step is positive.
    /// </summary>
    public class SOLNOTECRange
    {
        double _min = 0;
        double _max = 0;
        double _step = 1;

        public double min { get => _min; set => _min = value; }
        public double max { get => _max; set => _max = value; }
        public double step { get => _step; set => _step = value; }
    }

    // This api shows one part of a pool controller as a list of values, each read-only or settable
    [SOLNOTECApi("poolPart")]
    public class SOLNOTECPoolPart
    {
        SOLNOTECPoolPartPartType _type = SOLNOTECPoolPartPartType.Feature;
        /// <summary>
        /// The list has no setter, so callers change it in place, and values keep the order of
        /// their addValue calls.
        /// </summary>
        readonly List<SOLNOTECPoolPartValue> _values = new List<SOLNOTECPoolPartValue>();
        readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public SOLNOTECPoolPartPartType type { get => _type; set => _type = value; }
        public List<SOLNOTECPoolPartValue> values { get => _values; }
        public Dictionary<string, string> properties { get => _properties; }

        /// <summary>Adds a value; parentName names the value it is shown under, null for none.</summary>
        public SOLNOTECPoolPartValue addValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint hint, string parentName, bool settable)
        {
            // Duplicate names are not rejected; a lookup by name such as the host's FirstOrDefault
            // gets the first one added.
            SOLNOTECPoolPartValue value = new SOLNOTECPoolPartValue(name, kind, hint, parentName, settable);
            values.Add(value);
            return value;
        }
    }

    /// <summary>One value of a pool part; the setter for its kind is called when the host changes it.</summary>
    public class SOLNOTECPoolPartValue
    {
        readonly string _name;
        readonly SOLNOTECPoolValueKind _kind;
        readonly SOLNOTECPoolPartRenderHint _hint;
        readonly string _parentName;
        readonly bool _settable;
        double _number = 0;
        bool _boolean = false;
        string _text = string.Empty;
        string _units = string.Empty;
        /// <summary>
        /// Stays null until assigned, so readers must allow for a value without a range.
        /// </summary>
        SOLNOTECRange _range = null;
        List<string> _available = new List<string>();

        /// <summary>
        /// Public fields that stay null until assigned; callers invoke them with ?. so an unset
        /// handler is skipped.
        /// </summary>
        public Action<bool> onSetOn;
        public Action<double> onSetNumber;
        public Action<string> onSetText;

        public SOLNOTECPoolPartValue(string name, SOLNOTECPoolValueKind kind, SOLNOTECPoolPartRenderHint hint, string parentName, bool settable)
        {
            _name = name;
            _kind = kind;
            _hint = hint;
            // Stored as given; nothing checks that a value with this name exists in the same part.
            _parentName = parentName;
            _settable = settable;
        }

        public string name { get => _name; }
        public SOLNOTECPoolValueKind kind { get => _kind; }
        public SOLNOTECPoolPartRenderHint hint { get => _hint; }
        public string parentName { get => _parentName; }
        public bool settable { get => _settable; }
        public double number { get => _number; set => _number = value; }
        public bool boolean { get => _boolean; set => _boolean = value; }
        public string text { get => _text; set => _text = value; }
        public string units { get => _units; set => _units = value; }
        public SOLNOTECRange range { get => _range; set => _range = value; }
        public List<string> available { get => _available; set => _available = value; }
    }
}
