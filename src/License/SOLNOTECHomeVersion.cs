/*
 * Finds the control system's firmware version by running the showenv console command and matching
 * a home version line. The result is cached for version and atLeast. All reads share one lock, and
 * loading is tried at most three times. After that, a version still not found stays empty.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        static int _major = 0;
        static int _minor = 0;
        static int _attempts = 0;
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        static readonly object _lock = new object();
        static string _version = string.Empty;

        public static string
        version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock(_lock) {
                _loadVersion();
                return _version;
            }
        }

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("SOLNOTECHomeVersion.atLeast {0}.{1}", major, minor));
            lock(_lock) {
                _loadVersion();
                // Until a version is known, the caller's unknown default is returned.
                if(_version == string.Empty) { return unknown; }
                // Version 2.8 satisfies atLeast(2, 5) and atLeast(2, 8) but not atLeast(3, 0).
                return _major > major || (_major == major && _minor >= minor);
            }
        }

        /**
         * Private
         */

        static void
        _loadVersion()
        {
            // Returns at once when a version is cached or three tries are used up, counting tries
            // that threw.
            if(_version != string.Empty || _attempts >= 3) { return; }
            _attempts++;
            onConsole?.Invoke(string.Format("SendControlSystemCommand {0}", _attempts));
            try {
                string response = string.Empty;
                bool success = CrestronConsole.SendControlSystemCommand("showenv", ref response);
                Match match = _match(response);
                onConsole?.Invoke(string.Format("SendControlSystemCommand {0} {1}", success, match.Success));
                if(!match.Success) { return; }
                _major = int.Parse(match.Groups[2].Value);
                _minor = int.Parse(match.Groups[3].Value);
                // A non-empty _version marks the cache as filled. If a parse throws before this
                // line, it stays empty and a later call can retry.
                _version = match.Groups[1].Value;   // Must be last
            } catch(Exception e) {
                onException?.Invoke("SOLNOTECHomeVersion._loadVersion", e);
            }
        }

        static Match
        _match(string response)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion._match");
            Match match = Match.Empty;
            // Mixed case is tried first, then all capitals.
            string[] homeVersion = new string[] { "[Hh]ome", "HOME" };
            foreach(string h in homeVersion) {
                // Group 1 is the word after Home, and groups 2 and 3 are the major and minor parts
                // of the dotted number after the dash. The third part must be present but is not
                // used. A null response is matched as empty.
                match = Regex.Match(response ?? string.Empty, h + "\\s+([^\\s]*)\\s*[-]\\s*([0-9]+)[.]([0-9]+)[.]([0-9]+)");
                if(match.Success) { break; }
            }
            return match;
        }
    }
}
