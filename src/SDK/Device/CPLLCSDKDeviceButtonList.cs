/*
 * Keeps a device's button list together with the owner and device it was built for. The
 * constructor stores both, then builds the list through the overridable newList. By default
 * newList makes a plain button list from the owner, the device's cover type and the given item
 * label and count.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's list of buttons; the list itself is built through newList, so a subclass picks its kind.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        readonly ICPLLCOwner _owner;
        readonly SOLNOTECListButtonsDevice _device;
        protected CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            // This runs last because the default newList reads the owner and device back through
            // configurator() and device(). An override also runs here, before any subclass
            // constructor body has set that subclass's own fields.
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(configurator(), device().coverType, 100, item, number);
        }

        public SOLNOTECBaseDevice entity() { return _device; }

        public ICPLLCOwner configurator() { return _owner; }

        public SOLNOTECListButtonsDevice device() { return _device; }
    }
}
