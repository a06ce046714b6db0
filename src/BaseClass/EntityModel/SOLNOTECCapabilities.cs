namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>The APIs a device offers; null where the device has none.</summary>
    public class SOLNOTECCapabilities
    {
        SOLNOTECPoolController _poolController = null;
        SOLNOTECPoolPart _poolPart = null;

        public SOLNOTECPoolController poolController { get => _poolController; set => _poolController = value; }
        public SOLNOTECPoolPart poolPart { get => _poolPart; set => _poolPart = value; }
    }
}
