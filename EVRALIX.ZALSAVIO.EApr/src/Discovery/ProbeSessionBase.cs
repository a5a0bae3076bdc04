/*
 * Runs a TCP probe session against a device: a worker thread runs the subclass's RunLoop, and the
 * session sends short ASCII commands and reads fixed-length replies. ConnectSocket must succeed
 * before SendCommand or WaitForResponse are used, since all of them share the one socket in link.
 * ReadDeviceInfo chains three send-and-wait exchanges and unpacks the returned 32-bit values into
 * type, serial number and two encoded dates. StartWorker and StopWorker guard the thread through
 * the worker field and signal through runGate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVRALIX.Common.Logging;
using EVRALIX.ZALSAVIO.EApr;

namespace Discovery
{
	internal abstract class ProbeSessionBase
	{
		protected const int IoTimeoutMs = 1000;
		protected const int ConnectTimeoutMs = 1000;
		protected const int ResponseBufferSize = 100;
		protected const int ResponseHeaderLength = 14;
		protected const int TerminatorByte = 13;
		protected const int CommandValueOffset = 5;
		protected const string CmdQueryIn = "*00IN\r";
		protected const string CmdQueryP4 = "*00P4\r  ";
		protected const string CmdQueryS = "*00S=\r";
		protected const string CmdQueryP = "*00P=\r";
		protected const string CmdQueryA = "*00A=\r";
		protected const string CmdQueryB = "*00B=\r";
		protected const string CmdQueryC = "*00C=\r";
		protected const string CmdQueryD = "*00D=\r";
		protected const string CmdReadB = "?01B=";
		protected const string CmdReadC = "?01C=";
		protected const string CmdReadD = "?01D=";
		protected const string LineTerminator = "\r";
		/// <summary>
		/// Starts signaled; StartWorker resets it before launching the thread and StopWorker sets
		/// it before joining.
		/// </summary>
		protected ManualResetEvent runGate = new ManualResetEvent(true);
		/// <summary>
		/// Created by ConnectSocket and set to null there when connecting fails, so later sends and
		/// reads throw and are reported as failures.
		/// </summary>
		protected Socket link;
		protected Thread worker;
		protected string sessionTag;

		public abstract void RunLoop();

		public bool StartWorker()
		{
			// worker is cleared only by StopWorker after a finished join, so a second start is
			// refused until then.
			if (worker != null) return false; // SetupConnectionThread already started or still in progress
			try
			{
				runGate.Reset();
				worker = new Thread(WorkerEntry);
				if (worker == null)
				{
                    return false;
				}

				worker.Start();
			}
			catch (Exception ex)
			{
				SystemLogger.Instance.LogInfo("SetupConnectionThread exception: Unexpected exception: " + ex.GetType());
				return false;
			}
			return true;
		}

		public void StopWorker()
		{
			if (worker == null) return;

			try
			{
				runGate.Set();
				// Waits up to five seconds for RunLoop to return before aborting the thread.
				if (!worker.Join(TimeSpan.FromSeconds(5)))
				{
					SystemLogger.Instance.LogError("StopSocket exception: Thread join timeout! Killing Thread!");
					worker.Abort();
				}
				// Skipped if Join or Abort throws, which leaves worker set and makes StartWorker
				// keep returning false.
				worker = null;
			}
			catch (Exception ex)
			{
				SystemLogger.Instance.LogInfo("StopSocket exception: Unexpected exception: " + ex.GetType());
			}
		}

		// SetupConnectionThread procedure: needed to establish then remain connection to the EApr
		private void WorkerEntry()
		{
			RunLoop();
		}

		public void CloseSocket()
		{
			link?.Close();
		}

		public AserrType ConnectSocket(IPAddress address, int port)
		{
			AserrType result = AserrType.AserrNoError;

			try
			{
				// A new socket replaces link on every call; the send and receive timeouts set here
				// also bound each blocking Receive in WaitForResponse.
				link = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
				{
					ExclusiveAddressUse = true,
					Blocking = true,
					SendTimeout = ConnectTimeoutMs,
					ReceiveTimeout = ConnectTimeoutMs
				};
				// The connect runs asynchronously and is waited on for ConnectTimeoutMs; a wait
				// that ends in time can still leave the socket unconnected, which the next branch
				// checks.
				if (!link.BeginConnect(address, port, null, null).AsyncWaitHandle.WaitOne(ConnectTimeoutMs, true))
				{
					result = AserrType.AserrUnexplainedConnectionLost;
				}
				else if (!link.Connected)
				{
					result = AserrType.AserrUnexplainedConnectionLost;
				}
			}
			catch (ThreadAbortException)
			{
				result = AserrType.AserrUnexplainedConnectionLost;
			}
			catch (SocketException)
			{
				result = AserrType.AserrUnexplainedConnectionLost;
			}
			catch (Exception ex)
			{
				result = AserrType.AserrUnexplainedConnectionLost;
				SystemLogger.Instance.LogInfo("SetupConnectionInterrogation exception: Unexpected exception:" + ex.GetType());
			}
			finally
			{
				// Any failure path closes and drops the socket, so link is non-null only after a
				// successful connect.
				if (result != AserrType.AserrNoError)
				{
					link.Close();
					link = null;
				}
			}
			return result;
		}

		public EVRALIX.ZALSAVIO.EApr.AmbientDevice ReadDeviceInfo(IPAddress address)
		{
			uint typeReply;

			// Get device type code
			if (SendCommand(CmdReadD) != AserrType.AserrNoError) return null;
			// Each reply is matched against its own expected prefix; a failure at any of the three
			// steps returns null with no partial device.
			if (!WaitForResponse("*00P4", out typeReply)) return null;

			uint serialReply;

			// Get device manufacture date
			if (SendCommand(CmdReadC) != AserrType.AserrNoError) return null;
			if (!WaitForResponse("*00P=", out serialReply)) return null;

			uint calibrationReply;
			if (SendCommand(CmdReadB) != AserrType.AserrNoError) return null;
			if (!WaitForResponse("*00A=", out calibrationReply)) return null;

			uint serialNumber;
			ushort manufactureCode;

			// The upper 16 bits of the first reply pick how the second reply is split; e.g.
			// 0x80010000 gives type code 0x8001.
			var typeCode = (ushort)((typeReply & 0xFFFF0000) >> 16);
			switch (typeCode)
			{
				case 0x8001:
				{
					// For 0x8001, a serial reply of 0x12345678 gives serial number 0x1234 and
					// manufacture code 0x5678.
					serialNumber = (ushort)((serialReply & 0xFFFF0000) >> 16);
					manufactureCode = (ushort)(serialReply & 0x0000FFFF);
					break;
				}
				case 0x8002:
				{
					manufactureCode = (ushort)(typeReply & 0x0000FFFF);
					// For 0x8002 the whole second reply is the serial number and the manufacture
					// code comes from the low half of the first reply.
					serialNumber = serialReply;
					break;
				}
				default:
				{
					return null;
				}
			}
			var calibrationCode = (ushort)(calibrationReply & 0x0000FFFF); //this is the calibration date

			return new EVRALIX.ZALSAVIO.EApr.AmbientDevice(typeCode, serialNumber, address)
			{
				ManufactureDate = DecodeDate(manufactureCode),
				CalibrationDate = DecodeDate(calibrationCode)
			};
		}

		public AserrType SendCommand(string command)
		{
			AserrType result = AserrType.AserrNoError;

			try
			{
				// An empty command sends nothing and still reports success.
				if (command.Length > 0)
				{
					byte[] bytes = System.Text.Encoding.ASCII.GetBytes(command);
					link.Send(bytes);
				}
			}
			catch (Exception ex)
			{
				result = AserrType.AserrUnexplainedConnectionLost;
				SystemLogger.Instance.LogInfo("WriteToEApr exception: Unexpected exception: " + ex.GetType());
			}
			return result;
		}

		public bool WaitForResponse(string expected, out uint value)
		{
			value = 0u;
			// The loop also ends on the deadline, but each Receive can block for the socket's
			// receive timeout, and a timeout there throws and returns false.
			var deadline = DateTime.UtcNow.Add(DiscoveryConfig.OneSecondInterval);
			var received = 0;

			try
			{
				var buffer = new byte[ResponseBufferSize];
				var found = false;
				do
				{
					// Each read asks for at most 14 more bytes at offset received; a reply longer than
					// the 100-byte buffer makes Receive throw, which is caught below and reported
					// as failure.
					received += link.Receive(buffer, received, ResponseHeaderLength, SocketFlags.None);
					if (received >= ResponseHeaderLength)
					{
						// The whole buffer is decoded, so unfilled bytes appear as NUL characters
						// and never match the expected text.
						var reply = System.Text.Encoding.ASCII.GetString(buffer);
						var containsExpected = reply.Contains(expected);
						var matchIndex = reply.IndexOf(expected, StringComparison.Ordinal);
						// A match needs the full 14-byte reply received after the expected text
						// starts, ending in carriage return (13). Example: text found at index 0
						// needs received >= 14 and byte 13 equal to 13.
						if (containsExpected && matchIndex + ResponseHeaderLength <= received && buffer[matchIndex + ResponseHeaderLength - 1] == TerminatorByte)
						{
							found = true;
						}
					}
				} while (DateTime.UtcNow < deadline && !found);
				if (found)
				{
					value = 0u;
					var reply = System.Text.Encoding.ASCII.GetString(buffer);
					// The 8 hex digits start CommandValueOffset characters past the matched text.
					var hexDigits = reply.Substring(reply.IndexOf(expected, StringComparison.Ordinal) + CommandValueOffset, 8);
					value = ParseHexValue(hexDigits);
					return true;
				}
				SystemLogger.Instance.LogWarning("WriteToEApr timeout: Timeout waiting for {0} {1} {2}", expected, received, System.Text.Encoding.ASCII.GetString(buffer));
				return false;
			}
			catch (SocketException ex)
			{
				SystemLogger.Instance.LogInfo("ReadFromEApr: Socket exception: " + ex);
				return false;
			}
			catch (Exception ex)
			{
				SystemLogger.Instance.LogInfo("ReadFromEApr exception: Unexpected exception: " + ex.GetType());
				return false;
			}
		}

		private uint ParseHexValue(string hex)
		{
			// Combines four hex byte pairs high to low; "0012ABCD" gives 0x0012ABCD.
			return (((uint)HexByte(hex[0], hex[1]) << 8 | HexByte(hex[2], hex[3])) << 16) | (((uint)HexByte(hex[4], hex[5]) << 8 | HexByte(hex[6], hex[7])));
		}

		private DateTime DecodeDate(ushort code)
		{
			DateTime result;

			// A zero code means no date and gives DateTime.MinValue.
			if (code == 0)
			{
				result = DateTime.MinValue;
			}
			else if ((0x8000 & code) == 0)
			{
				var yearTens = (code & 0xF000) >> 12;
				var yearUnits = (code & 0x0F00) >> 8;
				var weekTens = (code & 0x00F0) >> 4;
				var weekUnits = code & 0x000F;
				// Clear top bit holds a BCD year and week; 0x2315 gives year 2000 + 2*10 + 3 and
				// adds 15 weeks (105 days) to January 1, while a tens digit of 9 or more uses
				// 1900.
				var year = yearTens < 9 ? 2000 + yearTens * 10 + yearUnits : 1900 + yearTens * 10 + yearUnits;
				var weeks = weekTens * 10 + weekUnits;
				var timeSpan = new TimeSpan(weeks * 7, 0, 0, 0);
				result = new DateTime(year, 1, 1) + timeSpan;
			}
			else
			{
				// Set top bit holds a day count from 1980-01-01 in the low 15 bits; 0x8064 adds
				// 100 days.
				var days = code & 0x7FFF;
				result = new DateTime(1980, 1, 1);
				result += TimeSpan.FromDays(days);
			}
			return result;
		}

		public byte HexNibble(char digit)
		{
			// Any character other than 0-9, A-F or a-f falls through the switch and yields 0.
			byte result = 0;
			switch (digit)
			{
				case '0':
					result = 0;
					break;
				case '1':
					result = 1;
					break;
				case '2':
					result = 2;
					break;
				case '3':
					result = 3;
					break;
				case '4':
					result = 4;
					break;
				case '5':
					result = 5;
					break;
				case '6':
					result = 6;
					break;
				case '7':
					result = 7;
					break;
				case '8':
					result = 8;
					break;
				case '9':
					result = 9;
					break;
				case 'A':
				case 'a':
					result = 10;
					break;
				case 'B':
				case 'b':
					result = 11;
					break;
				case 'C':
				case 'c':
					result = 12;
					break;
				case 'D':
				case 'd':
					result = 13;
					break;
				case 'E':
				case 'e':
					result = 14;
					break;
				case 'F':
				case 'f':
					result = 15;
					break;
			}
			return result;
		}

		public byte HexByte(char high, char low)
		{
			// High nibble shifted by four; 'A' and '5' give 0xA5.
			return (byte)(HexNibble(high) << 4 | HexNibble(low));
		}

		public ushort HexWord(char[] hex)
		{
			// Reads only the first four characters, big-endian; "12AB" gives 0x12AB.
			return (ushort)((HexByte(hex[0], hex[1]) << 8) | (HexByte(hex[2], hex[3])));
		}
	}
}
