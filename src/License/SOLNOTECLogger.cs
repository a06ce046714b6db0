using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Debug logger: while started, each logged message reaches displayMessage.
    /// </summary>
    public class SOLNOTECLogger
    {
        volatile bool _started = false;

        public Action<string> displayMessage;

        public void Start()
        {
            _started = true;
        }

        public void Stop()
        {
            _started = false;
        }

        public void Log(string message)
        {
            if(_started) { displayMessage?.Invoke(message); }
        }
    }
}
