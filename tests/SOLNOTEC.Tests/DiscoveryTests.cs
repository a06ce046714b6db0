/*
 * Checks SOLNOTECScreenLogic.Discover against two servers on separate loopback addresses. The
 * results are sorted by address and compared through their ToString form of name, address and
 * port. After both servers are disposed, a second discovery over the same targets must find
 * nothing.
 */
using ScreenLogicController;
using SOLNOTEC.Devices;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection("controller")]
    public class DiscoveryTests
    {
        [Fact]
        public void Discover_finds_each_controller_asked_and_nothing_else()
        {
            // Discovery broadcasts on every interface, so it runs only where loopback is the only one.
            Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "run the tests in a network namespace with only lo up (README)");
            var targets = new[] { "127.0.0.1", "127.0.0.2" };
            using (var first = new ScreenLogicServer(ControllerTests.setup(), 0))
            using (var second = new ScreenLogicServer(ControllerTests.setup("{ \"name\": \"Second\" }"), 0, "127.0.0.2"))
            {
                var found = SOLNOTECScreenLogic.Discover(1, targets).OrderBy(f => f.Address).ToList();
                // The first name is pool.json's, while the second server's setup renames it to
                // Second.
                Assert.Equal(new[] { "N:Pentair: 12-34-56 IP:127.0.0.1 P:" + first.Port, "N:Second IP:127.0.0.2 P:" + second.Port },
                    found.Select(f => f.ToString()));
            }
            Assert.Empty(SOLNOTECScreenLogic.Discover(1, targets));
        }
    }
}
