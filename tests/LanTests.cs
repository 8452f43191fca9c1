using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Text;
using Xunit;
using static AddressFiltering.Tests.Helpers;

namespace AddressFiltering.Tests
{
    // These run inside stubs/lan.sh, which starts the stand-in device and sets DEVICE_ADDRESS and
    // DEVICE_MAC; discovery's broadcast must not leave that LAN.
    public class LanTests
    {
        static readonly string Device = Environment.GetEnvironmentVariable("DEVICE_ADDRESS") ?? throw new InvalidOperationException("Run the tests inside stubs/lan.sh.");
        static readonly string Mac = Environment.GetEnvironmentVariable("DEVICE_MAC").ToUpperInvariant();

        [Fact]
        public void DiscoverySwitchListsTheDeviceWithItsMac()
        {
            Assert.Equal(0, RunProgram(ProgramPath, StringTable.GetString2()));
            var line = Assert.Single(ReadBeside(StringTable.GetText811()));
            Assert.StartsWith(Device + StringTable.GetText375() + Mac, line);
        }

        [Fact]
        public void WindowDiscoversAndProbesTheMac()
        {
            OnWindow(form =>
            {
                form.discoverButton.PerformClick();
                WaitFor(() => form.devicesBox.Items.Count > 0);
                form.devicesBox.SelectedIndex = 0;
                Assert.Equal(Device, form.deviceBox.Text);
                form.probeButton.PerformClick();
                WaitFor(() => form.logBox.Text.Contains(Mac));
            });
        }

        [Fact]
        public void WindowStatusHearsTheDeviceAndTimesOutOnSilence()
        {
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 6811)))
                OnWindow(form =>
                {
                    form.deviceBox.Text = Device;
                    form.statusButton.PerformClick();
                    WaitFor(() => form.logBox.Text.Contains(StringTable.GetText808()));
                    form.deviceBox.Text = "127.0.0.3";
                    form.statusButton.PerformClick();
                    WaitFor(() => form.logBox.Text.Contains(StringTable.GetText702()));
                });
        }

        [Fact]
        public void ReportSwitchNamesTheRelayPortsOfTheRunningProgram()
        {
            OnWindow(form =>
            {
                form.deviceBox.Text = Device;
                form.startButton.PerformClick();
                Assert.NotNull(form.relay);
                var run = Task.Run(() => RunProgram(ProgramPath, StringTable.GetString1()));
                WaitFor(() => run.IsCompleted, 30);
                Assert.Equal(0, run.Result);
                var pid = StringTable.GetText397() + System.Diagnostics.Process.GetCurrentProcess().Id + StringTable.GetText398();
                var lines = ReadBeside(StringTable.GetText810());
                foreach (var port in new[] { "TCP 0.0.0.0:6801 ", "UDP 0.0.0.0:6811 ", "TCP 0.0.0.0:2222 " })
                    Assert.Contains(lines, line => line.StartsWith(port) && line.EndsWith(pid));
            });
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void WindowRelaysToTheDevice(int modeNumber)
        {
            var mode = (ViewMode)modeNumber;
            OnWindow(form =>
            {
                form.deviceBox.Text = Device;
                form.modeBox.SelectedItem = mode;
                form.startButton.PerformClick();
                var exchange = Task.Run(() => Exchange(mode));
                WaitFor(() => exchange.IsCompleted, 30);
                exchange.GetAwaiter().GetResult();
            });
        }

        static async Task Exchange(ViewMode mode)
        {
            foreach (var port in new[] { 6801, 2222 })
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    var payload = Encoding.ASCII.GetBytes("through " + port);
                    await client.GetStream().WriteAsync(payload, 0, payload.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    var reply = new System.IO.MemoryStream();
                    await client.GetStream().CopyToAsync(reply);
                    Assert.Equal(payload, reply.ToArray());
                }
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            using (var answer = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                var relay = new IPEndPoint(IPAddress.Loopback, 6811);
                // Discovery mode delivers the answer to the port that the request names.
                var request = mode == ViewMode.Discovery ? DiscoveryPacket.BuildPortRequest(((IPEndPoint)answer.Client.LocalEndPoint).Port) : NetworkDiscovery.ProbePayload;
                await client.SendAsync(request, request.Length, relay);
                var receive = (mode == ViewMode.Discovery ? answer : client).ReceiveAsync();
                Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
                Assert.Equal(Mac, NetworkDiscovery.ParseMacFromReply(receive.Result.Buffer));
            }
        }
    }
}
