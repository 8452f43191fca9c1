using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering {
    /// <summary>
    /// The loopback tests of the relay's Discovery and PortRequest modes.
    /// </summary>
    static partial class ConnectivityTests {
        static async Task TestDiscoveryMode() {
            using (var target = new UdpClient(new IPEndPoint(Local, 0))) {
                var targetPort = ((IPEndPoint)target.Client.LocalEndPoint).Port;
                using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, 9, targetPort, a => IPAddress.IsLoopback(a), s => { }, ViewMode.Discovery)) {
                    // The relay answers the status request itself; the target stays silent.
                    await DiscoveryPacket.SendProbeAsync(StringTable.GetString263(), StringTable.GetString263(), relay.LocalUdpPort());
                    using (var requester = new UdpClient(new IPEndPoint(Local, 0)))
                    using (var answerClient = new UdpClient(new IPEndPoint(Local, 0))) {
                        var answerPort = ((IPEndPoint)answerClient.Client.LocalEndPoint).Port;
                        var request = DiscoveryPacket.BuildPortRequest(answerPort);
                        await requester.SendAsync(request, request.Length, new IPEndPoint(Local, relay.LocalUdpPort()));
                        var probe = await WithTimeout(target.ReceiveAsync());
                        Check(probe.Buffer.SequenceEqual(NetworkDiscovery.ProbePayload), StringTable.GetText785());
                        var answer = Encoding.ASCII.GetBytes(StringTable.GetText445());
                        await target.SendAsync(answer, answer.Length, probe.RemoteEndPoint);
                        var delivered = await WithTimeout(answerClient.ReceiveAsync());
                        Check(delivered.Buffer.SequenceEqual(answer), StringTable.GetText786());
                    }
                }
            }
        }
        static async Task TestPortRequestMode() {
            using (var target = new UdpClient(new IPEndPoint(Local, 0))) {
                var targetPort = ((IPEndPoint)target.Client.LocalEndPoint).Port;
                using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, 9, targetPort, a => IPAddress.IsLoopback(a), s => { }, ViewMode.PortRequest))
                using (var client = new UdpClient(new IPEndPoint(Local, 0))) {
                    var relayEndPoint = new IPEndPoint(Local, relay.LocalUdpPort());
                    // The other datagram goes first, so the target's first datagram shows whether
                    // it was dropped.
                    var other = new byte[] { 1, 2, 3 };
                    await client.SendAsync(other, other.Length, relayEndPoint);
                    await client.SendAsync(NetworkDiscovery.ProbePayload, NetworkDiscovery.ProbePayload.Length, relayEndPoint);
                    var received = await WithTimeout(target.ReceiveAsync());
                    Check(!received.Buffer.SequenceEqual(other), StringTable.GetText788());
                    Check(received.Buffer.SequenceEqual(DiscoveryPacket.BuildPortRequest(((IPEndPoint)client.Client.LocalEndPoint).Port)), StringTable.GetText787());
                }
            }
        }
        public static async Task RunAllAsync() {
            await TestDiscoveryMode();
            await TestPortRequestMode();
        }
    }
}
