namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The owner that the host hands to a device's button lists; it is told of each button that turns on or off.
    /// </summary>
    public interface ICPLLCOwner
    {
        void buttonChanged(string label, bool on);
    }
}
