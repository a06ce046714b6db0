/*
 * Turns the existence of one file into an on/off signal. Start checks once on the calling thread
 * and then every second on a timer. onChanged fires only when the file's existence differs from
 * the last reported state. Checks run under a lock, so overlapping timer ticks cannot report the
 * same change twice. An error while checking goes to onException, and the next tick tries again.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while its file exists; once started it reports the first state, then each change.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        const int pollMilliseconds = 1000;
        readonly string _folder;
        readonly string _name;
        readonly object _lock = new object();
        Timer _timer = null;
        /// <summary>
        /// Null means nothing has been reported yet, so the first check always reports, whether the
        /// file exists or not.
        /// </summary>
        bool? _reported = null;

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public bool isSet { get { return SOLNOTECFile.Exists(_folder, _name); } }

        public void Start()
        {
            // The first check runs synchronously, so the first state has been reported before
            // Start returns.
            _check(null);
            _timer = new Timer(_check, null, pollMilliseconds, pollMilliseconds);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }

        void _check(object state)
        {
            try {
                lock(_lock) {
                    bool set = isSet;
                    if(_reported == set) { return; }
                    _reported = set;
                    // onChanged runs inside the lock, so a handler that blocks also holds up the
                    // checks that follow.
                    onChanged?.Invoke(set);
                }
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECFileFlag " + _name, e);
            }
        }
    }
}
