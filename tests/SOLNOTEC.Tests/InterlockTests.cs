/*
 * Serves as owner of an interlocked button list and records each on or off change the list reports
 * back, so the test can check the current selection and the order of notifications.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using System.Collections.Generic;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class InterlockTests : ICPLLCOwner
    {
        readonly List<string> changes = new List<string>();

        void ICPLLCOwner.buttonChanged(string label, bool on)
        {
            changes.Add(label + (on ? " on" : " off"));
        }

        [Fact]
        public void setMode_keeps_one_button_on()
        {
            var list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { Name = "Scenes" }, "Scene", 10);
            list.setMode("Scene 3");
            Assert.Equal("Scene 3", list.Current);
            list.setMode("Scene 5");
            // A number past the ten buttons is expected to change nothing and report nothing.
            list.setMode("Scene 11");
            Assert.Equal("Scene 5", list.Current);
            Assert.Equal(new[] { "Scene 3 on", "Scene 3 off", "Scene 5 on" }, changes);
        }
    }
}
