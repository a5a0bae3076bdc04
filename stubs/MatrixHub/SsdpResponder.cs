// Stand-in for the receiver hub ("Matrix"): how it advertises itself. Answers SSDP M-SEARCH requests
// on a loopback UDP port and serves its UPnP description, service description and SOAP control
// (GetDeviceFreq, GetActiveMcssIp) over HTTP on loopback.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace MatrixHub
{
    public class SsdpResponder : IDisposable
    {
        public const string DeviceType = "urn:schemas-upnp-org:device:Matrix:1";
        public const string ServiceType = "urn:schemas-upnp-org:service:MatrixControl:1";

        private readonly Hub _hub;
        private readonly string _udn;
        private UdpClient _udp;
        private HttpListener _http;

        public SsdpResponder(Hub hub)
        {
            _hub = hub;
            _udn = "uuid:" + new Guid((int)hub.Settings.Serial, 0, 0, new byte[8]).ToString();
        }

        private HubSettings Settings
        {
            get { return _hub.Settings; }
        }

        private string BaseUrl
        {
            get { return string.Format(CultureInfo.InvariantCulture, "http://{0}:{1}/", Settings.Address, Settings.HttpPort); }
        }

        public void Start()
        {
            _http = new HttpListener();
            _http.Prefixes.Add(BaseUrl);
            _http.Start();
            new Thread(ServeHttp) { IsBackground = true, Name = "MatrixHub HTTP" }.Start();

            _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Settings.Address), Settings.SsdpPort));
            new Thread(ServeSsdp) { IsBackground = true, Name = "MatrixHub SSDP" }.Start();
        }

        private void ServeSsdp()
        {
            try
            {
                while (true)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    string request = Encoding.ASCII.GetString(_udp.Receive(ref remote));
                    if (!request.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string st = null;
                    foreach (string line in request.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (line.StartsWith("ST:", StringComparison.OrdinalIgnoreCase)) st = line.Substring(3).Trim();
                    }
                    if (st != "ssdp:all" && st != "upnp:rootdevice" && st != DeviceType && st != _udn)
                    {
                        continue;
                    }
                    string answer = "HTTP/1.1 200 OK\r\n" +
                                    "CACHE-CONTROL: max-age=1800\r\n" +
                                    "EXT:\r\n" +
                                    "LOCATION: " + BaseUrl + "description.xml\r\n" +
                                    "SERVER: MatrixHub/1.0 UPnP/1.0\r\n" +
                                    "ST: " + st + "\r\n" +
                                    "USN: " + _udn + "::" + st + "\r\n\r\n";
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    _udp.Send(bytes, bytes.Length, remote);
                }
            }
            catch (SocketException)
            {
                // closed
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ServeHttp()
        {
            try
            {
                while (_http.IsListening)
                {
                    HttpListenerContext context = _http.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    string body;
                    int status = 200;
                    if (path == "/description.xml") body = Description();
                    else if (path == "/scpd.xml") body = ServiceDescription();
                    else if (path == "/control" && context.Request.HttpMethod == "POST") body = Control(context.Request);
                    else { status = 404; body = string.Empty; }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "text/xml; charset=\"utf-8\"";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private string Description()
        {
            XNamespace d = "urn:schemas-upnp-org:device-1-0";
            return new XDocument(new XElement(d + "root",
               new XElement(d + "specVersion", new XElement(d + "major", 1), new XElement(d + "minor", 0)),
               new XElement(d + "URLBase", BaseUrl),
               new XElement(d + "device",
                  new XElement(d + "deviceType", DeviceType),
                  new XElement(d + "friendlyName", _hub.Name),
                  new XElement(d + "manufacturer", Settings.Manufacturer),
                  new XElement(d + "manufacturerURL", BaseUrl),
                  new XElement(d + "modelDescription", "Receiver hub stand-in"),
                  new XElement(d + "modelName", "MatrixHub"),
                  new XElement(d + "modelNumber", Settings.Model.ToString(CultureInfo.InvariantCulture)),
                  new XElement(d + "modelURL", BaseUrl),
                  new XElement(d + "serialNumber", Settings.Serial.ToString(CultureInfo.InvariantCulture)),
                  new XElement(d + "UDN", _udn),
                  new XElement(d + "presentationURL", BaseUrl),
                  new XElement(d + "serviceList",
                     new XElement(d + "service",
                        new XElement(d + "serviceType", ServiceType),
                        new XElement(d + "serviceId", "urn:upnp-org:serviceId:MatrixControl"),
                        new XElement(d + "SCPDURL", "/scpd.xml"),
                        new XElement(d + "controlURL", "/control"),
                        new XElement(d + "eventSubURL", "/event")))))).ToString();
        }

        private static string ServiceDescription()
        {
            XNamespace s = "urn:schemas-upnp-org:service-1-0";
            Func<string, string, XElement> action = (name, outArg) => new XElement(s + "action",
               new XElement(s + "name", name),
               new XElement(s + "argumentList", new XElement(s + "argument",
                  new XElement(s + "name", outArg), new XElement(s + "direction", "out"),
                  new XElement(s + "relatedStateVariable", outArg))));
            return new XDocument(new XElement(s + "scpd",
               new XElement(s + "specVersion", new XElement(s + "major", 1), new XElement(s + "minor", 0)),
               new XElement(s + "actionList", action("GetDeviceFreq", "CurrentFreq"), action("GetActiveMcssIp", "IPAddress")),
               new XElement(s + "serviceStateTable",
                  new XElement(s + "stateVariable", new XElement(s + "name", "CurrentFreq"), new XElement(s + "dataType", "string")),
                  new XElement(s + "stateVariable", new XElement(s + "name", "IPAddress"), new XElement(s + "dataType", "string"))))).ToString();
        }

        private string Control(HttpListenerRequest request)
        {
            string soapAction = (request.Headers["SOAPACTION"] ?? string.Empty).Trim('"');
            string name = soapAction.Substring(soapAction.IndexOf('#') + 1);
            using (StreamReader reader = new StreamReader(request.InputStream))
            {
                reader.ReadToEnd();
            }
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace u = ServiceType;
            XElement result = new XElement(u + (name + "Response"), new XAttribute(XNamespace.Xmlns + "u", u));
            if (name == "GetDeviceFreq") result.Add(new XElement("CurrentFreq", Settings.Frequency));
            else if (name == "GetActiveMcssIp") result.Add(new XElement("IPAddress", _hub.ActiveClientIp));
            return new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
               new XElement(soap + "Body", result))).ToString();
        }

        public void Dispose()
        {
            if (_udp != null)
            {
                _udp.Close();
                _udp = null;
            }
            if (_http != null)
            {
                _http.Close();
                _http = null;
            }
        }
    }
}
