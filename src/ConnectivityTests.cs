using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering {
    static partial class ConnectivityTests {
        static readonly IPAddress Local = IPAddress.Loopback;
        internal static void Check(bool condition,string message){if(!condition)throw new Exception(message);}
        /// <summary>
        /// Binding port 0 lets the system choose a port. The listener is stopped so the relay can
        /// bind that port itself.
        /// </summary>
        static int GetFreeTcpPort() {
            var listener = new TcpListener(Local, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        static async Task<byte[]> ReadAllAsync(TcpClient client) {
            using (var buffer = new MemoryStream()) {
                // CopyToAsync finishes only when the peer shuts down its send side, so every
                // caller must make the far end half-close, or the read stalls until WithTimeout
                // gives up.
                await client.GetStream().CopyToAsync(buffer);
                return buffer.ToArray();
            }
        }
        static async Task<T> WithTimeout<T>(Task<T> task) {
            // Seven-second limit for any awaited step. A task that runs past it is not cancelled;
            // it keeps running in the background while the test fails.
            if (await Task.WhenAny(task, Task.Delay(7000)) != task)
                throw new Exception(StringTable.GetText710());
            return await task;
        }
        static async Task TestTcpRoundTrip() {
            var server = new TcpListener(Local, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            var echoTask = Task.Run(async () => {
                using (var client = await server.AcceptTcpClientAsync()) {
                    var buffer = new byte[1073];
                    var stream = client.GetStream();
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        await stream.WriteAsync(buffer, 0, bytesRead);
                    await stream.WriteAsync(new byte[] { 84, 65, 73, 76 }, 0, 4);
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                return true;
            });
            try {
                // Both listen ports are 0, so the system picks free ones, which are read back
                // through LocalTcpPort and LocalUdpPort. Only the TCP target, the echo server, is
                // used.
                using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, port, 9, a => IPAddress.IsLoopback(a), s => { }, default(ViewMode)))
                using (var client = new TcpClient()) {
                    await client.ConnectAsync(Local, relay.LocalTcpPort());
                    var payload = new byte[131072];
                    // A fixed seed makes the payload the same on every run.
                    new Random(25).NextBytes(payload);
                    // The receive starts before the 128 KiB write, so echoed data is drained while
                    // it is sent. Otherwise both socket buffers could fill and the write would
                    // never finish.
                    var receiveTask = ReadAllAsync(client);
                    await client.GetStream().WriteAsync(payload, 0, payload.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    var echoed = await WithTimeout(receiveTask);
                    Check(echoed.SequenceEqual(payload.Concat(new byte[] { 84, 65, 73, 76 })), StringTable.GetText711());
                    await WithTimeout(echoTask);
                }
            } finally {
                server.Stop();
            }
        }
        static async Task TestUdpProbes() {
            var log = new ConcurrentQueue<string>();
            using (var echoServer = new UdpClient(new IPEndPoint(Local, 0))) {
                var port = ((IPEndPoint)echoServer.Client.LocalEndPoint).Port;
                var echoTask = Task.Run(async () => {
                    for (var index = 0; index < 2; index++) {
                        var received = await echoServer.ReceiveAsync();
                        await echoServer.SendAsync(received.Buffer, received.Buffer.Length, received.RemoteEndPoint);
                    }
                    return true;
                });
                using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, 9, port, a => IPAddress.IsLoopback(a), s => log.Enqueue(s), default(ViewMode))) {
                    var tasks = Enumerable.Range(0, 2).Select(async index => {
                        using (var udp = new UdpClient(new IPEndPoint(Local, 0))) {
                            var payload = new byte[4096];
                            // Each client gets a different seed, so a reply delivered to the wrong
                            // client fails the comparison.
                            new Random(index + 5).NextBytes(payload);
                            var marker = Encoding.ASCII.GetBytes(StringTable.GetText455());
                            Array.Copy(marker, payload, marker.Length);
                            await udp.SendAsync(payload, payload.Length, new IPEndPoint(Local, relay.LocalUdpPort()));
                            var response = await WithTimeout(udp.ReceiveAsync());
                            Check(response.Buffer.SequenceEqual(payload), StringTable.GetString757());
                        }
                    }).ToArray();
                    await Task.WhenAll(tasks);
                    await WithTimeout(echoTask);
                    // All three log entries must appear after both probes are relayed.
                    Check(log.Any(s => s.Contains(StringTable.GetText452())) && log.Any(s => s.Contains(StringTable.GetText453())) && log.Any(s => s.Contains(StringTable.GetText454())), StringTable.GetText712());
                    Check(!log.Any(s => s.Contains(StringTable.GetText455())), StringTable.GetText713());
                }
            }
        }
        static async Task TestBlockedClient() {
            // The filter rejects every address. The TCP connection is still accepted but then
            // closed without data, so the read returns zero bytes.
            using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, 9, 9, a => false, s => { }, default(ViewMode)))
            using (var client = new TcpClient()) {
                await client.ConnectAsync(Local, relay.LocalTcpPort());
                var data = await WithTimeout(ReadAllAsync(client));
                Check(data.Length == 0, StringTable.GetText714());
                using (var udp = new UdpClient(new IPEndPoint(Local, 0))) {
                    await udp.SendAsync(new byte[] { 1 }, 1, new IPEndPoint(Local, relay.LocalUdpPort()));
                    var receiveTask = udp.ReceiveAsync();
                    // Receiving no UDP reply within 250 ms counts as a refused datagram.
                    Check(await Task.WhenAny(receiveTask, Task.Delay(250)) != receiveTask, StringTable.GetText715());
                    // Closing the socket faults the pending receive. It is awaited and swallowed
                    // so the exception is not left unobserved.
                    udp.Close();
                    try {
                        await receiveTask;
                    } catch {
                    }
                }
            }
        }
        static void TestPortInUse() {
            using (var udp = new UdpClient(new IPEndPoint(Local, 0))) {
                var udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                var tcpPort = GetFreeTcpPort();
                var failed = false;
                try {
                    using (RelayListener.StartRelay(Local, Local, Local, tcpPort, udpPort, 9, 9, a => true, s => { }, default(ViewMode))) {
                    }
                } catch (IOException e) {
                    // Only a startup IOException that wraps a SocketException and names the local
                    // address and the occupied UDP port counts as the expected failure.
                    failed = e.InnerException is SocketException && e.Message.Contains(string.Concat(StringTable.GetText443(), Local, StringTable.GetString369(), udpPort));
                }
                Check(failed, StringTable.GetText444());
                // The relay must release its TCP listener when its UDP bind fails. If the port
                // were still held, Start would throw here.
                var listener = new TcpListener(Local, tcpPort);
                try {
                    listener.Start();
                } finally {
                    listener.Stop();
                }
            }
        }
        static async Task TestPortReuse() {
            var signal = new TaskCompletionSource<bool>();
            var listener = new TcpListener(Local, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, port, 9, a => true, s => {
                // The test waits for this log entry before disposing, so the relay has fully taken
                // over the connection first.
                if (s.Contains(StringTable.GetText635()))
                    signal.TrySetResult(true);
            }, default(ViewMode));
            try {
                using (var client = new TcpClient()) {
                    await client.ConnectAsync(Local, relay.LocalTcpPort());
                    using (var acceptedClient = await WithTimeout(listener.AcceptTcpClientAsync())) {
                        await WithTimeout(signal.Task);
                        var listenPort = relay.LocalTcpPort();
                        // This value is reused as the second relay's UDP listen port.
                        var udpListenPort = relay.LocalUdpPort();
                        // The relay is disposed while a relayed connection is still open. The
                        // client may then see a clean end of stream or a reset, and all three
                        // outcomes below are accepted.
                        relay.Dispose();
                        try {
                            var data = await WithTimeout(ReadAllAsync(client));
                            Check(data.Length == 0, StringTable.GetText716());
                        } catch (IOException) {
                        } catch (SocketException) {
                        }
                        // Rebinds the exact ports of the disposed relay while the accepted
                        // connection is still alive. This fails if disposal left a listener bound.
                        using (var secondRelay = RelayListener.StartRelay(Local, Local, Local, listenPort, udpListenPort, port, 9, a => true, s => { }, default(ViewMode))) {
                            Check(secondRelay.LocalTcpPort() == listenPort, StringTable.GetText717());
                        }
                    }
                }
            } finally {
                relay.Dispose();
                listener.Stop();
            }
        }
        static void TestMacParsing() {
            var mac = StringTable.GetText445();
            var macBytes = Encoding.ASCII.GetBytes(mac);
            var reply = new byte[macBytes.Length + 6];
            // Reply layout used by the parser: byte 3 holds the text length, byte 5 the type, and
            // the text starts at offset 6. For example, a 17-character text makes a 23-byte reply.
            reply[3] = (byte)macBytes.Length;
            reply[5] = 17;
            Array.Copy(macBytes, 0, reply, 6, macBytes.Length);
            Check(NetworkDiscovery.ParseMacFromReply(reply) == StringTable.GetText446(), StringTable.GetText447());
            // A length one short of the text must be rejected, as must the one-byte reply below.
            reply[3]--;
            Check(NetworkDiscovery.ParseMacFromReply(reply) == StringTable.GetString13(), StringTable.GetText448());
            var tooShort = new byte[1];
            Check(NetworkDiscovery.ParseMacFromReply(tooShort) == StringTable.GetString13(), StringTable.GetText449());
        }
        static async Task TestChainedRelays() {
            var tcpServer = new TcpListener(Local, 0);
            tcpServer.Start();
            using (var udpServer = new UdpClient(new IPEndPoint(Local, 0))) {
                var tcpPort = ((IPEndPoint)tcpServer.LocalEndpoint).Port;
                var udpPort = ((IPEndPoint)udpServer.Client.LocalEndPoint).Port;
                var tcpTask = Task.Run(async () => {
                    using (var client = await tcpServer.AcceptTcpClientAsync()) {
                        var payload = await ReadAllAsync(client);
                        await client.GetStream().WriteAsync(payload, 0, payload.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                    }
                    return true;
                });
                var udpTask = Task.Run(async () => {
                    var received = await udpServer.ReceiveAsync();
                    // The probe must arrive unchanged after both hops.
                    Check(received.Buffer.SequenceEqual(NetworkDiscovery.ProbePayload), StringTable.GetString758());
                    var reply = Encoding.ASCII.GetBytes(StringTable.GetText719());
                    await udpServer.SendAsync(reply, reply.Length, received.RemoteEndPoint);
                    return true;
                });
                try {
                    using (var firstRelay = RelayListener.StartRelay(Local, Local, Local, 0, 0, tcpPort, udpPort, a => IPAddress.IsLoopback(a), s => { }, default(ViewMode)))
                    using (var secondRelay = RelayListener.StartRelay(Local, Local, Local, 0, 0, firstRelay.LocalTcpPort(), firstRelay.LocalUdpPort(), a => IPAddress.IsLoopback(a), s => { }, default(ViewMode))) {
                        using (var client = new TcpClient()) {
                            await client.ConnectAsync(Local, secondRelay.LocalTcpPort());
                            var payload = new byte[65536];
                            new Random(17).NextBytes(payload);
                            var receiveTask = ReadAllAsync(client);
                            await client.GetStream().WriteAsync(payload, 0, payload.Length);
                            client.Client.Shutdown(SocketShutdown.Send);
                            var echoed = await WithTimeout(receiveTask);
                            Check(echoed.SequenceEqual(payload), StringTable.GetText718());
                        }
                        using (var udp = new UdpClient(new IPEndPoint(Local, 0))) {
                            await udp.SendAsync(NetworkDiscovery.ProbePayload, NetworkDiscovery.ProbePayload.Length, new IPEndPoint(Local, secondRelay.LocalUdpPort()));
                            var received = await WithTimeout(udp.ReceiveAsync());
                            Check(Encoding.ASCII.GetString(received.Buffer) == StringTable.GetText719(), StringTable.GetText720());
                        }
                        await WithTimeout(tcpTask);
                        await WithTimeout(udpTask);
                    }
                } finally {
                    tcpServer.Stop();
                }
            }
        }
        static async Task TestMultipleClients() {
            var server = new TcpListener(Local, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            // Each client waits until the server has accepted both connections before it sends.
            // This shows the relay holds two connections open at once rather than serving them one
            // after another.
            var accepted = new TaskCompletionSource<bool>();
            var serverTask = Task.Run(async () => {
                var clients = new List<TcpClient>();
                try {
                    clients.Add(await server.AcceptTcpClientAsync());
                    clients.Add(await server.AcceptTcpClientAsync());
                    accepted.TrySetResult(true);
                    await Task.WhenAll(clients.Select(async client => {
                        var payload = await ReadAllAsync(client);
                        await client.GetStream().WriteAsync(payload, 0, payload.Length);
                        client.Client.Shutdown(SocketShutdown.Send);
                    }));
                    return true;
                } finally {
                    foreach (var client in clients)
                        client.Dispose();
                }
            });
            try {
                using (var relay = RelayListener.StartRelay(Local, Local, Local, 0, 0, port, 9, a => true, s => { }, default(ViewMode))) {
                    var tasks = Enumerable.Range(0, 2).Select(async index => {
                        using (var client = new TcpClient()) {
                            await client.ConnectAsync(Local, relay.LocalTcpPort());
                            await WithTimeout(accepted.Task);
                            // Appending the index makes the two payloads differ, so swapped
                            // replies are caught.
                            var payload = Encoding.ASCII.GetBytes(StringTable.GetString759() + index);
                            var receiveTask = ReadAllAsync(client);
                            await client.GetStream().WriteAsync(payload, 0, payload.Length);
                            client.Client.Shutdown(SocketShutdown.Send);
                            var echoed = await WithTimeout(receiveTask);
                            Check(echoed.SequenceEqual(payload), StringTable.GetString760());
                        }
                    }).ToArray();
                    await Task.WhenAll(tasks);
                    await WithTimeout(serverTask);
                }
            } finally {
                server.Stop();
            }
        }
        static async Task TestMacProbe() {
            foreach (var isPrimary in new[] { true, false }) {
                using (var responder = new UdpClient(new IPEndPoint(Local, 0))) {
                    var port = ((IPEndPoint)responder.Client.LocalEndPoint).Port;
                    var responderTask = Task.Run(async () => {
                        var received = await responder.ReceiveAsync();
                        Check(received.Buffer.SequenceEqual(NetworkDiscovery.ProbePayload), StringTable.GetString761());
                        var marker = Encoding.ASCII.GetBytes(StringTable.GetText445());
                        var response = new byte[marker.Length + 6];
                        response[3] = (byte)marker.Length;
                        // Type 17 must parse. Any other type must make ProbeMacAsync throw
                        // IOException.
                        response[5] = isPrimary ? (byte)17 : (byte)18;
                        Array.Copy(marker, 0, response, 6, marker.Length);
                        await responder.SendAsync(response, response.Length, received.RemoteEndPoint);
                        return true;
                    });
                    var ioFailed = false;
                    try {
                        var reply = await NetworkDiscovery.ProbeMacAsync(StringTable.GetString263(), StringTable.GetString263(), port);
                        // If the non-primary case returns normally, this Check throws a plain
                        // Exception. That is not caught as IOException, so the test fails.
                        Check(isPrimary && reply.MacAddress == StringTable.GetText446(), StringTable.GetText721());
                    } catch (IOException) {
                        ioFailed = true;
                    }
                    // An IOException must occur exactly when the type byte is not the primary one.
                    Check(ioFailed == !isPrimary, StringTable.GetText722());
                    await WithTimeout(responderTask);
                }
            }
        }
        public static int RunSelfTest() {
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetText450());
            var lines = new List<string>();
            int result;
            try {
                // The tests run on the thread pool, so their awaits do not need to resume on the
                // Windows Forms thread that blocks in GetResult.
                Task.Run(async () => {
                    NetworkReport.ValidateEnvironment();
                    TestMacParsing();
                    // Each step's line is added only after the step passes. A failure log
                    // therefore lists the completed steps followed by the exception.
                    lines.Add(StringTable.GetString762());
                    await TestTcpRoundTrip();
                    lines.Add(StringTable.GetString763());
                    await TestUdpProbes();
                    lines.Add(StringTable.GetString764());
                    await TestChainedRelays();
                    lines.Add(StringTable.GetString765());
                    await ConnectivityTests.RunAllAsync();
                    lines.Add(StringTable.GetString766());
                    await TestMultipleClients();
                    lines.Add(StringTable.GetString767());
                    await TestMacProbe();
                    lines.Add(StringTable.GetString768());
                    await TestBlockedClient();
                    lines.Add(StringTable.GetString769());
                    TestPortInUse();
                    lines.Add(StringTable.GetString770());
                    await TestPortReuse();
                    lines.Add(StringTable.GetString771());
                }).GetAwaiter().GetResult();
                lines.Add(StringTable.GetText451());
                File.WriteAllLines(logPath, lines);
                result = 0;
            } catch (Exception e) {
                lines.Add(StringTable.GetString219() + e);
                File.WriteAllLines(logPath, lines);
                result = 1;
            }
            // 0 means every step passed and 1 means one failed; the log file is written in both
            // cases.
            return result;
        }
    }
}
