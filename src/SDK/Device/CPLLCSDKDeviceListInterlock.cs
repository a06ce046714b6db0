/*
 * Builds a button-list device whose list is an interlock list, and passes the current-value query
 * and mode changes through to that list, logging each request to the console when a handler is
 * attached.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.SimplSharp;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"newList ==> DEVICE:{entity().Name}, ITEM:{item} NUMBER:{number}");
            // The device's cover type is handed to the list.
            return new CPLLCSDKExtensionUIListInterlock(configurator(), device().coverType, 100, item, number);
        }

        public string Current
        {
            // Returns an empty string, not null, when no interlock list exists.
            get { return (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty; }
        }

        public void setMode(string mode)
        {
            // The log line is written even when there is no list, in which case the call does
            // nothing.
            onConsole?.Invoke("setMode ==> DEVICE:" + entity().Name + " MODE:" + mode);
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
