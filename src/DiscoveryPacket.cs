using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering
{
	internal static class DiscoveryPacket
	{
		private static readonly byte[] Magic = Encoding.ASCII.GetBytes(StringTable.GetText422());

		public static bool IsProbeReply(byte[] data)
		{
			return data.SequenceEqual(NetworkDiscovery.ProbePayload);
		}

		private static byte[] BuildHeader(byte command, int value)
		{
			byte[] header = new byte[12];
			// Magic must hold at least 8 bytes, or Array.Copy throws here.
			Array.Copy(Magic, header, 8);
			header[8] = 1;
			header[9] = command;
			// The value is stored big-endian and only its low 16 bits are kept. For example, 6801
			// becomes 0x1A 0x91.
			header[10] = (byte)(value >> 8);
			header[11] = (byte)value;
			return header;
		}

		public static byte[] BuildPortRequest(int port)
		{
			// The range check is needed because the header has only two bytes for the port.
			if (port < 1 || port > 65535)
			{
				throw new ArgumentException(StringTable.GetText421());
			}
			return BuildHeader(1, port).Concat(NetworkDiscovery.ProbePayload).ToArray();
		}

		public static byte[] BuildStatusPacket(bool reply)
		{
			return BuildHeader((byte)(reply ? 3 : 2), 0);
		}

		public static bool HasMagicPrefix(byte[] data)
		{
			// Data shorter than 8 bytes can never carry the prefix.
			if (data.Length >= 8)
			{
				return Magic.SequenceEqual(data.Take(8));
			}
			return false;
		}

		public static bool MatchesPacket(byte[] data, bool reply)
		{
			return data.SequenceEqual(BuildStatusPacket(reply));
		}

		public static bool TryParseReply(byte[] data, out int port)
		{
			port = 0;
			// Only an exact 18-byte packet passes: the 12-byte header with version 1 and command
			// 1, then the probe payload. So a reply can match only when that payload is 6 bytes
			// long.
			if (data.Length != 18 || !HasMagicPrefix(data) || data[8] != 1 || data[9] != 1 || !IsProbeReply(data.Skip(12).ToArray()))
			{
				return false;
			}
			// The port is read big-endian, the reverse of BuildHeader. For example, bytes 0x1A
			// 0x9B give 6811. A zero port is treated as a failed parse.
			port = (data[10] << 8) | data[11];
			return port > 0;
		}

		public static async Task SendProbeAsync(string bindAddress, string targetAddress, int targetPort = 6811)
		{
			// Binding to port 0 lets the system pick the local port. Connect makes the client
			// accept datagrams only from the target.
			using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse(bindAddress), 0)))
			{
				client.Connect(IPAddress.Parse(targetAddress), targetPort);
				byte[] request = BuildStatusPacket(false);
				await client.SendAsync(request, request.Length);
				Task<UdpReceiveResult> receiveTask = client.ReceiveAsync();
				// On timeout, closing the client ends the pending receive. It is then awaited and
				// its error swallowed, so the task is not left unobserved before the timeout error
				// is thrown.
				if (await Task.WhenAny(receiveTask, Task.Delay(3000)) != receiveTask)
				{
					client.Close();
					try
					{
						await receiveTask;
					}
					catch
					{
					}
					throw new IOException(StringTable.GetText702());
				}
				UdpReceiveResult response = await receiveTask;
				if (!MatchesPacket(response.Buffer, true))
				{
					throw new IOException(StringTable.GetText703());
				}
			}
		}
	}
}
