// Stand-in for SimpleSsdp's UPnP device, service, action and argument types (package not served):
// the members MatrixNetController reads. A device is built from its UPnP description document
// (and each service's SCPD), fetched over HTTP from a loopback address only; InvokeAction makes a
// real SOAP call to the service's control URL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace SimpleSsdp
{
    public class UPnPDevice
    {
        private static readonly XNamespace Dev = "urn:schemas-upnp-org:device-1-0";

        public string Location { get; private set; }
        public Uri BaseUri { get; private set; }
        public IPEndPoint RemoteEndPoint { get; private set; }
        public IPAddress InterfaceToHost { get; private set; }
        public int Major { get; private set; }
        public int Minor { get; private set; }
        public string DeviceType { get; private set; }
        public string FriendlyName { get; private set; }
        public string Manufacturer { get; private set; }
        public string ManufacturerUrl { get; private set; }
        public string ModelDescription { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string ModelUrl { get; private set; }
        public string SerialNumber { get; private set; }
        public string UDN { get; private set; }
        public string PresentationUrl { get; private set; }
        public List<UPnPService> ServiceList { get; private set; }

        public override string ToString()
        {
            return FriendlyName + " (" + UDN + ")";
        }

        internal static UPnPDevice FromDescription(Uri location, IPEndPoint remote, IPAddress interfaceToHost)
        {
            XElement root = XElement.Parse(Http.Get(location));
            XElement device = root.Element(Dev + "device");
            string urlBase = (string)root.Element(Dev + "URLBase");
            Uri baseUri = string.IsNullOrEmpty(urlBase) ? new Uri(location, "/") : new Uri(urlBase);
            UPnPDevice result = new UPnPDevice
            {
                Location = location.ToString(),
                BaseUri = baseUri,
                RemoteEndPoint = remote,
                InterfaceToHost = interfaceToHost,
                Major = (int?)root.Element(Dev + "specVersion")?.Element(Dev + "major") ?? 1,
                Minor = (int?)root.Element(Dev + "specVersion")?.Element(Dev + "minor") ?? 0,
                DeviceType = (string)device.Element(Dev + "deviceType"),
                FriendlyName = (string)device.Element(Dev + "friendlyName"),
                Manufacturer = (string)device.Element(Dev + "manufacturer"),
                ManufacturerUrl = (string)device.Element(Dev + "manufacturerURL"),
                ModelDescription = (string)device.Element(Dev + "modelDescription"),
                ModelName = (string)device.Element(Dev + "modelName"),
                ModelNumber = (string)device.Element(Dev + "modelNumber"),
                ModelUrl = (string)device.Element(Dev + "modelURL"),
                SerialNumber = (string)device.Element(Dev + "serialNumber"),
                UDN = (string)device.Element(Dev + "UDN"),
                PresentationUrl = (string)device.Element(Dev + "presentationURL"),
            };
            XElement services = device.Element(Dev + "serviceList");
            result.ServiceList = services == null
               ? new List<UPnPService>()
               : services.Elements(Dev + "service").Select(s => UPnPService.FromDescription(s, baseUri)).ToList();
            return result;
        }
    }

    public class UPnPService
    {
        private static readonly XNamespace Dev = "urn:schemas-upnp-org:device-1-0";
        private static readonly XNamespace Svc = "urn:schemas-upnp-org:service-1-0";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        public string ServiceType { get; private set; }
        public string ServiceId { get; private set; }
        public Uri ControlUrl { get; private set; }
        public List<UPnPAction> Actions { get; private set; }

        internal static UPnPService FromDescription(XElement service, Uri baseUri)
        {
            UPnPService result = new UPnPService
            {
                ServiceType = (string)service.Element(Dev + "serviceType"),
                ServiceId = (string)service.Element(Dev + "serviceId"),
                ControlUrl = new Uri(baseUri, (string)service.Element(Dev + "controlURL")),
            };
            XElement scpd = XElement.Parse(Http.Get(new Uri(baseUri, (string)service.Element(Dev + "SCPDURL"))));
            XElement actionList = scpd.Element(Svc + "actionList");
            result.Actions = actionList == null
               ? new List<UPnPAction>()
               : actionList.Elements(Svc + "action").Select(a => new UPnPAction
               {
                   Name = (string)a.Element(Svc + "name"),
                   Arguments = (a.Element(Svc + "argumentList")?.Elements(Svc + "argument") ?? Enumerable.Empty<XElement>())
                      .Select(arg => new UPnPArgument
                      {
                          Name = (string)arg.Element(Svc + "name"),
                          Direction = (string)arg.Element(Svc + "direction"),
                      }).ToList(),
               }).ToList();
            return result;
        }

        /// <summary>
        /// Calls the action on the device (SOAP over HTTP): the "in" arguments' values are sent, the
        /// "out" arguments receive the answer. Returns the first "out" value.
        /// </summary>
        public object InvokeAction(UPnPAction action)
        {
            XNamespace u = ServiceType;
            XDocument request = new XDocument(
               new XElement(Soap + "Envelope",
                  new XAttribute(XNamespace.Xmlns + "s", Soap),
                  new XAttribute(Soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                  new XElement(Soap + "Body",
                     new XElement(u + action.Name, new XAttribute(XNamespace.Xmlns + "u", u),
                        action.Arguments.Where(a => a.Direction == "in")
                           .Select(a => new XElement(a.Name, Convert.ToString(a.Value)))))));
            string answer = Http.Post(ControlUrl, "\"" + ServiceType + "#" + action.Name + "\"",
               request.Declaration + request.ToString(SaveOptions.DisableFormatting));
            XElement response = XElement.Parse(answer).Element(Soap + "Body").Elements().First();
            object first = null;
            foreach (UPnPArgument argument in action.Arguments.Where(a => a.Direction == "out"))
            {
                XElement value = response.Elements().FirstOrDefault(e => e.Name.LocalName == argument.Name);
                argument.Value = value == null ? null : value.Value;
                first = first ?? argument.Value;
            }
            return first;
        }
    }

    public class UPnPAction
    {
        public string Name { get; set; }
        public List<UPnPArgument> Arguments { get; set; }
    }

    public class UPnPArgument
    {
        public string Name { get; set; }
        public string Direction { get; set; }
        public object Value { get; set; }
    }

    internal static class Http
    {
        public static string Get(Uri uri)
        {
            using (WebClient client = Client(uri))
            {
                return client.DownloadString(uri);
            }
        }

        public static string Post(Uri uri, string soapAction, string body)
        {
            using (WebClient client = Client(uri))
            {
                client.Headers["SOAPACTION"] = soapAction;
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=\"utf-8\"";
                return client.UploadString(uri, body);
            }
        }

        private static WebClient Client(Uri uri)
        {
            // Descriptions and actions are fetched from this machine only.
            if (!uri.IsLoopback)
            {
                throw new InvalidOperationException("UPnP description must be on a loopback address: " + uri);
            }
            return new WebClient { Proxy = null, Encoding = System.Text.Encoding.UTF8 };
        }
    }
}
