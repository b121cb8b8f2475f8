// Stand-in for a home router's UPnP Internet Gateway Device: answers an SSDP M-SEARCH on UDP
// with the LOCATION of its description, serves that description over HTTP, and keeps a table of
// UDP port mappings that the WANIPConnection SOAP calls change.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public sealed class Router : HttpService
    {
        private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        private readonly UdpClient ssdp;
        // The address GetExternalIPAddress gives.
        public string ExternalAddress = "198.51.100.20";
        // External port -> internal client and lease seconds.
        public readonly Dictionary<int, string> Mappings = new Dictionary<int, string>();
        public int Leases;

        public Router(int ssdpPort, int httpPort) : base(httpPort)
        {
            ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
            new Thread(Discover) { IsBackground = true }.Start();
        }

        public IPEndPoint Discovery { get { return (IPEndPoint)ssdp.Client.LocalEndPoint; } }

        private void Discover()
        {
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = ssdp.Receive(ref from); }
                catch (Exception) { return; }
                string search = Encoding.ASCII.GetString(data);
                if (!search.StartsWith("M-SEARCH") || search.IndexOf("InternetGatewayDevice", StringComparison.Ordinal) < 0) continue;
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nLOCATION: " + Url + "desc.xml\r\n\r\n");
                ssdp.Send(answer, answer.Length, from);
            }
        }

        protected override void Handle(HttpListenerContext context, byte[] body)
        {
            if (context.Request.HttpMethod == "GET")
            {
                Answer(context, 200, "text/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                    "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><modelName>Loopback Router</modelName><deviceList><device><deviceList><device>" +
                    "<serviceList><service><serviceType>" + Service + "</serviceType><controlURL>/ctl/IPConn</controlURL></service></serviceList>" +
                    "</device></deviceList></device></deviceList></device></root>"));
                return;
            }
            string soap = Encoding.UTF8.GetString(body);
            string action = Regex.Match(context.Request.Headers["SOAPAction"] ?? "", "#(\\w+)").Groups[1].Value;
            string port = Value(soap, "NewExternalPort"), protocol = Value(soap, "NewProtocol");
            string result = "";
            int number;
            if (action == "GetExternalIPAddress")
                result = "<NewExternalIPAddress>" + ExternalAddress + "</NewExternalIPAddress>";
            else if ((action == "AddPortMapping" || action == "DeletePortMapping") && int.TryParse(port, out number) && number > 0 && protocol == "UDP")
            {
                if (action == "DeletePortMapping")
                {
                    if (!Mappings.Remove(number)) { Fault(context, 714, "NoSuchEntryInArray"); return; }
                }
                else if (Value(soap, "NewInternalPort") != port) { Fault(context, 724, "SamePortValuesRequired"); return; }
                else
                {
                    // NewLeaseDuration is ignored, so the mapping keeps only the internal client
                    // and never expires, unlike a gateway that honours the lease.
                    Mappings[number] = Value(soap, "NewInternalClient");
                    Leases++;
                }
            }
            else { Fault(context, 402, "Invalid Args"); return; }
            Answer(context, 200, "text/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action +
                "Response xmlns:u=\"" + Service + "\">" + result + "</u:" + action + "Response></s:Body></s:Envelope>"));
        }

        private static string Value(string soap, string name)
        {
            return Regex.Match(soap, "<" + name + ">([^<]*)</" + name + ">").Groups[1].Value;
        }

        private static void Fault(HttpListenerContext context, int code, string description)
        {
            Answer(context, 500, "text/xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
                "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>" + code +
                "</errorCode><errorDescription>" + description + "</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>"));
        }

        public override void Dispose()
        {
            ssdp.Close();
            base.Dispose();
        }
    }
}
