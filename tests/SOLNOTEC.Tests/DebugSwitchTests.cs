/*
 * Tests SOLNOTECDebugSwitch and SOLNOTECHomeVersion. The switch follows flag files in the licence
 * control folder, reports each change through onChanged, and prefixes its log lines with its name.
 * The home version is read through the showenv console command, which the SIMPLSHARP_CONSOLE
 * variable points at a temporary folder here.
 */
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection("files")]
    public class DebugSwitchTests
    {
        [Fact]
        public void A_flag_file_turns_debug_logging_on_and_its_removal_off()
        {
            // Console output is captured so the log lines can be checked after the switch is
            // disposed.
            var console = new StringWriter();
            var output = Console.Out;
            Console.SetOut(console);
            SOLNOTECLicenseFiles.ensureDirs();
            var changes = new List<bool>();
            using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECScreenLogic).Assembly, "Pool", false))
            {
                debug.onChanged = on => changes.Add(on);
                debug.Start();
                Assert.Equal("1.0.0", debug.driverVersion);
                Assert.False(debug.isOn);
                // Both flag names must each turn logging on while the file exists and off once it
                // is deleted, which yields on, off, on, off in changes.
                foreach (var flag in new[] { "SOLNOTEC", SOLNOTECLicensePaths.cDebugSwitch })
                {
                    var path = Path.Combine(SOLNOTECLicensePaths.cControl, flag);
                    File.WriteAllText(path, "");
                    Assert.True(ControllerTests.waitFor(() => debug.isOn), flag);
                    debug.Log("hello " + flag);
                    File.Delete(path);
                    Assert.True(ControllerTests.waitFor(() => !debug.isOn), flag);
                }
            }
            Console.SetOut(output);
            Assert.Equal(new[] { true, false, true, false }, changes);
            Assert.Contains("Pool: 1.0.0 has turned to ON", console.ToString());
            Assert.Contains("Pool: hello SOLNOTEC", console.ToString());
            Assert.Contains("Pool: hello DebugSwitch", console.ToString());
        }

        [Fact]
        public void Started_with_atStart_it_stays_on()
        {
            using (var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECScreenLogic).Assembly, "Pool", true))
            {
                debug.Start();
                // After a second and a half with no flag file written, a switch started with
                // atStart must still be on.
                System.Threading.Thread.Sleep(1500);
                Assert.True(debug.isOn);
            }
        }

        static object call(Type homeVersion, string method, params object[] arguments)
        {
            return homeVersion.GetMethod(method).Invoke(null, arguments);
        }

        [Fact]
        public void Firmware_version_comes_from_showenv_after_at_most_three_tries()
        {
            // Each case loads the library afresh, since the version is cached for the process.
            Func<Type> fresh = () => new AssemblyLoadContext(null, true)
                .LoadFromAssemblyPath(typeof(SOLNOTECHomeVersion).Assembly.Location).GetType(typeof(SOLNOTECHomeVersion).FullName);
            var folder = Directory.CreateTempSubdirectory().FullName;
            // The folder starts empty, so showenv gets no answer.
            Environment.SetEnvironmentVariable("SIMPLSHARP_CONSOLE", folder);

            var unanswered = fresh();
            foreach (var attempt in new[] { 1, 2, 3 })
                Assert.True((bool)call(unanswered, "atLeast", 4, 0, true));
            File.WriteAllText(Path.Combine(folder, "showenv"), "Processor\r\nhome XYZ - 4.1.12\r\n");
            // Once showenv has an answer, the already loaded copy still gives an empty version,
            // since it stopped asking after three tries.
            Assert.Equal("", call(unanswered, "version"));

            var answered = fresh();
            Assert.Equal("XYZ", call(answered, "version"));
            // From "home XYZ - 4.1.12", 4.1 is at least 4.0 but below 4.2, so the defaults passed
            // are overridden both ways.
            Assert.True((bool)call(answered, "atLeast", 4, 0, false));
            Assert.False((bool)call(answered, "atLeast", 4, 2, true));
        }
    }
}
