// Stand-in for the receiver hub ("Matrix"): the common commands every hub answers.
using System;
using System.Globalization;
using EVRALIX.ZALSAVIO.Common.Framework.Communication;

namespace MatrixHub
{
    public class DacssModule : IHubModule
    {
        private string _ntpServer;
        private DateTime _ntpSet;

        public void Register(Hub hub)
        {
            hub.On<MxCmdMatrixPing>(cmd => new MxRspMatrixPing());
            hub.On<MxCmdGetDacssVersion>(cmd => new MxRspGetDacssVersion(
               hub.Settings.MajorVersion, hub.Settings.MinorVersion, hub.Settings.BuildVersion));
            hub.On<MxCmdSetMatrixName>(cmd =>
            {
                hub.Name = cmd.Name;
                return new MxRspSetMatrixName();
            });
            hub.On<MxCmdMatrixReset>(cmd => new MxRspMatrixReset());
            hub.On<MxCmdSetNtpAddress>(cmd =>
            {
                _ntpServer = cmd.IpAddress;
                _ntpSet = DateTime.UtcNow;
                return new MxRspSetNtpAddress();
            });
            hub.On<MxCmdQueryNtp>(cmd => new MxRspQueryNtp(NtpqLine()));
        }

        /// <summary>
        /// The ntpq peer line of the hub's NTP server (10 fields: remote refid st t when poll reach
        /// delay offset jitter); "when" is "-" until a server is set, then the seconds since.
        /// </summary>
        private string NtpqLine()
        {
            if (_ntpServer == null)
            {
                return " 127.0.0.1       .INIT.          16 u    -   64    0    0.000    0.000   0.000";
            }
            int when = (int)(DateTime.UtcNow - _ntpSet).TotalSeconds % 64;
            return string.Format(CultureInfo.InvariantCulture, "*{0,-15} .LOCL.           1 u {1,4}   64  377    0.050    0.000   0.010",
               _ntpServer, when);
        }
    }
}
