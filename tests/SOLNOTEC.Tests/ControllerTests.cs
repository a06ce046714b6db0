/*
 * Runs the SOLNOTECScreenLogic driver against in-process ScreenLogicServer instances. Each server
 * reads a temporary copy of pool.json with some fields merged in and binds port 0, so the system
 * picks a free port that the test reads back from server.Port. The driver works on its own
 * threads, so every check polls through waitFor instead of asserting at once. Values are looked up
 * by part ID and value name through value(), and start() counts a driver as ready once it is
 * loaded and the CH part's Output reads 50.
 */
using Newtonsoft.Json.Linq;
using ScreenLogicController;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>The driver against the controller stand-in; serial, since each stand-in answers discovery.</summary>
    [Collection("controller")]
    public class ControllerTests
    {
        /// <summary>The path of pool.json with the given fields replaced.</summary>
        internal static string setup(string change = "{}")
        {
            var json = JObject.Parse(File.ReadAllText("pool.json"));
            // With Replace, a given array takes the place of pool.json's whole array instead of
            // being merged item by item. For example, a change naming one circuit leaves exactly
            // that one circuit.
            json.Merge(JObject.Parse(change), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            var path = Path.GetTempFileName();
            File.WriteAllText(path, json.ToString());
            return path;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the time runs out, returning false then.
        /// </summary>
        internal static bool waitFor(Func<bool> condition, int seconds = 5)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                // LINQ's Single throws InvalidOperationException when it finds no match or more
                // than one. That can happen while the tree is still being built, so such a throw
                // counts as not yet.
                try { if (condition()) return true; } catch (InvalidOperationException) { }
                Thread.Sleep(20);
            }
            return false;
        }

        /// <summary>
        /// Searches the controller's own parts and the devices of every pool. Single demands
        /// exactly one part with that ID, and exactly one value with that name inside it.
        /// </summary>
        static SOLNOTECPoolPartValue value(SOLNOTECScreenLogic driver, string id, string name)
        {
            var api = driver.Controller.Capabilities.poolController;
            return api.parts.Concat(api.pools.SelectMany(p => p)).Single(d => d.ID == id)
                .Capabilities.poolPart.values.Single(v => v.name == name);
        }

        static SOLNOTECScreenLogic start(int port)
        {
            var driver = new SOLNOTECScreenLogic();
            driver.Start("127.0.0.1", port);
            // Waits for the chlorinator output as well as isLoaded, so that the values a test
            // reads are already filled in.
            Assert.True(waitFor(() => driver.isLoaded && value(driver, "CH", "Output").number == 50));
            return driver;
        }

        [Fact]
        public void Login_composes_the_tree_from_config_and_status()
        {
            using (var server = new ScreenLogicServer(setup(), 0))
            {
                var driver = new SOLNOTECScreenLogic();
                var adds = 0;
                driver.onAdd = device => adds++;
                driver.Start("127.0.0.1", server.Port);
                Assert.True(waitFor(() => driver.isLoaded && value(driver, "CH", "Output").number == 50));
                var api = driver.Controller.Capabilities.poolController;
                Assert.Equal(new[] { "Pool", "Spa" }, api.pools.Select(p => p.Name));
                Assert.Equal(new[] { "Spa Pump", "Spa Heater" }, api.pools[1].Select(d => d.Name));
                // Circuit parts take their IDs from the circuit ids with a C in front, as the one
                // circuit with id 505 becomes C505 in the next test.
                Assert.Equal(new[] { "C500", "C505", "C501", "C502", "Light", "T", "CH", "K" }, api.parts.Select(p => p.ID));
                Assert.Equal(102, value(driver, "H1", "Target").number);
                // H0's target range is body 0's min and max, while the Config text lists the
                // limits of both bodies.
                Assert.Equal(new[] { 40d, 104d }, new[] { value(driver, "H0", "Target").range.min, value(driver, "H0", "Target").range.max });
                Assert.Equal("Solar", value(driver, "H0", "Status").text);
                Assert.Equal("Blue", value(driver, "Light", "Slider").text);
                Assert.Equal(71, value(driver, "T", "Status").number);
                Assert.Equal(3200, value(driver, "CH", "Salt").number);
                Assert.Equal(7.5, value(driver, "K", "pH").number);
                Assert.Contains("Min:40.50 Max:104.104", driver.Config.ToString());
                // One onAdd for the whole composed tree, not one per part.
                Assert.Equal(1, adds);
                driver.Dispose();
            }
        }

        [Fact]
        public void Lights_part_only_where_there_are_lights()
        {
            // The circuits array replaces pool.json's list with this single circuit, so the
            // expected parts hold no Light part, only C505 and the T, CH and K parts.
            using (var server = new ScreenLogicServer(setup(@"{ ""equipment"": 32773, ""circuits"": [
                { ""id"": 505, ""name"": ""Pool"", ""function"": 2, ""interface"": 0, ""on"": true } ] }"), 0))
            {
                var driver = start(server.Port);
                Assert.Equal(new[] { "C505", "T", "CH", "K" }, driver.Controller.Capabilities.poolController.parts.Select(p => p.ID));
                driver.Dispose();
            }
        }

        [Theory]
        [InlineData(32781)]         // solar
        [InlineData(32782)]         // heat pump
        public void Every_control_reaches_the_controller_and_comes_back(int equipment)
        {
            using (var server = new ScreenLogicServer(setup("{ \"equipment\": " + equipment + " }"), 0))
            {
                var driver = start(server.Port);
                // 32781 has bit 0 set and 32782 does not, so hasSolar must be true for the first
                // case and false for the second.
                Assert.Equal((equipment & 1) != 0, driver.Config.hasSolar);
                foreach (var id in new[] { "C502", "B0", "Light" })
                    foreach (var on in new[] { true, false, true })
                    {
                        value(driver, id, "On/Off").onSetOn(on);
                        Assert.True(waitFor(() => value(driver, id, "On/Off").boolean == on), id + " " + on);
                    }
                foreach (var id in new[] { "H0", "H1" })
                {
                    value(driver, id, "Target").onSetNumber(90);
                    Assert.True(waitFor(() => value(driver, id, "Target").number == 90), id);
                }
                foreach (var id in new[] { "H1", "Light" })
                    foreach (var text in value(driver, id, "Slider").available)
                    {
                        value(driver, id, "Slider").onSetText(text);
                        Assert.True(waitFor(() => value(driver, id, "Slider").text == text), id + " " + text);
                    }
                value(driver, "CH", "Output").onSetNumber(75);
                Assert.True(waitFor(() => value(driver, "CH", "Output").number == 75));
                Assert.Equal(10, driver.Chlorinator.Spa);
                driver.Dispose();
            }
        }

        [Fact]
        public void Refused_login_reports_and_composes_nothing()
        {
            // The server answers login with code 13 instead of code + 1 whenever its password is
            // not empty.
            using (var server = new ScreenLogicServer(setup("{ \"password\": \"secret\" }"), 0))
            {
                var driver = new SOLNOTECScreenLogic();
                int invalid = 0, errors = 0, adds = 0;
                driver.onInvalidLogin = () => invalid++;
                driver.onError = message => errors++;
                driver.onAdd = device => adds++;
                driver.Start("127.0.0.1", server.Port);
                Assert.True(waitFor(() => invalid == 1 && errors == 1));
                // The extra half second lets a late onAdd show up before the count is checked.
                Thread.Sleep(500);
                Assert.Equal(0, adds);
                Assert.False(driver.isLoaded);
                driver.Dispose();
            }
        }

        [Fact]
        public void Nothing_listening_is_an_invalid_address()
        {
            // Binding port 0 and stopping at once yields a port that, in all likelihood, nothing
            // listens on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var driver = new SOLNOTECScreenLogic();
            var invalid = 0;
            driver.onInvalidIP = () => invalid++;
            driver.Start("127.0.0.1", port);
            Assert.True(waitFor(() => invalid > 0));
            driver.Dispose();
        }

        [Fact]
        public void A_dropped_connection_comes_back_with_the_same_tree()
        {
            // The same setup file and port are used again below, so the second server starts from
            // pool.json's state and the driver can reconnect to the address it already knows.
            var path = setup();
            var server = new ScreenLogicServer(path, 0);
            var port = server.Port;
            var driver = start(port);
            var updates = 0;
            driver.onUpdate = device => updates++;
            var before = driver.Controller.Capabilities.poolController.parts.ToArray();
            var values = before.Sum(p => p.Capabilities.poolPart.values.Count);
            server.Dispose();
            // Losing the connection must cost exactly one update, the one that marks the
            // controller unavailable.
            Assert.True(waitFor(() => !driver.Controller.isAvailable && updates == 1));
            using (server = new ScreenLogicServer(path, port))
            {
                // Reconnecting may take a full reconnect interval, so the wait is that long plus
                // five seconds.
                Assert.True(waitFor(() => driver.Controller.isAvailable && updates == 2, SOLNOTECScreenLogic.reconnectSeconds + 5));
                var after = driver.Controller.Capabilities.poolController.parts;
                // The reconnected tree must hold the same parts with the same number of values,
                // not a second copy.
                Assert.Equal(before, after);
                Assert.True(after.All(p => p.isAvailable));
                Assert.Equal(values, after.Sum(p => p.Capabilities.poolPart.values.Count));
                // 82 comes from pool.json, read afresh by the new server.
                Assert.Equal(82, value(driver, "H0", "Target").number);
                driver.Dispose();
            }
        }

        [Fact]
        public void An_unanswered_ping_makes_the_tree_unavailable_until_the_pong()
        {
            using (var server = new ScreenLogicServer(setup(), 0))
            {
                var driver = start(server.Port);
                // While paused, the server reads requests but holds their answers, so the driver's
                // periodic ping goes unanswered. After the refresh interval plus the answer
                // timeout the tree must turn unavailable, and must come back once the held answer
                // goes out.
                server.paused = true;
                Assert.True(waitFor(() => !driver.Controller.isAvailable,
                    SOLNOTECScreenLogic.refreshSeconds + SOLNOTECScreenLogic.answerSeconds + 5));
                server.paused = false;
                Assert.True(waitFor(() => driver.Controller.isAvailable));
                driver.Dispose();
            }
        }
    }
}
