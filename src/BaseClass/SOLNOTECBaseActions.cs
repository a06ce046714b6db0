using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a driver: the address it talks to, whether it is online, and the callbacks it reports on.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        string _address = string.Empty;
        bool _online = false;

        public Action<string> onConsole;
        public Action<string> onError;
        public Action<string, Exception> onException;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public string Address { get { return _address; } set { _address = value; } }
        public bool isOnline { get { return _online; } set { _online = value; } }

        public virtual void Dispose()
        {
            isOnline = false;
        }
    }
}
