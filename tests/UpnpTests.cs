/*
 * Drives UpnpGateway against a loopback stub router: it finds the gateway through the static
 * Discovery endpoint, opens and renews a port mapping, reads the external address, then closes it.
 * It also checks that closing twice reports the router's fault and that an unanswered discovery
 * returns null.
 */
using System.Net;
using Stubs;
using Xunit;

namespace JalsaNex.Tests
{
    public class UpnpTests
    {
        [Fact]
        public void OpensRenewsAndClosesTheServerPort()
        {
            using (var router = new Router(HttpService.FreePort(), HttpService.FreePort()))
            {
                UpnpGateway.Discovery = router.Discovery;
                // Find reads the static Discovery endpoint, so the assignment above must come
                // first.
                var gateway = UpnpGateway.Find(IPAddress.Loopback, 3000);
                Assert.Equal("Loopback Router", gateway.Model);
                gateway.Open(26001, IPAddress.Loopback, 3600);
                // Opening the same port again keeps a single mapping, but the stub counts a second
                // lease, so a repeated Open acts as a renewal.
                gateway.Open(26001, IPAddress.Loopback, 3600);
                Assert.Equal("127.0.0.1", router.Mappings[26001]);
                Assert.Equal(2, router.Leases);
                Assert.Equal(IPAddress.Parse("198.51.100.20"), gateway.ExternalAddress());
                gateway.Close(26001);
                Assert.Empty(router.Mappings);

                // The mapping is already gone, so the router's fault comes back as a UpnpException
                // whose message carries the fault name.
                var fault = Assert.Throws<UpnpException>(() => gateway.Close(26001));
                Assert.Contains("NoSuchEntryInArray", fault.Message);
            }
        }

        [Fact]
        public void NoAnswerFindsNothing()
        {
            // Nothing listens on a port that was just freed, so discovery gets no answer and Find
            // returns null instead of throwing.
            UpnpGateway.Discovery = new IPEndPoint(IPAddress.Loopback, HttpService.FreePort());
            Assert.Null(UpnpGateway.Find(IPAddress.Loopback, 300));
        }
    }
}
