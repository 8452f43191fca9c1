/*
 * Builds a plain-text report on whether ports 6801, 6811 and 2222 are in use or fall inside ranges
 * listed by system tools. BuildReport runs a tool through RunSystemTool and hands its output to
 * ParseNetstatLines, which keeps only lines whose local port is one of those three. BuildReport
 * then runs a second tool once for each of two protocols and reports every listed range that
 * covers one of the ports. DescribeSocketError formats a SocketException with a reason chosen from
 * its error code. ValidateEnvironment self-checks the parser on a sample, using FormatPid in place
 * of a live process lookup.
 */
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
		public static string DescribeSocketError(SocketException exception, string protocol, IPAddress address, int port)
		{
			// AccessDenied, AddressAlreadyInUse and AddressNotAvailable each get their own reason
			// text, and every other error code falls through to one general text.
			string reason = ((exception.SocketErrorCode != SocketError.AccessDenied) ? ((exception.SocketErrorCode != SocketError.AddressAlreadyInUse) ? ((exception.SocketErrorCode != SocketError.AddressNotAvailable) ? StringTable.GetText380() : StringTable.GetText381()) : StringTable.GetText382()) : StringTable.GetText383());
			return string.Concat(new object[]
			{
				StringTable.GetText384(),
				protocol,
				StringTable.GetText385(),
				address,
				StringTable.GetString369(),
				port,
				StringTable.GetText386(),
				exception.NativeErrorCode,
				StringTable.GetText387(),
				exception.SocketErrorCode,
				StringTable.GetText388(),
				reason
			});
		}

		/// <summary>
		/// Runs a program from the system folder with no window and returns its standard output
		/// followed by its standard error. If the program has not exited within 5000 ms, it is
		/// killed, a failed kill is ignored, and a fixed text is returned instead.
		/// </summary>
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
				// Both streams start reading before the wait, so a full pipe buffer on either
				// stream cannot block the child and stall WaitForExit.
				Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
				Task<string> errorTask = process.StandardError.ReadToEndAsync();
				if (!process.WaitForExit(5000))
				{
					try
					{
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

		/// <summary>
		/// Skips any line that has fewer than four fields, starts with neither protocol name, has a
		/// second field whose port does not match or parse, uses a port other than the three
		/// watched ones, or ends in a non-integer.
		/// </summary>
		public static List<string> ParseNetstatLines(string netstatOutput, Func<int, string> resolveProcessName)
		{
			List<string> lines = new List<string>();
			char[] separator = new char[2] { '\r', '\n' };
			foreach (string line in netstatOutput.Split(separator, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] fields = Regex.Split(line.Trim(), StringTable.GetText390());
				if (fields.Length < 4)
				{
					continue;
				}
				if (fields[0] != StringTable.GetString365() && fields[0] != StringTable.GetString366())
				{
					continue;
				}
				Match match = Regex.Match(fields[1], StringTable.GetText391());
				if (!match.Success || !int.TryParse(match.Groups[StringTable.GetText392()].Value, out var port))
				{
					continue;
				}
				// Only 6801, 6811 and 2222 reach the code after this switch. For example, port 80
				// goes to default and continues to the next line.
				switch (port)
				{
				default:
					if (port != 2222)
					{
						continue;
					}
					break;
				case 6801:
				case 6811:
					break;
				}
				// The process id is always read from the last field, however many fields the line
				// has.
				if (!int.TryParse(fields[fields.Length - 1], out var processId))
				{
					continue;
				}
				// A line for the first protocol name also needs a fifth field and a third field
				// equal to one of two state texts. Lines for the other protocol skip this check.
				if (fields[0] == StringTable.GetString365() && !(fields.Length >= 5 && (fields[2] == StringTable.GetText393() || fields[2] == StringTable.GetText394())))
				{
					continue;
				}
				string processName;
				// If the resolver throws, for example because the process has exited, the line
				// gets a placeholder name instead of aborting the whole parse.
				try
				{
					processName = resolveProcessName(processId);
				}
				catch
				{
					processName = StringTable.GetText395();
				}
				lines.Add(string.Concat(new object[]
				{
					fields[0],
					StringTable.GetString360(),
					fields[1],
					StringTable.GetText396(),
					processName,
					StringTable.GetText397(),
					processId,
					StringTable.GetText398()
				}));
			}
			// Removes exact duplicates, such as the same endpoint and process id appearing twice.
			return lines.Distinct().ToList();
		}

		public static string BuildReport()
		{
			StringBuilder stringBuilder = new StringBuilder(StringTable.GetText399());
			// Any exception appends its message to the text built so far, so callers get a partial
			// report rather than an exception.
			try
			{
				string netstatOutput = RunSystemTool(StringTable.GetText400(), StringTable.GetText401());
				List<string> lines = ParseNetstatLines(netstatOutput, GetProcessName);
				if (lines.Count > 0)
				{
					foreach (string item in lines)
					{
						stringBuilder.AppendLine(item);
					}
				}
				else
				{
					stringBuilder.AppendLine(StringTable.GetText402());
				}
				string[] protocols = new string[2]
				{
					StringTable.GetText403(),
					StringTable.GetText404()
				};
				foreach (string protocol in protocols)
				{
					string rangeOutput = RunSystemTool(StringTable.GetText405(), StringTable.GetText406() + protocol);
					char[] separator = new char[2] { '\r', '\n' };
					foreach (string line in rangeOutput.Split(separator, StringSplitOptions.RemoveEmptyEntries))
					{
						// A port is reported when rangeStart <= port <= rangeEnd. For example, a
						// range of 6800–6900 reports 6801 and 6811 but not 2222.
						Match match = Regex.Match(line, StringTable.GetText407());
						if (!match.Success || !int.TryParse(match.Groups[StringTable.GetText408()].Value, out var rangeStart) || !int.TryParse(match.Groups[StringTable.GetText409()].Value, out var rangeEnd))
						{
							continue;
						}
						int[] relayPorts = new int[3] { 6801, 6811, 2222 };
						foreach (int port in relayPorts)
						{
							if (port >= rangeStart && port <= rangeEnd)
							{
								stringBuilder.AppendLine(string.Concat(new object[]
								{
									protocol.ToUpperInvariant(),
									StringTable.GetText410(),
									port,
									StringTable.GetText411(),
									rangeStart,
									StringTable.GetString260(),
									rangeEnd,
									StringTable.GetText412()
								}));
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

		/// <summary>
		/// Throws unless the sample parses to exactly three lines with neither marker text in them,
		/// and unless the access-denied description contains the expected text.
		/// </summary>
		public static void ValidateEnvironment()
		{
			string sample = StringTable.GetText414();
			List<string> lines = ParseNetstatLines(sample, FormatPid);
			if (lines.Count != 3 || lines.Any(ContainsMarker))
			{
				throw new Exception(StringTable.GetText415());
			}
			// An access-denied error must produce the access-denied text.
			if (!DescribeSocketError(new SocketException((int)SocketError.AccessDenied), StringTable.GetString366(), IPAddress.Loopback, 6811).Contains(StringTable.GetText416()))
			{
				throw new Exception(StringTable.GetText417());
			}
		}

		/// <summary>
		/// GetProcessById throws if no process has that id, and ParseNetstatLines catches the
		/// exception.
		/// </summary>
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
