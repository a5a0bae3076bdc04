// Stand-in for the receiver hub ("Matrix"): the console program. Settings: app settings "Hub.*" or
// arguments Name=value (Port, SsdpPort, HttpPort, Serial, Model, Manufacturer, ...); it runs until
// Ctrl+C, or for Seconds=n seconds when given.
using System;
using System.Linq;
using System.Threading;

namespace MatrixHub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HubSettings settings = HubSettings.Load(args);
            string seconds = args.FirstOrDefault(a => a.StartsWith("Seconds=", StringComparison.OrdinalIgnoreCase));
            using (ManualResetEvent stop = new ManualResetEvent(false))
            using (Hub hub = new Hub(settings))
            {
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                hub.Start();
                Console.WriteLine("MatrixHub '{0}' serial {1} model {2}: MxMessage on {3}:{4}, SSDP on udp {3}:{5}, UPnP on http {3}:{6}",
                   hub.Name, settings.Serial, settings.Model, settings.Address, settings.Port, settings.SsdpPort, settings.HttpPort);
                stop.WaitOne(seconds == null ? Timeout.Infinite : int.Parse(seconds.Substring(8)) * 1000);
            }
            return 0;
        }
    }
}
