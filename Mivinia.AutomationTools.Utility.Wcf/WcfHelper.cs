using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml.Linq;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>Wcf helper class.</summary>
    public static class WcfHelper
    {
        // methods //////////////////////////////////////////////////////////////////////

        /// <summary>Create NetTcp ServiceHost instance.</summary>
        /// <param name="serviceUrl">Service url.</param>
        /// <param name="serviceInstance">Service instance.</param>
        /// <param name="transferMode">Service transfer mode.</param>
        /// <param name="openService">If true, open the service.</param>
        /// <returns>NetTcp ServiceHost instance.</returns>
        public static ServiceHost CreateDefaultServiceHost<TContract>(
            NetTcpUrl serviceUrl,
            TContract serviceInstance,
            TransferMode transferMode = TransferMode.Buffered,
            bool openService = true)
            where TContract : class
        {
            var serviceHost = new ServiceHost(serviceInstance, new[] { new Uri(serviceUrl.ToString()) });

            serviceHost.Singleton();
            serviceHost.SetUseSynchronizationContext(false);

            serviceHost.AddServiceEndpoint(typeof(TContract), new NetTcpBinding { ReceiveTimeout = TimeSpan.MaxValue, Security = new NetTcpSecurity { Mode = SecurityMode.Transport }, TransferMode = transferMode}, string.Empty);

            if (openService)
            {
                try
                {
                    serviceHost.Open();
                }
                catch
                {
                    // A host that failed to open is released before the failure reaches the caller.
                    serviceHost.Abort();
                    throw;
                }
            }

            return serviceHost;
        }

        /// <summary>Create blank WCF proxy instance.</summary>
        /// <param name="serviceUrl">Service url.</param>
        /// <param name="sendTimeout">Send timeout.</param>
        /// <param name="transferMode">Transfer mode to use.</param>
        /// <param name="maxReceivedMessageSize">Max allowed receive message size.</param>
        /// <returns>Blank WCF proxy instance.</returns>
        public static TContract CreateDefaultServiceProxy<TContract>(NetTcpUrl serviceUrl, TimeSpan sendTimeout, TransferMode transferMode = TransferMode.Buffered, long maxReceivedMessageSize = 65536)
        {
            return ChannelFactory<TContract>.CreateChannel(
                new NetTcpBinding { SendTimeout = sendTimeout, Security = new NetTcpSecurity { Mode = SecurityMode.Transport }, TransferMode = transferMode, MaxReceivedMessageSize = maxReceivedMessageSize },
                new EndpointAddress(serviceUrl.ToString()));
        }

        /// <summary>Create new channel factory.</summary>
        /// <param name="serviceUrl">Service url.</param>
        /// <param name="sendTimeout">Send timeout.</param>
        /// <param name="transferMode">Transfer mode to use.</param>
        /// <param name="maxReceivedMessageSize">Max allowed receive message size.</param>
        /// <returns>Channel factory.</returns>
        public static ChannelFactory<TContract> CreateDefaultChannelFactory<TContract>(NetTcpUrl serviceUrl, TimeSpan sendTimeout, TransferMode transferMode = TransferMode.Buffered, long maxReceivedMessageSize = 65536)
        {
            return new ChannelFactory<TContract>(
                new NetTcpBinding { SendTimeout = sendTimeout, Security = new NetTcpSecurity { Mode = SecurityMode.Transport }, TransferMode = transferMode, MaxReceivedMessageSize = maxReceivedMessageSize},
                new EndpointAddress(serviceUrl.ToString()));
        }

        /// <summary>Check whether service host has MEX endpoint.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <returns>True if service host has MEX endpoint, false otherwise.</returns>
        public static bool HasMexEndpoint(this ServiceHost serviceHost)
        {
            return serviceHost.Description.Endpoints.Any(endpoint => endpoint.Contract.ContractType == typeof(IMetadataExchange));
        }

        /// <summary>Check whether service host has http base address (used by MEX endpoint for HTTP-GET).</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <returns>True if service host has http base address, false otherwise.</returns>
        public static bool HasHttpBaseAddress(this ServiceHost serviceHost)
        {
            return serviceHost.BaseAddresses.Any(baseAddress => baseAddress.Scheme == "http");
        }

        /// <summary>Enable/disable synchronous context on a service host.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <param name="value">If true, service is blocking; if false, executor framework is used for service procesing.</param>
        public static void SetUseSynchronizationContext(this ServiceHost serviceHost, bool value)
        {
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().UseSynchronizationContext = value;
        }

        /// <summary>Check whether exception details in faults are included.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <returns>If true, exception are included in faults; if false, exception details are not included in faults.</returns>
        public static bool GetExceptionDetailInFaultsIncluded(this ServiceHost serviceHost)
        {
            return serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().IncludeExceptionDetailInFaults;
        }

        /// <summary>Enable/disable inclusion of exception details in fault messages.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <param name="value">If true, exception are included in faults; if false, exception details are not included in faults.</param>
        public static void SetExceptionDetailInFaultsIncluded(this ServiceHost serviceHost, bool value)
        {
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().IncludeExceptionDetailInFaults = value;
        }

        /// <summary>Set service host concurrency mode.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <param name="value">Concurrency mode.</param>
        public static void SetConcurrencyMode(this ServiceHost serviceHost, ConcurrencyMode value)
        {
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().ConcurrencyMode = value;
        }

        /// <summary>Set service host as singleton instance mode.</summary>
        /// <param name="serviceHost">Service host.</param>
        public static void Singleton(this ServiceHost serviceHost)
        {
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
        }

        /// <summary>Enable metadata exchange over MEX endpoint.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <param name="enableHttpGet">Enable http-get.
        /// Service host must have an http base address in order to use this.</param>
        public static void EnableMetadataExchange(this ServiceHost serviceHost, bool enableHttpGet = true)
        {
            Requires.That(serviceHost.State != CommunicationState.Opened, "Cannot enable metadata exchange as the host is already opened");

            var metadataBehavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                if (enableHttpGet && !serviceHost.HasHttpBaseAddress())
                    throw new InvalidOperationException("Service host needs to have an http base address to enable metadata exchange through the HTTP GET");

                serviceHost.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = enableHttpGet });
            }

            serviceHost.AddAllMexEndPoints();
        }

        /// <summary>Enable HTTP-GET metadata exchange.</summary>
        /// <param name="serviceHost">Service host.</param>
        /// <param name="httpGetUrl">Http-get url.</param>
        public static void EnableMetadataExchangeViaHttpGet(this ServiceHost serviceHost, string httpGetUrl)
        {
            var httpUrl = new Uri(httpGetUrl);
            Requires.That(httpUrl.Scheme == "http", "parameter httpGetUrl must have 'http' scheme, but you provided " + httpUrl.Scheme);

            var metadataBehavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                serviceHost.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true, HttpGetUrl = httpUrl });
            }
            else
            {
                metadataBehavior.HttpGetEnabled = true;
                metadataBehavior.HttpGetUrl = httpUrl;
            }
        }

        /// <summary>Add both HTTP-GET and MEX endpoint handler.</summary>
        /// <param name="serviceHost">Service host.</param>
        public static void AddAllMexEndPoints(this ServiceHost serviceHost)
        {
            Requires.That(!serviceHost.HasMexEndpoint(), "Host already has metadata exchange endpoint");

            var metadataBehavior = serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                serviceHost.Description.Behaviors.Add(new ServiceMetadataBehavior());
            }

            foreach (var baseAddress in serviceHost.BaseAddresses)
            {
                Binding binding = null;
                switch (baseAddress.Scheme)
                {
                    case "http":
                        binding = MetadataExchangeBindings.CreateMexHttpBinding();
                        break;
                    case "https":
                        binding = MetadataExchangeBindings.CreateMexHttpsBinding();
                        break;
                    case "net.tcp":
                        binding = MetadataExchangeBindings.CreateMexTcpBinding();
                        break;
                    case "net.pipe":
                        binding = MetadataExchangeBindings.CreateMexNamedPipeBinding();
                        break;
                }
                if (binding != null)
                    serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), binding, "MEX");
            }
        }

        /// <summary>Serialize WCF client instance to XElement instance.</summary>
        /// <param name="wcfClient">IWcfClient instance.</param>
        /// <returns>XElement instance.</returns>
        public static XElement ToXElement(this IWcfClient wcfClient, string name)
        {
            return
                new XElement(name,
                    new XAttribute("IsConnected", wcfClient.IsConnected),
                    wcfClient.ServiceUrl.ToXElement("ServiceUrl"),
                    new XAttribute("TransferMode", wcfClient.TransferMode),
                    new XAttribute("MaxReceivedMessageSize", wcfClient.MaxReceivedMessageSize),
                    new XAttribute("OperationTimeout", wcfClient.OperationTimeout));
        }

        /// <summary>Setup WCF client instance.</summary>
        /// <param name="wcfClient">IWcfClient instance.</param>
        /// <param name="element">XElement instance.</param>
        public static void SetupFromXElement(this IWcfClient wcfClient, XElement element)
        {
            bool isConnected = (bool)element.Attribute("IsConnected");
            NetTcpUrl serviceUrl = NetTcpUrl.FromXElement(element.Element("ServiceUrl"));
            TransferMode transferMode = EnumHelper.ParseStrong<TransferMode>(element.Attribute("TransferMode").Value);
            long maxReceivedMessageSize = (long)element.Attribute("MaxReceivedMessageSize");
            TimeSpan operationTimeout = TimeSpanHelper.FromXAttribute(element.Attribute("OperationTimeout"));

            wcfClient.ServiceUrl = serviceUrl;
            wcfClient.TransferMode = transferMode;
            wcfClient.MaxReceivedMessageSize = maxReceivedMessageSize;
            wcfClient.OperationTimeout = operationTimeout;

            if (isConnected)
                wcfClient.Connect();
        }

        /// <summary>Serialize WCF server instance to XElement instance.</summary>
        /// <param name="wcfServer">IWcfServer instance.</param>
        /// <returns>XElement instance.</returns>
        public static XElement ToXElement(this IWcfServer wcfServer, string name)
        {
            return
                new XElement(
                    name,
                    new XAttribute("IsRunning", wcfServer.IsRunning),
                    wcfServer.ServiceUrl.ToXElement("ServiceUrl"),
                    new XAttribute("TransferMode", wcfServer.TransferMode));
        }

        /// <summary>Setup WCF server instance.</summary>
        /// <param name="wcfServer">IWcfServer instance.</param>
        /// <param name="element">XElement instance.</param>
        public static void SetupFromXElement(this IWcfServer wcfServer, XElement element)
        {
            bool isRunning = (bool)element.Attribute("IsRunning");
            NetTcpUrl serviceUrl = NetTcpUrl.FromXElement(element.Element("ServiceUrl"));
            TransferMode transferMode = EnumHelper.ParseStrong<TransferMode>(element.Attribute("TransferMode").Value);

            wcfServer.ServiceUrl = serviceUrl;
            wcfServer.TransferMode = transferMode;

            if (isRunning)
                wcfServer.Run();
        }

        /// <summary>Get list of local IP addresses.</summary>
        /// <returns>List of IP addresses.</returns>
        /// <remarks>This will only return IPv4 addresses.</remarks>
        public static IEnumerable<IPAddress> GetLocalIpAddresses()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
