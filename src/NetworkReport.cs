using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using App.Text;

namespace AddressFiltering
{
	internal static class NetworkReport
	{
		private static Func<int, string> processNameResolver;

		private static Func<int, string> pidFormatter;

		private static Func<string, bool> markerCheck;

		public static string DescribeSocketError(SocketException exception, string protocol, IPAddress address, int port)
		{
			string obj = ((exception.SocketErrorCode != SocketError.AccessDenied) ? ((exception.SocketErrorCode != SocketError.AddressAlreadyInUse) ? ((exception.SocketErrorCode != SocketError.AddressNotAvailable) ? StringTable.GetText380() : StringTable.GetText381()) : StringTable.GetText382()) : StringTable.GetText383());
			object[] obj2 = new object[12];
			obj2[0] = StringTable.GetText384();
			obj2[1] = protocol;
			obj2[2] = StringTable.GetText385();
			obj2[3] = address;
			obj2[4] = StringTable.GetString369();
			obj2[5] = port;
			obj2[6] = StringTable.GetText386();
			obj2[7] = exception.NativeErrorCode;
			obj2[8] = StringTable.GetText387();
			obj2[9] = exception.SocketErrorCode;
			obj2[10] = StringTable.GetText388();
			obj2[11] = obj;
			return string.Concat(obj2);
		}

		private static string RunSystemTool(string fileName, string arguments)
		{
			Process process = new Process();
			process.StartInfo = new ProcessStartInfo
			{
				FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), fileName),
				Arguments = arguments,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			string result;
			using (process)
			{
				process.Start();
				// Both streams are read before waiting. This stops the tool from blocking on a
				// full pipe while WaitForExit runs.
				Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
				Task<string> errorTask = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(5000))
				{
					try
					{
						// Kill can throw if the tool exits just after the timeout. The timeout
						// text is returned either way.
						process.Kill();
					}
					catch
					{
					}
					result = StringTable.GetText389();
				}
				else
				{
					result = outputTask.GetAwaiter().GetResult() + errorTask.GetAwaiter().GetResult();
				}
			}
			return result;
		}

		public static List<string> ParseNetstatLines(string netstatOutput, Func<int, string> resolveProcessName)
		{
			List<string> list = new List<string>();
			char[] separator = new char[2] { '\r', '\n' };
			string[] array = netstatOutput.Split(separator, StringSplitOptions.RemoveEmptyEntries);
			foreach (string text in array)
			{
				string[] array2 = Regex.Split(text.Trim(), StringTable.GetText390());
				// Lines with fewer than four fields, or with another protocol, are skipped. The
				// last field is taken as the process id.
				if (array2.Length < 4)
				{
					continue;
				}
				if (array2[0] != StringTable.GetString365() && array2[0] != StringTable.GetString366())
				{
					continue;
				}
				Match match = Regex.Match(array2[1], StringTable.GetText391());
				if (!match.Success || !int.TryParse(match.Groups[StringTable.GetText392()].Value, out var result))
				{
					continue;
				}
				// Only ports 6801, 6811 and 2222 are reported.
				switch (result)
				{
				default:
					if (result != 2222)
					{
						continue;
					}
					break;
				case 6801:
				case 6811:
					break;
				}
				if (!int.TryParse(array2[array2.Length - 1], out var result2))
				{
					continue;
				}
				// The first protocol also needs a fifth field and one of two state values in the
				// third field. The second protocol has no such field.
				if (array2[0] == StringTable.GetString365() && !(array2.Length >= 5 && (array2[2] == StringTable.GetText393() || array2[2] == StringTable.GetText394())))
				{
					continue;
				}
				string text2;
				try
				{
					// The resolver may throw, for example when the process has already exited.
					// That line then gets fallback text instead of stopping the parse.
					text2 = resolveProcessName(result2);
				}
				catch
				{
					text2 = StringTable.GetText395();
				}
				List<string> obj = list;
				object[] obj2 = new object[8];
				obj2[0] = array2[0];
				obj2[1] = StringTable.GetString360();
				obj2[2] = array2[1];
				obj2[3] = StringTable.GetText396();
				obj2[4] = text2;
				obj2[5] = StringTable.GetText397();
				obj2[6] = result2;
				obj2[7] = StringTable.GetText398();
				obj.Add(string.Concat(obj2));
			}
			// Identical lines are reported only once. Empty input gives an empty list.
			return list.Distinct().ToList();
		}

		public static string BuildReport()
		{
			StringBuilder stringBuilder = new StringBuilder(StringTable.GetText399());
			try
			{
				string netstatOutput = RunSystemTool(StringTable.GetText400(), StringTable.GetText401());
				if (processNameResolver == null)
				{
					processNameResolver = GetProcessName;
				}
				List<string> list = ParseNetstatLines(netstatOutput, processNameResolver);
				if (list.Count > 0)
				{
					foreach (string item in list)
					{
						stringBuilder.AppendLine(item);
					}
				}
				else
				{
					stringBuilder.AppendLine(StringTable.GetText402());
				}
				string[] array = new string[2]
				{
					StringTable.GetText403(),
					StringTable.GetText404()
				};
				foreach (string text in array)
				{
					string rangeOutput = RunSystemTool(StringTable.GetText405(), StringTable.GetText406() + text);
					char[] separator = new char[2] { '\r', '\n' };
					string[] array2 = rangeOutput.Split(separator, StringSplitOptions.RemoveEmptyEntries);
					foreach (string text2 in array2)
					{
						Match match = Regex.Match(text2, StringTable.GetText407());
						if (!match.Success || !int.TryParse(match.Groups[StringTable.GetText408()].Value, out var result) || !int.TryParse(match.Groups[StringTable.GetText409()].Value, out var result2))
						{
							continue;
						}
						int[] array3 = new int[3] { 6801, 6811, 2222 };
						foreach (int num in array3)
						{
							// Both range ends are inclusive.
							if (num >= result && num <= result2)
							{
								StringBuilder stringBuilder2 = stringBuilder;
								object[] obj = new object[8];
								obj[0] = text.ToUpperInvariant();
								obj[1] = StringTable.GetText410();
								obj[2] = num;
								obj[3] = StringTable.GetText411();
								obj[4] = result;
								obj[5] = StringTable.GetString260();
								obj[6] = result2;
								obj[7] = StringTable.GetText412();
								stringBuilder2.AppendLine(string.Concat(obj));
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				stringBuilder.AppendLine(StringTable.GetText413() + ex.Message);
			}
			return stringBuilder.ToString();
		}

		public static void ValidateEnvironment()
		{
			string sample = StringTable.GetText414();
			if (pidFormatter == null)
			{
				pidFormatter = FormatPid;
			}
			// The built-in sample is parsed with FormatPid, so no real process is looked up. It
			// must give exactly three lines, and none may contain either marker.
			List<string> list = ParseNetstatLines(sample, pidFormatter);
			if (markerCheck == null)
			{
				markerCheck = ContainsMarker;
			}
			if (list.Count != 3 || list.Any(markerCheck))
			{
				throw new Exception(StringTable.GetText415());
			}
			// Error 10013 is SocketError.AccessDenied, so it must produce the access-denied text.
			if (!DescribeSocketError(new SocketException(10013), StringTable.GetString366(), IPAddress.Loopback, 6811).Contains(StringTable.GetText416()))
			{
				throw new Exception(StringTable.GetText417());
			}
		}

		private static string GetProcessName(int processId)
		{
			using (Process process = Process.GetProcessById(processId))
			{
				return process.ProcessName;
			}
		}

		private static string FormatPid(int processId)
		{
			return StringTable.GetText418() + processId;
		}

		private static bool ContainsMarker(string line)
		{
			if (!line.Contains(StringTable.GetText419()))
			{
				return line.Contains(StringTable.GetText420());
			}
			return true;
		}
	}
}
