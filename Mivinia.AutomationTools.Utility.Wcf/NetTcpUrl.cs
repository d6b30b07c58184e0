using System;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>WCF client/server service url.</summary>
    public class NetTcpUrl
    {
        // constructors /////////////////////////////////////////////////////////////////

        /// <summary>Construct an WcfServiceUrl instance.</summary>
        /// <param name="host">Hostname or IP address.</param>
        /// <param name="port">IP port number.</param>
        /// <param name="urlPath">Service url path.</param>
        /// <exception cref="ArgumentNullException"><paramref name="host"/> is null.</exception>
        /// <exception cref="ArgumentEmptyException"><paramref name="host"/> is an empty string or contains only whitespace.</exception>
        public NetTcpUrl(string host, uint port, string urlPath)
        {
            // Only host is validated here; port and urlPath are stored as given, so port 0 or a
            // null urlPath are accepted.
            Requires.NotEmpty(host, "host");

            Host = host;
            Port = port;
            UrlPath = urlPath;
        }

        // properties ///////////////////////////////////////////////////////////////////

        /// <summary>Host.</summary>
        public string Host { get; }

        /// <summary>Port.</summary>
        public uint Port { get; }

        /// <summary>UrlPath.</summary>
        public string UrlPath { get; }

        // methods //////////////////////////////////////////////////////////////////////

        /// <summary>Format string with WcfServiceUrl information.</summary>
        /// <returns>Formatted string.</returns>
        public override string ToString()
        {
            return string.Format("net.tcp://{0}:{1}/{2}", Host, Port, UrlPath);
        }

        /// <summary>Serialize WcfServiceUrl to XElement instance.</summary>
        /// <returns>XElement instance.</returns>
        public XElement ToXElement(string name)
        {
            // Attribute names must match those read by FromXElement. XAttribute rejects a null
            // value, so UrlPath must be set.
            return
                new XElement(
                    name,
                    new XAttribute("Host", Host),
                    new XAttribute("Port", Port),
                    new XAttribute("UrlPath", UrlPath));
        }

        /// <summary>Deserialize <see cref="NetTcpUrl"/> object from a <see cref="XElement"/> instance.</summary>
        /// <param name="element">XElement to deserialize from.</param>
        /// <returns>NetTcpUrl instance.</returns>
        public static NetTcpUrl FromXElement(XElement element)
        {
            // A missing attribute makes Attribute() return null and this line throw. A non-numeric
            // Port fails the uint cast.
            string host = element.Attribute("Host").Value;
            uint port = (uint)element.Attribute("Port");
            string urlPath = element.Attribute("UrlPath").Value;

            // Goes through the constructor, so an empty Host is rejected here too.
            return new NetTcpUrl(host, port, urlPath);
        }

        /// <summary>Clone WcfServiceUrl and override host.</summary>
        /// <param name="host">Host override.</param>
        /// <returns>New WCF service url.</returns>
        public NetTcpUrl WithHost(string host)
        {
            // Properties are get-only, so each With* method returns a new instance and leaves this
            // one unchanged.
            return new NetTcpUrl(host, Port, UrlPath);
        }

        /// <summary>Clone WcfServiceUrl and override port.</summary>
        /// <param name="port">Port override.</param>
        /// <returns>New WCF service url.</returns>
        public NetTcpUrl WithPort(uint port)
        {
            return new NetTcpUrl(Host, port, UrlPath);
        }

        /// <summary>Clone WcfServiceUrl and override UrlPath.</summary>
        /// <param name="urlPath">UrlPath override.</param>
        /// <returns>New WCF service url.</returns>
        public NetTcpUrl WithUrlPath(string urlPath)
        {
            return new NetTcpUrl(Host, Port, urlPath);
        }
    }
}
