/*
 * Self-tests for RelayListener TCP forwarding, run over loopback. RunAndReport runs three async
 * checks in order on a pool thread, collects a progress line after each one passes, and writes the
 * lines to a file in the application's base directory. Each check opens a listener on an OS-chosen
 * port, puts relays in front of it, and asserts with Ensure, while WithTimeout caps each awaited
 * step at six seconds. The checks cover chained relays carrying data both ways, a relay whose
 * address filter refuses everything, and port release and rebinding after disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering
{
    internal static class LoopbackChecks
    {
        private static readonly IPAddress LocalAddress = IPAddress.Loopback;

        /// <summary>
        /// Throws a plain Exception, which RunAndReport catches and records.
        /// </summary>
        private static void Ensure(bool condition, string message)
        {
            if (!condition) { throw new Exception(message); }
        }

        private static async Task<T> WithTimeout<T>(Task<T> task)
        {
            // If the delay wins, the task is abandoned, not cancelled.
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(6))) != task)
                throw new Exception(StringTable.GetText723());
            // Awaiting the finished task again rethrows its own exception.
            return await task;
        }

        private static async Task<byte[]> ReadAllAsync(TcpClient client)
        {
            using (var buffer = new MemoryStream())
            {
                // CopyToAsync ends only when the peer shuts down its send side, so every caller
                // half-closes first.
                await client.GetStream().CopyToAsync(buffer);
                return buffer.ToArray();
            }
        }

        private static async Task RunProxyTestAsync()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(LocalAddress, 0);
            listener.Start();

            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var greeting = Encoding.ASCII.GetBytes(StringTable.GetText724());
            var payload = new byte[128 * 1024];

            // A fixed seed makes the 131072-byte payload the same on every run.
            new Random(84).NextBytes(payload);

            // The server sends the greeting, reads until the client half-closes, checks the bytes,
            // echoes them, then shuts down its send side so the client's read can end.
            var serverTask = Task.Run(async delegate
            {
                using (var accepted = await listener.AcceptTcpClientAsync())
                {
                    await accepted.GetStream().WriteAsync(greeting, 0, greeting.Length);

                    var received = await ReadAllAsync(accepted);

                    Ensure(received.SequenceEqual(payload), StringTable.GetString772());

                    await accepted.GetStream().WriteAsync(received, 0, received.Length);

                    accepted.Client.Shutdown(SocketShutdown.Send);

                    return true;
                }
            });

            try
            {
                // forwarderB forwards to forwarderA, which forwards to the server, so traffic
                // flows client → B → A → server.
                using (var forwarderA = RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, 0, port, IPAddress.IsLoopback, LogFirstRelay))
                using (var forwarderB = RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, 0, forwarderA.LocalTcpPort(), IPAddress.IsLoopback, LogSecondRelay))
                using (var client = new TcpClient())
                {
                    // A value of -1 shows that neither relay opened a UDP side.
                    Ensure(forwarderA.LocalUdpPort() == -1 && forwarderB.LocalUdpPort() == -1, StringTable.GetText725());

                    await client.ConnectAsync(LocalAddress, forwarderB.LocalTcpPort());

                    // The read starts before the write so the greeting is drained while the
                    // payload is sent; the client should then get the greeting bytes followed by
                    // the 131072 echoed bytes.
                    var readTask = ReadAllAsync(client);

                    await client.GetStream().WriteAsync(payload, 0, payload.Length);

                    // The half-close sends end-of-data through both relays, which lets the
                    // server's ReadAllAsync finish.
                    client.Client.Shutdown(SocketShutdown.Send);

                    var received = await WithTimeout(readTask);

                    Ensure(received.SequenceEqual(greeting.Concat(payload)), StringTable.GetText726());

                    // Awaiting the server task surfaces any assertion that failed on the server
                    // side.
                    await WithTimeout(serverTask);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task RunConnectionTestAsync()
        {
            var listener = new TcpListener(LocalAddress, 0);
            listener.Start();

            try
            {
                // The filter returns false for every address, so the relay must refuse to forward.
                using (var forwarder = RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, 0, ((IPEndPoint)listener.LocalEndpoint).Port, RejectAll, LogRejectingRelay))
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(LocalAddress, forwarder.LocalTcpPort());

                    var received = await WithTimeout(ReadAllAsync(client));

                    // Zero bytes means the connection was closed without any data.
                    Ensure(received.Length == 0, StringTable.GetText727());

                    // Pending is checked at once, and it must show that no forwarded connection
                    // reached the listener.
                    Ensure(!listener.Pending(), StringTable.GetText728());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static async Task RunClosedConnectionTestAsync()
        {
            var listener = new TcpListener(LocalAddress, 0);
            listener.Start();

            // Kept nullable so the finally block disposes the relay only if the disposal in the
            // body did not run.
            RelayListener forwarder = null;
            try
            {
                forwarder = RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, 0, ((IPEndPoint)listener.LocalEndpoint).Port, IPAddress.IsLoopback, LogClosingRelay);
                var port = forwarder.LocalTcpPort();

                using (var client = new TcpClient())
                {
                    // Accepting starts before connecting so the relay's onward connection is
                    // captured.
                    var acceptTask = listener.AcceptTcpClientAsync();
                    await client.ConnectAsync(LocalAddress, port);

                    using (var accepted = await WithTimeout(acceptTask))
                    {
                        // The relay is disposed while both ends are open. The client read must
                        // then end by EOF, IOException or SocketException; only a timeout fails.
                        forwarder.Dispose();
                        forwarder = null;

                        try
                        {
                            await WithTimeout(ReadAllAsync(client));
                        }
                        catch (IOException) { }
                        catch (SocketException) { }
                    }
                }

                // The port freed above must be bindable again; 9 is only the forward target.
                using (RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, port, 9, IPAddress.IsLoopback, LogReboundRelay))
                {
                    var failed = false;
                    try
                    {
                        // A second bind on the same port must throw an IOException that wraps a
                        // SocketException.
                        using (RelayListener.StartTcpRelay(LocalAddress, LocalAddress, LocalAddress, port, 9, IPAddress.IsLoopback, LogDuplicateRelay))
                        {
                        }
                    }
                    catch (IOException error)
                    {
                        failed = error.InnerException is SocketException;
                    }
                    Ensure(failed, StringTable.GetText729());
                }
            }
            finally
            {
                if (forwarder != null)
                {
                    forwarder.Dispose();
                }
                listener.Stop();
            }
        }

        public static int RunAndReport()
        {
            var lines = new List<string>();
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetText579());

            try
            {
                HostRule.Verify();

                lines.Add(StringTable.GetText580());
                // GetResult blocks until all three checks finish and rethrows the first failure
                // unwrapped. Lines are added only after each check passes, so the file shows how
                // far the run got.
                Task.Run(async delegate
                {
                    await RunProxyTestAsync();
                    lines.Add(StringTable.GetString773());
                    await RunConnectionTestAsync();
                    lines.Add(StringTable.GetString774());
                    await RunClosedConnectionTestAsync();
                    lines.Add(StringTable.GetString775());
                }).GetAwaiter().GetResult();
                lines.Add(StringTable.GetText581());
                File.WriteAllLines(path, lines);
                return 0;
            }
            catch (Exception error)
            {
                // The exception's full text is appended before writing, and a nonzero result
                // signals failure.
                lines.Add(StringTable.GetString219() + error);
                File.WriteAllLines(path, lines);
                return 1;
            }
        }

        /// <summary>
        /// Relay messages are discarded.
        /// </summary>
        private static void LogFirstRelay(string message) { }
        private static void LogSecondRelay(string message) { }
        private static bool RejectAll(IPAddress address) => false;
        private static void LogRejectingRelay(string message) { }
        private static void LogClosingRelay(string message) { }
        private static void LogReboundRelay(string message) { }
        private static void LogDuplicateRelay(string message) { }
    }
}
