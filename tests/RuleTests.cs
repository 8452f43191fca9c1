using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AddressFiltering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddressFiltering.Tests
{
    // The rules that the jobs rest on, where a job's own test would not see a fault.
    public class RuleTests
    {
        [Fact]
        public void NetstatParsingKeepsListeningRelayPortsOnly()
        {
            var output = "  TCP    [::]:6801    [::]:0    LISTENING    12\r\n" +
                         "  TCP    0.0.0.0:2222    10.0.0.2:5000    SYN_SENT    13\n" +
                         "  TCP    0.0.0.0:2222    0.0.0.0:0    LISTENING\n" +
                         "  UDP    0.0.0.0:6811    *:*    14\n" +
                         "  UDP    0.0.0.0:68110    *:*    15\n";
            var lines = NetworkReport.ParseNetstatLines(output, pid => pid == 14 ? throw new InvalidOperationException() : "p" + pid);
            Assert.Equal(new[] { "TCP [::]:6801 held by p12 (PID 12)", "UDP 0.0.0.0:6811 held by (process unknown) (PID 14)" }, lines);
        }

        [Fact]
        public void DiscoveryPacketsRejectOtherKinds()
        {
            var request = DiscoveryPacket.BuildPortRequest(6801);
            Assert.Equal(new byte[] { 0x1A, 0x91 }, request.Skip(10).Take(2));
            Assert.True(DiscoveryPacket.HasMagicPrefix(request));
            Assert.False(DiscoveryPacket.TryParseReply(request.Take(17).ToArray(), out _));
            var status = DiscoveryPacket.BuildStatusPacket(false).Concat(NetworkDiscovery.ProbePayload).ToArray();
            Assert.False(DiscoveryPacket.TryParseReply(status, out _));
            var zero = (byte[])request.Clone();
            zero[10] = zero[11] = 0;
            Assert.False(DiscoveryPacket.TryParseReply(zero, out _));
            Assert.Throws<ArgumentException>(() => DiscoveryPacket.BuildPortRequest(65536));
        }

        [Fact]
        public void HostRuleRefusesPublicAndIpv6Peers()
        {
            Assert.True(HostRule.Allows(IPAddress.IPv6Loopback));
            Assert.True(HostRule.Allows(IPAddress.Parse("172.20.1.1")));
            Assert.False(HostRule.Allows(IPAddress.Parse("fe80::1")));
            Assert.False(HostRule.Allows(IPAddress.Parse("193.168.1.1")));
        }

        [Fact]
        public void RelayWithoutUdpPortStartsOnTcpAlone()
        {
            using (var relay = RelayListener.StartRelay(IPAddress.Loopback, IPAddress.Loopback, IPAddress.Loopback, 0, -1, 9, 9, a => true, null))
                Assert.Equal(-1, relay.LocalUdpPort());
        }

        [Fact]
        public void SocketErrorsAreDescribedByKind()
        {
            var message = NetworkReport.DescribeSocketError(new SocketException((int)SocketError.AddressAlreadyInUse), "TCP", IPAddress.Loopback, 6801);
            Assert.Contains("127.0.0.1:6801", message);
            Assert.Contains(App.Text.StringTable.GetText382(), message);
        }
    }
}
