// Example host: dotnet run -- ADDRESS PORT, or dotnet run -- discover [ADDRESS ...]
// Prints the pool controller's device tree, then reads lines "ID VALUE-NAME NEW-VALUE"; "quit" ends it.
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using System;
using System.Linq;

namespace ScreenLogicHost
{
    /// <summary>
    /// Parses the command line into an address and port, starts the driver with callbacks that
    /// print to the console, then turns each input line into a call on a settable value's setter
    /// until end of input or "quit".
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var driver = new SOLNOTECScreenLogic();
            var debug = new SOLNOTECDebugSwitch(typeof(SOLNOTECScreenLogic).Assembly, "ScreenLogicHost", false);
            debug.Start();
            // Driver console lines reach debug.Log only while debug.isOn is true, and the check
            // runs on every line, so the switch can change while the host runs.
            driver.setConsole(line => { if (debug.isOn) debug.Log(line); });

            string address;
            int port;
            if (args.Length > 0 && args[0] == "discover")
            {
                // Only the first controller that Discover returns is used; any arguments after
                // "discover" are passed on to it as addresses.
                var found = SOLNOTECScreenLogic.Discover(2, args.Skip(1)).FirstOrDefault();
                if (found == null)
                {
                    Console.WriteLine("No controller found");
                    return 1;
                }
                Console.WriteLine("Found {0}", found);
                driver.Name = found.Name;
                address = found.Address;
                port = found.Port;
            }
            else if (args.Length == 2 && int.TryParse(args[1], out port))
                address = args[0];
            else
            {
                // Reached for any argument count other than two without "discover", or when the
                // port is not an integer; exit code 2 keeps this apart from 1 for a discovery that
                // found nothing.
                Console.Error.WriteLine("usage: ScreenLogicHost ADDRESS PORT | discover [ADDRESS ...]");
                return 2;
            }

            // The callbacks are set before Start because Start begins connecting, and the driver
            // may report from its own threads. Adds and updates both reprint the whole tree.
            driver.onAdd = print;
            driver.onUpdate = print;
            driver.onError = message => Console.WriteLine("Error: " + message);
            driver.onException = (message, ex) => Console.WriteLine("Exception: {0}: {1}", message, ex.Message);
            driver.onInvalidIP = () => Console.WriteLine("Invalid IP: nothing answers at {0}:{1}", address, port);
            driver.onInvalidLogin = () => Console.WriteLine("Invalid login");
            driver.Start(address, port);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // The split makes at most three parts, so the new value may contain spaces: "5
                // Name Deep End" gives "5", "Name", "Deep End".
                var words = line.Trim().Split(new[] { ' ' }, 3);
                // This is null when there are fewer than three words or no controller yet.
                // Otherwise it searches every device from devices() whose ID matches and which has
                // a pool part, and takes the first settable value with that name.
                var value = words.Length < 3 || driver.Controller == null ? null : devices(driver.Controller)
                    .Where(d => d.ID == words[0] && d.Capabilities.poolPart != null)
                    .SelectMany(d => d.Capabilities.poolPart.values)
                    .FirstOrDefault(v => v.name == words[1] && v.settable);
                // For an OnOff value, only "On", "on" or "1" mean on, and any other word means
                // off. The ?. calls mean that a value with no setter attached ignores the line.
                if (value == null)
                    Console.WriteLine("No settable value: " + line);
                else if (value.kind == SOLNOTECPoolValueKind.OnOff)
                    value.onSetOn?.Invoke(words[2] == "On" || words[2] == "on" || words[2] == "1");
                else if (value.kind == SOLNOTECPoolValueKind.Number)
                    value.onSetNumber?.Invoke(double.Parse(words[2]));
                else
                    value.onSetText?.Invoke(words[2]);
            }
            driver.Dispose();
            debug.Dispose();
            return 0;
        }

        /// <summary>
        /// Flattens the tree: the controller, then each pool, then the devices each pool holds,
        /// then the other parts. With pool P0 holding a pump and a heater and two parts, the result
        /// is controller, P0, pump, heater, part, part. The controller must carry the pool
        /// controller API.
        /// </summary>
        static SOLNOTECBaseDevice[] devices(SOLNOTECBaseDevice controller)
        {
            var api = controller.Capabilities.poolController;
            return new[] { controller }.Concat(api.pools).Concat(api.pools.SelectMany(p => p)).Concat(api.parts).ToArray();
        }

        static void print(SOLNOTECBaseDevice controller)
        {
            foreach (var device in devices(controller))
            {
                // Devices without a pool part, such as the controller and the pools, print no
                // values. A Number value named Temp with 84 and units "F" prints as "Temp=84F".
                var values = device.Capabilities.poolPart?.values.Select(v => string.Format("{0}={1}{2}", v.name,
                    v.kind == SOLNOTECPoolValueKind.OnOff ? (v.boolean ? "On" : "Off") : v.kind == SOLNOTECPoolValueKind.Number ? v.number.ToString() : v.text,
                    v.units)) ?? Enumerable.Empty<string>();
                Console.WriteLine("{0} \"{1}\" {2} {3}", device.ID, device.Name, device.isAvailable ? "available" : "unavailable", string.Join(" ", values));
            }
            // The blank line separates the reprints, since every add or update prints the whole
            // tree again.
            Console.WriteLine();
        }
    }
}
