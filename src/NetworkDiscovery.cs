/*
 * Finds devices on the local network by sending a fixed six-byte UDP probe to port 6811 and
 * reading MAC addresses from the replies. ProbeMacAsync asks one known peer through a connected
 * socket. DiscoverMacsAsync broadcasts from one or several local IPv4 addresses and gathers valid
 * replies for three seconds. Both pass received bytes to ParseMacFromReply, treat its zero-length
 * result as a rejected reply, and wrap the outcome in DiscoveredDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AddressFiltering {
    internal static class NetworkDiscovery {
        /// <summary>
        /// Both probes send this payload, and ParseMacFromReply expects replies to carry the same
        /// values in header bytes 4 and 5.
        /// </summary>
        public static readonly byte[] ProbePayload = { 0,0,0,0,0,17 };

        public static string ParseMacFromReply(byte[] reply) {
            if (reply.Length < 6 || reply[4]!=0 || reply[5]!=17) return App.Text.StringTable.GetString13();
            // Bytes 0-3 are a big-endian body length that must equal everything after the six-byte
            // header, so a 30-byte reply needs the value 24.
            int length=(reply[0]<<24)|(reply[1]<<16)|(reply[2]<<8)|reply[3];
            if (length!=reply.Length-6) return App.Text.StringTable.GetString13();
            var text=Encoding.ASCII.GetString(reply);
            int index=text.IndexOf(App.Text.StringTable.GetText378(),System.StringComparison.Ordinal);
            // The MAC is the 17 characters starting six past the marker, so index+23 must not pass
            // the end of the text.
            if (index<0 || index+23>text.Length) return App.Text.StringTable.GetString13();
            var mac=text.Substring(index+6,17);
            if (!Regex.IsMatch(mac,App.Text.StringTable.GetText379())) return App.Text.StringTable.GetString13();
            return mac;
        }

        public static List<string> GetLocalIPv4Addresses() {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus==OperationalStatus.Up)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Where(unicast => unicast.Address.AddressFamily==AddressFamily.InterNetwork)
                .Select(unicast => unicast.Address.ToString())
                .Distinct()
                .ToList();
        }

        // Queries a single peer for its MAC.
        public static async Task<DiscoveredDevice> ProbeMacAsync(string localAddress,string targetAddress,int port=6811) {
            using (var client=new UdpClient(new IPEndPoint(IPAddress.Parse(localAddress),0))) {
                client.Connect(IPAddress.Parse(targetAddress),port);
                await client.SendAsync(ProbePayload,ProbePayload.Length);
                var receiveTask=client.ReceiveAsync();
                // Waits at most 3.5 seconds. On timeout it closes the socket and awaits the
                // pending receive so its failure is observed before throwing the IOException.
                var finished=await Task.WhenAny(receiveTask,Task.Delay(3500));
                if (finished!=receiveTask) {
                    client.Close();
                    try { await receiveTask; } catch { }
                    throw new System.IO.IOException(App.Text.StringTable.GetText699());
                }
                var receiveResult=await receiveTask;
                var mac=ParseMacFromReply(receiveResult.Buffer);
                if (mac.Length==0) throw new System.IO.IOException(App.Text.StringTable.GetText700());
                return new DiscoveredDevice {RemoteAddress=targetAddress,LocalAddress=localAddress,MacAddress=mac};
            }
        }

        // Discovery scan across local interface addresses (or one source) on port 6811.
        public static async Task<List<DiscoveredDevice>> DiscoverMacsAsync(string preferredAddress) {
            var devices=new List<DiscoveredDevice>();
            var clients=new List<UdpClient>();
            try {
                List<string> localAddresses;
                if (!string.IsNullOrEmpty(preferredAddress)) {
                    localAddresses=new List<string>{ preferredAddress };
                } else {
                    // With no preferred source, it uses only those IPv4 addresses of Up interfaces
                    // that start with the string-table prefix.
                    localAddresses=GetLocalIPv4Addresses().Where(address => address.StartsWith(App.Text.StringTable.GetString153())).ToList();
                }
                if (localAddresses.Count==0) throw new System.IO.IOException(App.Text.StringTable.GetText701());

                // Starts one concurrent task per local address, each with its own socket bound to
                // an ephemeral port.
                var probeTasks=localAddresses.Select(async localAddress => {
                    using (var client=new UdpClient(new IPEndPoint(IPAddress.Parse(localAddress),0))) {
                        client.EnableBroadcast=true;
                        await client.SendAsync(ProbePayload,ProbePayload.Length,new IPEndPoint(IPAddress.Parse(App.Text.StringTable.GetString751()),6811));
                        var deadline=DateTime.UtcNow.AddSeconds(3);
                        while (DateTime.UtcNow<deadline) {
                            var receiveTask=client.ReceiveAsync();
                            // The wait is recomputed from the shared deadline on each pass, and
                            // Math.Max keeps it at least 1 ms, for example 2400 ms when 2.4 s
                            // remain.
                            var finished=await Task.WhenAny(receiveTask,Task.Delay(System.Math.Max(1,(int)(deadline-DateTime.UtcNow).TotalMilliseconds)));
                            if (finished!=receiveTask) { client.Close(); try { await receiveTask; } catch { } break; }
                            var reply=await receiveTask;
                            var mac=ParseMacFromReply(reply.Buffer);
                            // Accepts only replies that parse, come from port 6811 and do not come
                            // from this task's own local address.
                            if (mac.Length>0 && reply.RemoteEndPoint.Port==6811 && reply.RemoteEndPoint.Address.ToString()!=localAddress) {
                                // The lock guards the list shared by the concurrent tasks. The
                                // first reply for each remote address wins and keeps the local
                                // address that received it.
                                lock(devices) {
                                    if (!devices.Any(device => device.RemoteAddress==reply.RemoteEndPoint.Address.ToString())) devices.Add(new DiscoveredDevice {
                                        RemoteAddress=reply.RemoteEndPoint.Address.ToString(),
                                        LocalAddress=localAddress,
                                        MacAddress=mac
                                    });
                                }
                            }
                        }
                    }
                }).ToArray();
                // Returns only after every task ends, and an exception from any bind or send is
                // rethrown here.
                await Task.WhenAll(probeTasks);
                return devices;
            } finally {
                foreach (var openClient in clients) openClient.Close();
            }
        }
    }
}
