using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of buttons labelled "item 1" to "item N"; each change of a button is told to the configurator.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        protected readonly ICPLLCOwner _configurator;
        protected readonly string[] _labels;
        protected readonly bool[] _on;

        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner configurator, string coverType, int size, string item, int number)
        {
            _configurator = configurator;
            _labels = new string[number];
            _on = new bool[number];
            for(int i = 0; i < number; i++) {
                _labels[i] = item + " " + (i + 1);
            }
        }

        protected void set(int index, bool on)
        {
            if(_on[index] == on) { return; }
            _on[index] = on;
            _configurator?.buttonChanged(_labels[index], on);
        }
    }
}
