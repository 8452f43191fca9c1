using System;
using System.Collections.Generic;
using System.IO;
using App.Text;
using static AddressFiltering.ConnectivityTests;

namespace AddressFiltering
{
    /// <summary>
    /// The quick check without sockets: the netstat parsing, the host rule and the discovery packets.
    /// </summary>
    internal static class SelfCheck
    {
        static void CheckPackets()
        {
            Check(DiscoveryPacket.TryParseReply(DiscoveryPacket.BuildPortRequest(6811), out var port) && port == 6811, StringTable.GetText782());
            var request = DiscoveryPacket.BuildStatusPacket(false);
            var reply = DiscoveryPacket.BuildStatusPacket(true);
            Check(DiscoveryPacket.MatchesPacket(request, false) && !DiscoveryPacket.MatchesPacket(request, true) && DiscoveryPacket.MatchesPacket(reply, true) && !DiscoveryPacket.MatchesPacket(reply, false), StringTable.GetText783());
            var refused = false;
            try { DiscoveryPacket.BuildPortRequest(0); }
            catch(ArgumentException) { refused = true; }
            Check(refused, StringTable.GetText784());
        }

        public static int RunSelfCheck()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.GetText777());
            var lines = new List<string>();
            try
            {
                NetworkReport.ValidateEnvironment();
                lines.Add(StringTable.GetText778());
                HostRule.Verify();
                lines.Add(StringTable.GetText779());
                CheckPackets();
                lines.Add(StringTable.GetText780());
                lines.Add(StringTable.GetText781());
                File.WriteAllLines(path, lines);
                return 0;
            }
            catch(Exception error)
            {
                lines.Add(StringTable.GetString219() + error);
                File.WriteAllLines(path, lines);
                return 1;
            }
        }
    }
}
