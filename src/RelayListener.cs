/*
 * Relays TCP connections and UDP datagrams that arrive on a listen address to a fixed target
 * address and ports, sending the outbound traffic from a chosen local bind address. A static
 * starter builds the instance, which binds the sockets, and then launches fire-and-forget async
 * loops. The accept loop passes each admitted TCP client to a handler that dials the target and
 * pumps bytes both ways. The UDP loop filters datagrams and passes each one to a forwarder that
 * sends it on a fresh socket and relays one reply back. Per-connection sockets go into a shared
 * tracked set under a lock so Dispose can close them, and the disposed flag stops the loops and
 * silences logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering
{
    internal sealed class RelayListener : IDisposable
    {
        readonly TcpListener tcpListener;
        readonly UdpClient udpClient;
        readonly IPAddress targetAddress, bindAddress;
        readonly int targetTcpPort, targetUdpPort;
        /// <summary>
        /// Predicate applied to the remote address of every accepted TCP client and every received
        /// datagram; false drops it before any forwarding.
        /// </summary>
        readonly Func<IPAddress, bool> acceptPeer;
        readonly Action<string> log;
        /// <summary>
        /// Guards both the tracked set and the disposed check-and-set, so a resource can never be
        /// added after Dispose has swept the set.
        /// </summary>
        readonly object sync = new object();
        readonly HashSet<IDisposable> tracked = new HashSet<IDisposable>();
        /// <summary>
        /// Caps concurrent UDP forwards at 32: the receive loop takes a slot without waiting and
        /// ForwardUdp's finally gives it back.
        /// </summary>
        readonly SemaphoreSlim udpSlots = new SemaphoreSlim(32, 32);
        /// <summary>
        /// Assigned by StartRelay's object initializer after the constructor runs but before any
        /// loop starts, and read by both UDP methods.
        /// </summary>
        ViewMode mode = ViewMode.Passthrough;
        /// <summary>
        /// Binds the sockets but starts no loops; a negative udpPort means no UDP socket is
        /// created, and udpClient stays null, which later members test for.
        /// </summary>
        private RelayListener(IPAddress listenAddress, IPAddress targetAddress, IPAddress bindAddress, int tcpPort, int udpPort, int targetTcpPort, int targetUdpPort, Func<IPAddress, bool> acceptPeer, Action<string> log)
        {
            this.targetAddress = targetAddress; this.bindAddress = bindAddress; this.targetTcpPort = targetTcpPort; this.targetUdpPort = targetUdpPort; this.acceptPeer = acceptPeer;
            // A null log becomes a no-op, so every later log call can skip a null check.
            this.log = log ?? IgnoreLog;
            // Both listeners have ExclusiveAddressUse set, so a second instance on
            // the same port fails to start. Release whichever socket was already
            // bound rather than leaking it when construction throws.
            tcpListener = new TcpListener(listenAddress, tcpPort);
            // Force exclusive bind for predictable failure when two instances
            // try to use the same port.
            tcpListener.Server.ExclusiveAddressUse = true;
            try
            {
                try
                {
                    // Starts listening with a pending-connection backlog of 8.
                    tcpListener.Start(8);
                }
                catch(SocketException tcpError)
                {
                    // Keep the SocketException as InnerException so callers can
                    // tell an address conflict from other failures.
                    throw new IOException(NetworkReport.DescribeSocketError(tcpError, StringTable.GetString365(), listenAddress, tcpPort), tcpError);
                }
                // Port 0 lets the system choose an ephemeral port, which LocalUdpPort then
                // reports.
                if(udpPort >= 0)
                {
                    // An explicit endpoint bind lets the UDP socket be exclusive
                    // the same way the TCP side is.
                    udpClient = new UdpClient(AddressFamily.InterNetwork);
                    udpClient.ExclusiveAddressUse = true;
                    try
                    {
                        udpClient.Client.Bind(new IPEndPoint(listenAddress, udpPort));
                    }
                    catch(SocketException udpError)
                    {
                        throw new IOException(NetworkReport.DescribeSocketError(udpError, StringTable.GetString366(), listenAddress, udpPort), udpError);
                    }
                }
            }
            catch
            {
                // One listener binding and the other failing must not strand the
                // successful one — the caller never receives this instance, so
                // Dispose() is never reachable to clean it up.
                tcpListener.Stop();
                if(udpClient != null) udpClient.Close();
                throw;
            }
        }
        public static RelayListener StartRelay(IPAddress listenAddress, IPAddress targetAddress, IPAddress bindAddress, int tcpPort, int udpPort, int targetTcpPort, int targetUdpPort, Func<IPAddress, bool> acceptPeer, Action<string> log, ViewMode viewMode = ViewMode.Passthrough)
        {
            var relay = new RelayListener(listenAddress, targetAddress, bindAddress, tcpPort, udpPort, targetTcpPort, targetUdpPort, acceptPeer, log) { mode = viewMode };
            if(relay.udpClient != null) relay.Log(StringTable.GetString367()+ relay.udpClient.Client.LocalEndPoint + StringTable.GetString368()+ targetAddress + StringTable.GetString369()+ targetUdpPort + StringTable.GetString370()+ viewMode + StringTable.GetString371());
            // The loops are async void and return to the caller at their first await, so
            // StartRelay returns while they keep running in the background.
            relay.RunAcceptLoop();
            if(relay.udpClient != null) relay.RunUdpLoop();
            return relay;
        }
        // TCP-only relay: no UDP socket is bound, so only the accept loop runs.
        public static RelayListener StartTcpRelay(IPAddress listenAddress, IPAddress targetAddress, IPAddress bindAddress, int tcpPort, int targetTcpPort, Func<IPAddress, bool> acceptPeer, Action<string> log)
        {
            // Passes -1 for both UDP ports so no UDP socket is bound; the wrapper rewrites one
            // table string in every message and drops messages when log is null.
            var relay = new RelayListener(listenAddress, targetAddress, bindAddress, tcpPort, -1, targetTcpPort, -1, acceptPeer, m => log?.Invoke(m.Replace(StringTable.GetText667(), StringTable.GetString223())));
            relay.RunAcceptLoop();
            return relay;
        }
        /// <summary>
        /// When disposal has already happened, the resource is disposed here and false tells the
        /// caller to abandon it; otherwise it is registered under the same lock Dispose takes.
        /// </summary>
        bool TryTrack(IDisposable resource) { lock(sync) { if(disposed) { resource.Dispose(); return false; } tracked.Add(resource); return true; } }
        /// <summary>
        /// Removes under the lock but disposes outside it, so a slow socket close never blocks
        /// other threads waiting on sync.
        /// </summary>
        void Untrack(IDisposable resource) { lock(sync) { tracked.Remove(resource); } resource.Dispose(); }
        /// <summary>
        /// Messages are dropped once disposal starts, so shutdown errors from closed sockets stay
        /// silent.
        /// </summary>
        void Log(string message) { if(!disposed) log(message); }
        async void RunAcceptLoop()
        {
            while(!disposed)
            {
                TcpClient client = null;
                try
                {
                    client = await tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // A rejected peer is closed before the connection counter is touched.
                    var remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint; if(!acceptPeer(remoteEndPoint.Address)) { Log(StringTable.GetText668()); client.Close(); continue; }
                    // Increment first, then check: with 8 connections active, a ninth raises the
                    // count to 9, which is over 8, so it is decremented back to 8 and closed,
                    // keeping at most 8 relayed connections.
                    if(Interlocked.Increment(ref activeConnections) > 8)
                    {
                        Interlocked.Decrement(ref activeConnections);
                        Log(StringTable.GetText669());
                        client.Close(); continue;
                    }
                    // False means Dispose already ran and TryTrack has disposed the client, so the
                    // count is undone and the loop ends.
                    if(!TryTrack(client))
                    {
                        Interlocked.Decrement(ref activeConnections);
                        break;
                    }
                    // Not awaited, so the loop goes straight back to accepting; HandleClient owns
                    // the matching decrement.
                    HandleClient(client);
                }
                catch(ObjectDisposedException) { break; }
                catch(SocketException ex) { if(!disposed) Log(StringTable.GetText670()+ ex.Message); break; }
                catch(Exception ex)
                {
                    // Per-connection failure (e.g. SO_KEEPALIVE unsupported on an
                    // odd virtual adapter, socket reset mid-setup) — drop it and
                    // keep accepting instead of one bad connection taking this
                    // listen port offline for the rest of the process's life.
                    if(client != null) client.Close();
                    // An exception thrown while Stop runs during Dispose is not reported.
                    if(!disposed) Log(StringTable.GetText671()+ ex.Message);
                }
            }
        }
        /// <summary>
        /// Owns one inbound client for its whole life: dials the target, relays both directions,
        /// and always untracks both sockets and releases the connection slot in finally.
        /// </summary>
        async void HandleClient(TcpClient inbound)
        {
            TcpClient outbound = null;
            try
            {
                // Binding to bindAddress with port 0 fixes the source address and lets the system
                // pick the source port.
                outbound = new TcpClient(new IPEndPoint(bindAddress, 0));
                // Returning here still runs finally, which untracks the inbound client and
                // decrements the counter.
                if(!TryTrack(outbound)) return;
                // Bound the connect attempt to five seconds so an unreachable
                // target doesn't hold the connection slot for the system's full
                // retry period.
                var dial = outbound.ConnectAsync(targetAddress, targetTcpPort);
                if(await Task.WhenAny(dial, Task.Delay(5000)).ConfigureAwait(false) != dial)
                {
                    // Closing the socket ends the pending connect, and awaiting it observes its
                    // fault so the exception is not left unobserved.
                    outbound.Close();
                    try { await dial.ConfigureAwait(false); } catch { }
                    throw new IOException(StringTable.GetText672());
                }
                // Rethrows any connect failure into the catch below.
                await dial.ConfigureAwait(false);
                inbound.NoDelay = outbound.NoDelay = true;
                inbound.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                outbound.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                Log(StringTable.GetText673());
                // Both directions run concurrently; this completes only when both copies have
                // finished or one has faulted.
                await Task.WhenAll(PumpAsync(inbound, outbound), PumpAsync(outbound, inbound)).ConfigureAwait(false);
            }
            catch(Exception ex) { if(!disposed) Log(StringTable.GetText674()+ ex.Message); }
            finally
            {
                // Disposing both sides fails any pending copy so both directions
                // unwind together; Dispose is idempotent with the error paths.
                if(outbound != null) Untrack(outbound);
                Untrack(inbound);
                // Pairs with the increment in the accept loop for every client that reached
                // HandleClient.
                Interlocked.Decrement(ref activeConnections);
                Log(StringTable.GetText675());
            }
        }
        /// <summary>
        /// Copies until source reaches end of stream, then half-closes destination's sending side
        /// so the peer sees end of data while the other direction keeps running. On any error it
        /// closes both clients, which also fails the opposite pump, and rethrows to the WhenAll.
        /// </summary>
        static async Task PumpAsync(TcpClient source, TcpClient destination)
        {
            try { await source.GetStream().CopyToAsync(destination.GetStream()).ConfigureAwait(false); try { destination.Client.Shutdown(SocketShutdown.Send); } catch(SocketException) { } } catch { source.Close(); destination.Close(); throw; }
        }
        /// <summary>
        /// Only datagrams numbered 1 through 40 are logged, so steady traffic cannot flood the log.
        /// </summary>
        void LogUdp(int sequence, string message)
        {
            if(sequence <= 40) Log(DateTime.UtcNow.ToString(StringTable.GetText372())+ StringTable.GetText373()+ sequence + StringTable.GetText374()+ message);
        }
        async void RunUdpLoop()
        {
            while(!disposed)
            {
                try
                {
                    var received = await udpClient.ReceiveAsync().ConfigureAwait(false);
                    // Counts every received datagram, including ones dropped later, so the logging
                    // cutoff follows arrival order.
                    var sequence = Interlocked.Increment(ref udpSequence);
                    // Logged once, when the first unlogged datagram arrives.
                    if(sequence == 41) Log(StringTable.GetText676());
                    if(!acceptPeer(received.RemoteEndPoint.Address)) { LogUdp(sequence, StringTable.GetText677()+ received.RemoteEndPoint); continue; }
                    // Only payloads of 1 to 4096 bytes are forwarded.
                    if(received.Buffer.Length == 0 || received.Buffer.Length > 4096) { LogUdp(sequence, StringTable.GetText678()+ received.Buffer.Length); continue; }
                    // Payloads of 6 bytes or more also log bytes 4 and 5 through a table format
                    // string.
                    LogUdp(sequence, StringTable.GetText679()+ received.RemoteEndPoint + StringTable.GetText680()+ received.Buffer.Length + StringTable.GetText681()+ (received.Buffer.Length >= 6 ? StringTable.GetText683()+ received.Buffer[4].ToString(StringTable.GetText684()) + received.Buffer[5].ToString(StringTable.GetText684()): StringTable.GetText682()));
                    // Replies go back to the sender's endpoint unless discovery handling below
                    // changes the destination.
                    var response = received.RemoteEndPoint;
                    // In Discovery mode, a matching packet is answered locally with a status
                    // packet and never forwarded. Any other prefixed packet must parse as a reply
                    // carrying a port: the eventual answer goes to the sender's address at that
                    // port, and the fixed probe payload replaces the body. Unprefixed datagrams
                    // fall through unchanged.
                    if(mode == ViewMode.Discovery && DiscoveryPacket.HasMagicPrefix(received.Buffer))
                    {
                        if(DiscoveryPacket.MatchesPacket(received.Buffer, false))
                        {
                            var reply = DiscoveryPacket.BuildStatusPacket(true);
                            await udpClient.SendAsync(reply, reply.Length, received.RemoteEndPoint).ConfigureAwait(false);
                            continue;
                        }
                        if(!DiscoveryPacket.TryParseReply(received.Buffer, out var reportedPort)) { LogUdp(sequence, StringTable.GetText685()); continue; }
                        response = new IPEndPoint(received.RemoteEndPoint.Address, reportedPort);
                        received = new UdpReceiveResult(NetworkDiscovery.ProbePayload, received.RemoteEndPoint);
                    }
                    // PortRequest mode forwards only datagrams recognised as probe replies.
                    if(mode == ViewMode.PortRequest && !DiscoveryPacket.IsProbeReply(received.Buffer)) { LogUdp(sequence, StringTable.GetText686()); continue; }
                    // Wait(0) never blocks: when all 32 slots are busy the datagram is dropped
                    // instead of queued.
                    if(!udpSlots.Wait(0)) { LogUdp(sequence, StringTable.GetText687()); continue; }
                    ForwardUdp(received, sequence, response);
                }
                catch(ObjectDisposedException) { break; }
                catch(SocketException ex) { if(!disposed) Log(StringTable.GetText688()+ ex.Message); break; }
                catch(Exception ex) { if(!disposed) Log(StringTable.GetText689()+ ex.Message); }
            }
        }
        /// <summary>
        /// Uses a fresh socket per datagram, connected to the target, so the target's reply can be
        /// matched to this one client.
        /// </summary>
        async void ForwardUdp(UdpReceiveResult received, int sequence, IPEndPoint clientEndPoint)
        {
            UdpClient forwardClient = null;
            try
            {
                forwardClient = new UdpClient(new IPEndPoint(bindAddress, 0));
                // Returning here still releases the UDP slot in finally.
                if(!TryTrack(forwardClient)) return;
                forwardClient.Connect(targetAddress, targetUdpPort);
                // In PortRequest mode the payload becomes a port request built from the client's
                // source port, and no reply is awaited.
                var payload = mode == ViewMode.PortRequest ? DiscoveryPacket.BuildPortRequest(received.RemoteEndPoint.Port) : received.Buffer;
                await forwardClient.SendAsync(payload, payload.Length).ConfigureAwait(false);
                LogUdp(sequence, StringTable.GetText690()+ targetAddress + StringTable.GetString369()+ targetUdpPort + StringTable.GetText691()+ forwardClient.Client.LocalEndPoint);
                if(mode == ViewMode.PortRequest)
                {
                    LogUdp(sequence, StringTable.GetText692()+ targetAddress + StringTable.GetString369()+ targetUdpPort + StringTable.GetText693()+ bindAddress + StringTable.GetString369()+ received.RemoteEndPoint.Port + StringTable.GetText694());
                    return;
                }
                var receiveTask = forwardClient.ReceiveAsync();
                // Waits 2.2 seconds for the reply; closing the socket ends the pending receive,
                // which is then awaited so its fault is observed.
                if(await Task.WhenAny(receiveTask, Task.Delay(2200)).ConfigureAwait(false) != receiveTask) { LogUdp(sequence, StringTable.GetText695()); forwardClient.Close(); try { await receiveTask.ConfigureAwait(false); } catch { } return; }
                var reply = await receiveTask.ConfigureAwait(false);
                LogUdp(sequence, StringTable.GetText696()+ reply.RemoteEndPoint + StringTable.GetText680()+ reply.Buffer.Length);
                // Replies over 4096 bytes are dropped, and nothing is sent back after disposal.
                if(reply.Buffer.Length <= 4096 && !disposed)
                {
                    await udpClient.SendAsync(reply.Buffer, reply.Buffer.Length, clientEndPoint).ConfigureAwait(false);
                    LogUdp(sequence, StringTable.GetText697()+ udpClient.Client.LocalEndPoint + StringTable.GetText693()+ clientEndPoint);
                }
            }
            catch(Exception ex) { if(!disposed && !(ex is ObjectDisposedException)) LogUdp(sequence, StringTable.GetText698()+ ex.Message); }
            finally
            {
                // The slot is released on every path, including early returns and a failed socket
                // creation, matching the successful Wait(0).
                if(forwardClient != null) Untrack(forwardClient);
                udpSlots.Release();
            }
        }
        /// <summary>
        /// Runs only once. Setting disposed under the lock means TryTrack either sees the flag or
        /// has already added its resource here; stopping the listeners makes the pending accept and
        /// receive throw, which ends both loops.
        /// </summary>
        public void Dispose()
        {
            lock(sync)
            {
                if(disposed) return;
                disposed = true;
                tcpListener.Stop();
                if(udpClient != null) udpClient.Close();
                // Each tracked resource is disposed, and its errors are ignored so one failing
                // close does not stop the rest.
                foreach(var resource in tracked.ToArray())
                {
                    // An abortive close leaves no TIME_WAIT behind, so the ports can be bound again
                    // at once.
                    try { if(resource is TcpClient connection) connection.LingerState = new LingerOption(true, 0); resource.Dispose(); }
                    catch { }
                }
                tracked.Clear();
            }
        }
        static void IgnoreLog(string message) { }
        /// <summary>
        /// Volatile because the loops and handlers read it without taking the lock.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Both are changed only through Interlocked, since handlers and loops run concurrently.
        /// </summary>
        private int activeConnections, udpSequence;
        /// <summary>
        /// Reports the bound port, which is the useful value when tcpPort was 0.
        /// </summary>
        public int LocalTcpPort()
        {
            return ((IPEndPoint)tcpListener.LocalEndpoint).Port;
        }

        public int LocalUdpPort()
        {
            // Returns -1 when no UDP socket was bound.
            return udpClient != null ? ((IPEndPoint)udpClient.Client.LocalEndPoint).Port : -1;
        }

        public int ActiveConnections
        {
            // CompareExchange with 0 and 0 never changes the value and serves as an atomic read.
            get { return Interlocked.CompareExchange(ref activeConnections, 0, 0); }
        }
    }
}
