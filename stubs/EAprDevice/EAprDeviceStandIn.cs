// Stand-in for the EApr instrument (a networked sound level meter) as the EApr plug-in (007)
// reaches it: it answers the UDP search request with a 24-byte reply, answers the ASCII
// identification commands on its TCP command port, and then streams its level readings.
// It listens on the address it is given (127.0.0.1 here) and never sends anywhere else.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EAprDevice
{
    public sealed class EAprDeviceStandIn : IDisposable
    {
        private const ushort VendorId = 0x4109;
        private readonly UdpClient _udp;
        private readonly TcpListener _tcp;
        private readonly List<Thread> _threads = new List<Thread>();
        private readonly List<Socket> _sockets = new List<Socket>();
        private volatile bool _stopped;

        /// <param name="address">Address it listens on (UDP search and TCP commands).</param>
        /// <param name="searchPort">UDP port of the search; 0 picks a free one (see SearchPort).</param>
        /// <param name="commandPort">TCP port of the commands; 0 picks a free one (see CommandPort).</param>
        public EAprDeviceStandIn(IPAddress address, int searchPort, int commandPort, ushort typeCode, uint serialNumber)
        {
            TypeCode = typeCode;
            SerialNumber = serialNumber;
            ManufactureDate = new DateTime(2020, 1, 1);
            CalibrationDate = new DateTime(2024, 6, 1);
            Level = 40f;

            _udp = new UdpClient(new IPEndPoint(address, searchPort));
            _tcp = new TcpListener(address, commandPort);
            _tcp.Start();
            SearchPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            CommandPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;

            Start(SearchLoop);
            Start(AcceptLoop);
        }

        public int SearchPort { get; private set; }

        public int CommandPort { get; private set; }

        /// <summary>0x8001: 16-bit serial number; 0x8002: 32-bit serial number.</summary>
        public ushort TypeCode { get; private set; }

        public uint SerialNumber { get; private set; }

        public DateTime ManufactureDate { get; set; }

        public DateTime CalibrationDate { get; set; }

        /// <summary>The level (dB, 0..1310.71) it streams, ten readings a second.</summary>
        public float Level { get; set; }

        public int SearchRequests { get; private set; }

        private void Start(ThreadStart loop)
        {
            var thread = new Thread(loop) { IsBackground = true, Name = "EApr stand-in" };
            lock (_threads) _threads.Add(thread);
            thread.Start();
        }

        private void SearchLoop()
        {
            while (!_stopped)
            {
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = _udp.Receive(ref from);
                    if (request.Length != 8 || request[0] != 1)
                        continue;
                    SearchRequests++;

                    var reply = new byte[24];
                    reply[0] = 2;
                    reply[3] = 24;
                    BitConverter.GetBytes(SerialNumber ^ 0xEA000000u).CopyTo(reply, 8);   // device id
                    BitConverter.GetBytes(VendorId).CopyTo(reply, 12);
                    BitConverter.GetBytes(TypeCode).CopyTo(reply, 14);                      // payload
                    BitConverter.GetBytes(SerialNumber).CopyTo(reply, 20);
                    _udp.Send(reply, reply.Length, from);
                }
                catch (Exception)
                {
                    if (_stopped) return;
                }
            }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                try
                {
                    Socket socket = _tcp.AcceptSocket();
                    lock (_sockets) _sockets.Add(socket);
                    Start(() => Serve(socket));
                }
                catch (Exception)
                {
                    if (_stopped) return;
                }
            }
        }

        /// <summary>
        /// Answers ?01D= (type), ?01C= (serial and manufacture date), ?01B= (calibration date),
        /// each with a 14-character frame (5-character marker, 8 hex digits, CR); after the last one
        /// it streams readings "\r" + marker + '0' + three 6-bit characters of the level * 100.
        /// </summary>
        private void Serve(Socket socket)
        {
            var pending = new StringBuilder();
            var buffer = new byte[100];
            bool streaming = false;
            try
            {
                socket.ReceiveTimeout = 100;
                while (!_stopped)
                {
                    try
                    {
                        int n = socket.Receive(buffer);
                        if (n == 0)
                            return;
                        pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                    {
                    }

                    string text = pending.ToString();
                    int end = text.LastIndexOf('=');
                    if (end >= 4)
                    {
                        foreach (string command in text.Substring(0, end + 1).Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries))
                            streaming |= Answer(socket, command);
                        pending.Remove(0, end + 1);
                    }

                    if (streaming)
                        socket.Send(Encoding.ASCII.GetBytes(ReadingFrame(Level)));
                }
            }
            catch (Exception)
            {
                // The plug-in closed the connection.
            }
            finally
            {
                socket.Close();
            }
        }

        private bool Answer(Socket socket, string command)
        {
            uint serial16 = SerialNumber & 0xFFFF;
            switch (command.Trim('\r', ' '))
            {
                case "01D=":
                    uint type = (uint)TypeCode << 16 | (TypeCode == 0x8002 ? EncodeDate(ManufactureDate) : 0u);
                    socket.Send(Frame("*00P4", type));
                    return false;
                case "01C=":
                    uint second = TypeCode == 0x8002 ? SerialNumber : serial16 << 16 | EncodeDate(ManufactureDate);
                    socket.Send(Frame("*00P=", second));
                    return false;
                case "01B=":
                    socket.Send(Frame("*00A=", EncodeDate(CalibrationDate)));
                    Thread.Sleep(200);
                    return true;
                default:
                    return false;
            }
        }

        private static byte[] Frame(string marker, uint value)
        {
            return Encoding.ASCII.GetBytes(marker + value.ToString("X8") + "\r");
        }

        /// <summary>Days since 1 Jan 1980 with the top bit set.</summary>
        private static uint EncodeDate(DateTime date)
        {
            return 0x8000u | (uint)(date - new DateTime(1980, 1, 1)).TotalDays;
        }

        private static string ReadingFrame(float level)
        {
            uint v = (uint)Math.Round(level * 100) & 0x1FFFF;
            return new string(new[] { '\r', '&', '0', (char)(0x40 | (v >> 12)), (char)(0x40 | ((v >> 6) & 0x3F)), (char)(0x40 | (v & 0x3F)) });
        }

        public void Dispose()
        {
            _stopped = true;
            _udp.Close();
            _tcp.Stop();
            lock (_sockets)
                foreach (var socket in _sockets)
                    socket.Close();
            lock (_threads)
                foreach (var thread in _threads)
                    thread.Join(1000);
        }
    }
}
