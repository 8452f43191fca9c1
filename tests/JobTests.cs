using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using App.Text;
using Xunit;
using static AddressFiltering.Tests.Helpers;

namespace AddressFiltering.Tests
{
    public class JobTests
    {
        [Theory]
        [InlineData("--self-check", "selfcheck.log", 4)]
        [InlineData("--loopback-checks", "loopbackchecks.log", 5)]
        [InlineData("--self-test", "selftest.log", 11)]
        public void CheckSwitchPassesEveryStep(string argument, string log, int steps)
        {
            Assert.Equal(0, RunProgram(ProgramPath, argument));
            var lines = ReadBeside(log);
            Assert.Equal(steps, lines.Length);
            Assert.DoesNotContain(lines, line => line.StartsWith(StringTable.GetString219()));
        }

        [Fact]
        public void ScreenshotModeRelaunchesWithManifestAndDrawsSixStates()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            var copy = Path.Combine(folder, Path.GetFileName(ProgramPath));
            File.Copy(ProgramPath, copy);
            Assert.Equal(0, RunProgram(copy, StringTable.GetString6()));
            Assert.True(File.Exists(copy + ".manifest"));
            var pictures = Enumerable.Range(1, 6).Select(n => Path.Combine(folder, "screenshot" + n + ".png")).ToArray();
            // The relaunched process draws the states after the first one has exited.
            Helpers.WaitFor(() => pictures.All(File.Exists) && TryLoad(pictures[5]), 60);
            Assert.Contains("DPI: ", File.ReadAllText(Path.Combine(folder, StringTable.GetString7())));
            Assert.Equal(6, pictures.Select(File.ReadAllBytes).Select(Convert.ToBase64String).Distinct().Count());
        }

        static bool TryLoad(string path)
        {
            try { using (new Bitmap(path)) return true; }
            catch { return false; }
        }

        [Fact]
        public void WindowRelaysTcpAndFreesItsPorts()
        {
            var device = IPAddress.Parse("127.0.0.2");
            var echo = new TcpListener(device, 6801);
            echo.Start();
            var served = Task.Run(async () =>
            {
                using (var peer = await echo.AcceptTcpClientAsync())
                {
                    await peer.GetStream().CopyToAsync(peer.GetStream());
                    peer.Client.Shutdown(SocketShutdown.Send);
                }
            });
            try
            {
                OnWindow(form =>
                {
                    form.listenBox.Text = "127.0.0.1";
                    form.deviceBox.Text = device.ToString();
                    form.startButton.PerformClick();
                    Assert.NotNull(form.relay);
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, 6801);
                        WaitFor(() => form.statusLabel.Text.EndsWith("1"));
                        var payload = new byte[] { 1, 2, 3, 4 };
                        client.GetStream().Write(payload, 0, payload.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                        var reply = new byte[8];
                        var read = Task.Run(() => client.GetStream().Read(reply, 0, reply.Length));
                        WaitFor(() => read.IsCompleted);
                        Assert.Equal(payload, reply.Take(read.Result));
                    }
                    form.stopButton.PerformClick();
                    form.startButton.PerformClick();
                    Assert.NotNull(form.relay);
                    form.jd();
                });
                Assert.True(served.Wait(5000));
            }
            finally { echo.Stop(); }
        }

        [Fact]
        public void WindowShowsBindFailureAndRefusesBadAddress()
        {
            var holder = new TcpListener(IPAddress.Loopback, 6801);
            holder.Start();
            try
            {
                OnWindow(form =>
                {
                    form.deviceBox.Text = "device.example";
                    form.startButton.PerformClick();
                    Assert.Contains(StringTable.GetText809() + "device.example", form.logBox.Text);
                    form.listenBox.Text = "127.0.0.1";
                    form.deviceBox.Text = "127.0.0.2";
                    form.startButton.PerformClick();
                    Assert.Null(form.relay);
                    Assert.Equal(StringTable.GetText805(), form.statusLabel.Text);
                    WaitFor(() => form.logBox.Text.Contains(StringTable.GetText399().Trim()), 30);
                    Assert.Contains(StringTable.GetText382(), form.logBox.Text);
                });
                // Nothing stays bound after the failed start.
                using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6811))) { }
            }
            finally { holder.Stop(); }
        }
    }
}
