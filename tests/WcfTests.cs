/*
 * Runs WCF calls over net.tcp on loopback ports found free at test time, using a small calculator
 * service that also serves a fixed byte stream. The tests cover the lifecycle of WcfServer and
 * WcfClient: their running and connected flags, the change events, and the rejection of changes
 * while live. They also cover the host behaviour helpers, typed faults, a streamed response, the
 * XML round trip of server and client settings, and NetTcpUrl formatting.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Mivinia.AutomationTools.Utility.Wcf;
using Mivinia.AutomationTools.Utility.Wcf.ServiceContracts;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);

        /// <summary>
        /// ServiceFault is declared as a fault contract, so the client receives a typed
        /// FaultException that carries the detail.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(ServiceFault))]
        int Divide(int a, int b);
    }

    /// <summary>
    /// Implements both contracts, so a single instance backs both the calculator server and the
    /// stream server.
    /// </summary>
    public class CalculatorService : ICalculator, IGetStream
    {
        public int Add(int a, int b) => a + b;

        public int Divide(int a, int b)
        {
            // Division by zero is sent as a typed fault whose detail message the client test
            // checks.
            if (b == 0)
                throw new FaultException<ServiceFault>(new ServiceFault("division by zero"), "division by zero");
            return a / b;
        }

        /// <summary>
        /// Each call returns a new five-byte stream.
        /// </summary>
        public Stream GetStream() => new MemoryStream(new byte[] { 1, 2, 3, 4, 5 });
    }

    public class WcfTests
    {
        /// <summary>
        /// Each call probes a new free port, so the servers within one test do not collide.
        /// </summary>
        private static NetTcpUrl NewUrl() => new NetTcpUrl("127.0.0.1", TestHelper.FreePort(), "Calculator");

        [Fact]
        public void ServerAnswersCallsAndCloseFreesThePort()
        {
            var url = NewUrl();
            using (var server = new WcfServer<ICalculator>(new CalculatorService(), url))
            {
                int runningChanges = 0;
                server.IsRunningChanged += (s, e) => runningChanges++;

                // Run and Close each raise IsRunningChanged once, which is why two changes are
                // expected.
                server.Run();
                try
                {
                    Assert.True(server.IsRunning);
                    var proxy = WcfHelper.CreateDefaultServiceProxy<ICalculator>(url, TimeSpan.FromSeconds(10));
                    Assert.Equal(5, proxy.Add(2, 3));
                    ((IClientChannel)proxy).Abort();

                    // While the server is running, a second Run and a new ServiceUrl are both
                    // refused.
                    Assert.Throws<InvalidOperationException>(() => server.Run());
                    Assert.Throws<InvalidOperationException>(() => server.ServiceUrl = NewUrl());
                }
                finally
                {
                    server.Close();
                }

                Assert.False(server.IsRunning);
                Assert.Equal(2, runningChanges);
                // Closing a server that is already closed is refused as well.
                Assert.Throws<InvalidOperationException>(() => server.Close());

                // Binding a listener to the same port shows that Close released it; Start would
                // throw if the port were still held.
                var listener = new TcpListener(IPAddress.Loopback, (int)url.Port);
                listener.Start();
                listener.Stop();
            }
        }

        [Fact]
        public void HostBehaviourHelpersChangeTheHost()
        {
            // With openService false the host is returned unopened, so its behaviours can still be
            // changed.
            var host = WcfHelper.CreateDefaultServiceHost<ICalculator>(NewUrl(), new CalculatorService(), openService: false);
            try
            {
                host.SetExceptionDetailInFaultsIncluded(true);
                host.SetConcurrencyMode(ConcurrencyMode.Multiple);
                var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();

                Assert.True(host.GetExceptionDetailInFaultsIncluded());
                Assert.Equal(ConcurrencyMode.Multiple, behavior.ConcurrencyMode);
                // A host built around a service instance runs with InstanceContextMode.Single.
                Assert.Equal(InstanceContextMode.Single, behavior.InstanceContextMode);

                // A net.tcp host has no http base address for HTTP GET.
                Assert.Throws<InvalidOperationException>(() => host.EnableMetadataExchange());
                Assert.False(host.HasMexEndpoint());
                // With HTTP GET turned off, metadata exchange adds a mex endpoint. After that,
                // AddAllMexEndPoints is refused.
                host.EnableMetadataExchange(enableHttpGet: false);
                Assert.True(host.HasMexEndpoint());
                Assert.Throws<InvalidOperationException>(() => host.AddAllMexEndPoints());
            }
            finally
            {
                host.Abort();
            }
        }

        [Fact]
        public void ClientReturnsWhatTheServiceComputed()
        {
            var url = NewUrl();
            var service = new CalculatorService();
            using (var server = new WcfServer<ICalculator>(service, url))
            using (var streamServer = new WcfServer<IGetStream>(service, url.WithPort(TestHelper.FreePort()).WithUrlPath("Stream")))
            {
                server.Run();
                streamServer.Run();
                try
                {
                    using (var client = new WcfClient<ICalculator>(url) { OperationTimeout = TimeSpan.FromSeconds(20) })
                    using (var streamClient = new WcfClient<IGetStream>(streamServer.ServiceUrl))
                    {
                        int connectedChanges = 0;
                        client.IsConnectedChanged += (s, e) => connectedChanges++;

                        client.Connect();
                        Assert.Equal(7, client.Proxy.Add(3, 4));
                        // The OperationTimeout set on the client is carried over to the proxy
                        // channel.
                        Assert.Equal(TimeSpan.FromSeconds(20), ((IClientChannel)client.Proxy).OperationTimeout);

                        // The fault arrives typed, with its ServiceFault detail intact.
                        var fault = Assert.Throws<FaultException<ServiceFault>>(() => client.Proxy.Divide(1, 0));
                        Assert.Equal("division by zero", fault.Detail.Message);

                        // A connected client refuses changes to TransferMode and ServiceUrl.
                        Assert.Throws<InvalidOperationException>(() => client.TransferMode = TransferMode.Streamed);
                        Assert.Throws<InvalidOperationException>(() => client.ServiceUrl = NewUrl());

                        streamClient.Connect();
                        var bytes = new MemoryStream();
                        // The streamed result is copied out so that all five bytes can be
                        // compared.
                        streamClient.Proxy.GetStream().CopyTo(bytes);
                        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, bytes.ToArray());

                        // Connect and Disconnect each raise IsConnectedChanged once.
                        client.Disconnect();
                        Assert.False(client.IsConnected);
                        Assert.Equal(2, connectedChanges);
                    }

                    // A plain channel factory from the helper also reaches the server; Abort tears
                    // it down without waiting.
                    var factory = WcfHelper.CreateDefaultChannelFactory<ICalculator>(url, TimeSpan.FromSeconds(10));
                    try
                    {
                        Assert.Equal(4, factory.CreateChannel().Divide(8, 2));
                    }
                    finally
                    {
                        factory.Abort();
                    }
                }
                finally
                {
                    server.Close();
                    streamServer.Close();
                }
            }
        }

        [Fact]
        public void SettingsSurviveAnXmlRoundTrip()
        {
            var url = NewUrl();
            using (var server = new WcfServer<ICalculator>(new CalculatorService(), url))
            using (var client = new WcfClient<ICalculator>(url) { MaxReceivedMessageSize = 1 << 20, OperationTimeout = TimeSpan.FromSeconds(15) })
            {
                server.Run();
                client.Connect();
                // The settings are captured while the server runs and the client is connected. The
                // restored objects reproduce that running and connected state from the XML.
                var serverElement = server.ToXElement("Server");
                var clientElement = client.ToXElement("Client");
                client.Disconnect();
                server.Close();

                // The restored objects start on unrelated URLs, so every value checked afterwards
                // must come from the XML.
                using (var restoredServer = new WcfServer<ICalculator>(new CalculatorService(), NewUrl()))
                using (var restoredClient = new WcfClient<ICalculator>(NewUrl()))
                {
                    restoredServer.SetupFromXElement(XElement.Parse(serverElement.ToString()));
                    try
                    {
                        restoredClient.SetupFromXElement(XElement.Parse(clientElement.ToString()));

                        Assert.True(restoredServer.IsRunning);
                        Assert.Equal(url.ToString(), restoredServer.ServiceUrl.ToString());
                        Assert.True(restoredClient.IsConnected);
                        Assert.Equal(1 << 20, restoredClient.MaxReceivedMessageSize);
                        Assert.Equal(TimeSpan.FromSeconds(15), restoredClient.OperationTimeout);
                        Assert.Equal(9, restoredClient.Proxy.Add(4, 5));
                    }
                    finally
                    {
                        restoredClient.Disconnect();
                        restoredServer.Close();
                    }
                }
            }
        }

        [Fact]
        public void NetTcpUrlFormatsAndRoundTrips()
        {
            var url = new NetTcpUrl("localhost", 8000, "Service");

            Assert.Equal("net.tcp://localhost:8000/Service", url.ToString());
            Assert.Equal("net.tcp://127.0.0.1:9000/Other", url.WithHost("127.0.0.1").WithPort(9000).WithUrlPath("Other").ToString());
            // The XML form rebuilds a URL that prints the same as the original.
            Assert.Equal(url.ToString(), NetTcpUrl.FromXElement(url.ToXElement("Url")).ToString());

            // A host of only whitespace counts as empty. A null host is rejected with
            // ArgumentNullException, and a non-numeric Port attribute fails with FormatException.
            Assert.Throws<ArgumentEmptyException>(() => new NetTcpUrl(" ", 8000, "Service"));
            Assert.Throws<ArgumentNullException>(() => url.WithHost(null));
            Assert.Throws<FormatException>(() => NetTcpUrl.FromXElement(XElement.Parse("<Url Host='a' Port='x' UrlPath='p' />")));
        }

        [Fact]
        public void LocalIpAddressesAreIPv4()
        {
            // Every address returned must be IPv4.
            Assert.All(WcfHelper.GetLocalIpAddresses(), address => Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily));
        }
    }
}
