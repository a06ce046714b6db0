/*
 * Keeps a debug on/off state for one driver. The state starts from the atStart choice and then
 * follows two watched flag files, one named for the assembly and one shared. Start must be called
 * to create and start the flags. Their change callbacks recompute the state, print a console line
 * when it flips, start the logger when it turns on, and report the new state through onChanged.
 * Dispose stops both flags and the logger.
 */
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        SOLNOTECLogger _logger = new SOLNOTECLogger();
        bool _on = false;
        Assembly _assembly = null;
        string _module = string.Empty;
        bool _atStart = false;
        string _driverVersion = "sim";
        SOLNOTECFileFlag _driverFlag = null;
        SOLNOTECFileFlag _sharedFlag = null;

        /// <summary>
        /// Called only when the computed state differs from the current one.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;       // From the file flags
        public Action<string> onConsole;

        /// <summary>
        /// With atStart true the switch is on from construction and stays on, because _onChanged
        /// ORs atStart into the result.
        /// </summary>
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            _assembly = assembly;
            _module = module;
            _atStart = atStart;
            _on = atStart;
            if(isOn) {
                _start();
            }
        }

        public SOLNOTECLogger Logger { get { return _logger;} }
        void _setLogger(SOLNOTECLogger b) { _logger = b; }
        public bool isOn { get { return _on; } }
        void _setOn(bool b) { _on = b; }
        public string driverVersion { get { return _driverVersion;} }
        void _setDriverVersion(string b) { _driverVersion = b; }

        /**
         * Implementation of IDisposible
         */

        public void
        Dispose()
        {
            onConsole?.Invoke("Dispose");
            _driverFlag?.Dispose();
            _sharedFlag?.Dispose();
            Logger?.Stop();
        }

        public void
        Start()
        {
            string driver = _assembly.GetName().Name;
            _setDriverVersion(SOLNOTECLicenseFiles.driverVersion(_assembly));
            // An assembly with no DriverVersion line in its description resource reports as sim.
            if(driverVersion == string.Empty) {
                _setDriverVersion("sim");
            }
            onConsole?.Invoke("Start DebugSwitch for " + driver);
            if(_atStart) {
                CrestronConsole.PrintLine(_module + ": " + driverVersion + " started");
            }
            // The flags are created here rather than in the constructor, so they stay null until
            // Start. The null checks in _onChanged cover that gap.
            _driverFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cControl, driver);
            _sharedFlag = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cControl, SOLNOTECLicensePaths.cDebugSwitch);
            SOLNOTECFileFlag[] flags = new SOLNOTECFileFlag[] { _driverFlag, _sharedFlag };
            foreach(SOLNOTECFileFlag f in flags) {
                f.onException = _onException;
                f.onChanged = _onChanged;
                f.Start();
            }
        }

        public void
        Log(string message)
        {
            Logger.Log(message);
        }

        /**
         * Private methods
         */

        void
        _onChanged()
        {
            onConsole?.Invoke("SOLNOTECDebugSwitch._onChanged");
            // The switch is on when atStart is true or either flag file is set. A flag not yet
            // created counts as unset.
            bool flagSet = _atStart || (_driverFlag?.isSet ?? false) || (_sharedFlag?.isSet ?? false);
            // An unchanged state returns early, so notifications from both flags give one line and
            // one callback per real change.
            if(flagSet == isOn) { return; }
            CrestronConsole.PrintLine(_module + ": " + driverVersion + " has turned to " + (flagSet ? "ON" : "OFF"));
            _setOn(flagSet);
            // Turning off does not stop the logger; only Dispose does.
            if(flagSet) {
                _start();
            }
            onChanged?.Invoke(flagSet);
        }

        void
        _start()
        {
            Logger.Start();
            // An existing display handler is kept, so starting again does not replace it.
            if(Logger.displayMessage == null) {
                Logger.displayMessage = _onMessage;
            }
        }

        /**
         * Call backs
         */

        void
        _onException(string m, Exception e)
        {
            onException?.Invoke(m, e);
        }

        /// <summary>
        /// The value passed in is ignored, and the state is recomputed from both flags.
        /// </summary>
        void
        _onChanged(bool flagSet)
        {
            _onChanged();
        }

        void
        _onMessage(string message)
        {
            CrestronConsole.PrintLine(_module + ": " + message);
        }
    }
}
