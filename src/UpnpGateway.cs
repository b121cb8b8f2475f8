/*
 * Asks a home router to forward a UDP port through UPnP. Find multicasts one SSDP search from the
 * given local address and follows the LOCATION header of each reply to its device description. The
 * first description offering a WANIPConnection or WANPPPConnection service gives a gateway holding
 * that service's absolute control URL and type. Open, Close and ExternalAddress each wrap their
 * arguments in a SOAP envelope that Call posts to that URL, waiting up to five seconds; failures
 * surface as UpnpException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace JalsaNex
{
    public sealed class UpnpException : Exception
    {
        public UpnpException(string message) : base(message) { }
    }

    /// <summary>
    /// The router as a UPnP Internet Gateway Device: found with an SSDP M-SEARCH, its description
    /// read for the WANIPConnection or WANPPPConnection control address, and asked through SOAP
    /// to forward a UDP port. Every call waits for its answer.
    /// </summary>
    public sealed class UpnpGateway
    {
        // Where the M-SEARCH goes.
        public static IPEndPoint Discovery = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        private const string Device = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";

        /// <summary>
        /// The absolute control URL that every SOAP call posts to.
        /// </summary>
        private readonly string control;
        /// <summary>
        /// The service type URN, used as the action's namespace and in the SOAPAction header.
        /// </summary>
        private readonly string service;

        public string Model { get; private set; }

        private UpnpGateway(string control, string service, string model)
        {
            this.control = control;
            this.service = service;
            Model = model;
        }

        // Null when no gateway answers within the time.
        public static UpnpGateway Find(IPAddress inside, int timeoutMs)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Binding to the inside address makes the search leave from that interface,
                    // and port 0 takes a free port that the replies come back to.
                    socket.Bind(new IPEndPoint(inside, 0));
                    // MX: 2 lets devices delay their reply by up to two seconds, so a timeout
                    // below that can miss a gateway that is there.
                    byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + Device + "\r\n\r\n");
                    socket.SendTo(search, Discovery);
                    DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    var buffer = new byte[4096];
                    while (true)
                    {
                        // The remaining wait is recomputed after each reply; Poll takes
                        // microseconds, so 1800 ms left waits 1,800,000 µs.
                        int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead)) return null;
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int read = socket.ReceiveFrom(buffer, ref from);
                        string location = Header(Encoding.ASCII.GetString(buffer, 0, read), "LOCATION");
                        // A reply without LOCATION, or whose description has no WAN connection
                        // service, is skipped and the wait goes on. A description that cannot be
                        // read or parsed throws out of Find instead.
                        var gateway = location == null ? null : Describe(location);
                        if (gateway != null) return gateway;
                    }
                }
            }
            catch (SocketException e) { throw new UpnpException("The router search failed: " + e.Message); }
        }

        public void Open(int port, IPAddress inside, int leaseSeconds)
        {
            // External and internal port are the same number, and the empty NewRemoteHost asks for
            // traffic from any remote host.
            Call("AddPortMapping", "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + Number(port) +
                "</NewExternalPort><NewProtocol>UDP</NewProtocol><NewInternalPort>" + Number(port) +
                "</NewInternalPort><NewInternalClient>" + inside + "</NewInternalClient><NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>IGI 2 server</NewPortMappingDescription><NewLeaseDuration>" + Number(leaseSeconds) + "</NewLeaseDuration>");
        }

        public IPAddress ExternalAddress()
        {
            IPAddress address;
            var answer = Call("GetExternalIPAddress", "");
            var node = answer.GetElementsByTagName("NewExternalIPAddress");
            return node.Count > 0 && IPAddress.TryParse(node[0].InnerText.Trim(), out address) ? address : null;
        }

        public void Close(int port)
        {
            Call("DeletePortMapping", "<NewRemoteHost></NewRemoteHost><NewExternalPort>" + Number(port) + "</NewExternalPort><NewProtocol>UDP</NewProtocol>");
        }

        private static string Number(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        private static string Header(string response, string name)
        {
            foreach (var line in response.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }

        // The gateway the description at location offers; null when it has no WAN connection.
        private static UpnpGateway Describe(string location)
        {
            var xml = new XmlDocument();
            try
            {
                using (var client = new WebClient()) xml.LoadXml(client.DownloadString(location));
            }
            catch (WebException e) { throw new UpnpException("The router's description at " + location + " could not be read: " + e.Message); }
            catch (XmlException e) { throw new UpnpException("The router's description at " + location + " is not valid: " + e.Message); }
            string model = "";
            foreach (XmlElement name in xml.GetElementsByTagName("modelName")) { model = name.InnerText.Trim(); break; }
            foreach (XmlElement service in xml.GetElementsByTagName("service"))
            {
                string type = Child(service, "serviceType");
                // The colons around the name match any version, such as :WANIPConnection:1 or :2,
                // and the first matching service in document order wins.
                if (type.Contains(":WANIPConnection:") || type.Contains(":WANPPPConnection:"))
                    return new UpnpGateway(new Uri(new Uri(location), Child(service, "controlURL")).AbsoluteUri, type, model);
            }
            return null;
        }

        private static string Child(XmlElement parent, string name)
        {
            // Matched by local name, so namespace prefixes do not matter; only direct children
            // count, and a missing child gives "".
            foreach (XmlNode node in parent.ChildNodes) if (node.LocalName == name) return node.InnerText.Trim();
            return "";
        }

        private XmlDocument Call(string action, string arguments)
        {
            // The action and arguments go in as raw text, so arguments must already be well-formed
            // XML; the callers here put in only numbers and an IP address.
            string body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + service + "\">" + arguments + "</u:" + action + "></s:Body></s:Envelope>";
            var request = (HttpWebRequest)WebRequest.Create(control);
            request.Method = "POST";
            request.Timeout = 5000;
            request.ContentType = "text/xml; charset=\"utf-8\"";
            request.Headers["SOAPAction"] = "\"" + service + "#" + action + "\"";
            var xml = new XmlDocument();
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) xml.LoadXml(reader.ReadToEnd());
                return xml;
            }
            catch (WebException e)
            {
                string description = null;
                try
                {
                    // The router's UPnP error body names the reason in errorDescription. With no
                    // response, as on a timeout, or a body that is not XML, the catch below leaves
                    // description null.
                    using (var reader = new StreamReader(e.Response.GetResponseStream())) xml.LoadXml(reader.ReadToEnd());
                    var node = xml.GetElementsByTagName("errorDescription");
                    if (node.Count > 0) description = node[0].InnerText.Trim();
                }
                catch (Exception) { }
                // A refusal with errorDescription ConflictInMappingEntry gives "The router refused
                // AddPortMapping: ConflictInMappingEntry."; without one, the WebException message
                // follows in parentheses.
                throw new UpnpException("The router refused " + action + (description != null ? ": " + description + "." : " (" + e.Message + ")."));
            }
            catch (XmlException e) { throw new UpnpException("The router's answer to " + action + " is not valid: " + e.Message); }
        }
    }
}
