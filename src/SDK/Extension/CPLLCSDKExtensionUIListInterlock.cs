using System;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A button list of which at most one button is on.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner configurator, string coverType, int size, string item, int number)
            : base(configurator, coverType, size, item, number)
        {
        }

        /// <summary>The label that is on, else empty.</summary>
        public string Current
        {
            get {
                int index = Array.IndexOf(_on, true);
                return index < 0 ? string.Empty : _labels[index];
            }
        }

        /// <summary>Turns that button on and the others off; an unknown label changes nothing.</summary>
        public void setMode(string label)
        {
            int index = Array.IndexOf(_labels, label);
            if(index < 0) { return; }
            for(int i = 0; i < _labels.Length; i++) {
                if(i != index) { set(i, false); }
            }
            set(index, true);
        }
    }
}
