/*
 * Wraps a NetTcp channel proxy for TContract that WcfHelper.CreateDefaultServiceProxy builds from
 * the stored URL, transfer mode and maximum message size. Connect creates the proxy and applies
 * the operation timeout, and Disconnect closes or aborts the channel and clears it. IsConnected
 * depends only on whether Proxy is set, so ServiceUrl, TransferMode and MaxReceivedMessageSize
 * must be configured before Connect: their setters reject any real change while a proxy exists.
 * OperationTimeout may change at any time and is pushed to a live channel. Dispose disconnects and
 * logs any failure instead of throwing.
 */
using System;
using System.ServiceModel;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>NetTcp WCF client.</summary>
    /// <typeparam name="TContract">Client proxy type.</typeparam>
    public class WcfClient<TContract> : IWcfClient, IDisposable
        where TContract : class
    {
        // constants ////////////////////////////////////////////////////////////////////

        /// <summary>Timeout when closing WCF service.</summary>
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromSeconds(5);

        // instance variables ///////////////////////////////////////////////////////////

        private NetTcpUrl serviceUrl;
        /// <summary>
        /// Left at the enum default, Buffered, until set; it is read only when Connect builds the
        /// binding.
        /// </summary>
        private TransferMode transferMode;
        /// <summary>
        /// 65536 bytes, the same default that WcfHelper uses; it takes effect only at the next
        /// Connect.
        /// </summary>
        private long maxReceivedMessageSize = 65536; // 64Kb
        /// <summary>
        /// Applied to each new channel in Connect, and to the current channel whenever the setter
        /// changes it.
        /// </summary>
        private TimeSpan operationTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Makes Dispose run once, whether it is called directly or by the finalizer.
        /// </summary>
        private bool disposed;

        // constructors /////////////////////////////////////////////////////////////////

        /// <summary>Construct NetTcp WCF client.</summary>
        /// <param name="serviceUrl">Service url.</param>
        /// <exception cref="ArgumentNullException"><paramref name="serviceUrl"/> is null.</exception>
        public WcfClient(NetTcpUrl serviceUrl)
        {
            // Needed here because the backing field starts null, so the setter would treat a null
            // argument as no change and silently skip it.
            Requires.NotNull(serviceUrl, "serviceUrl");

            // Goes through the setter; Proxy is still null at this point, so the not-connected
            // check passes.
            ServiceUrl = serviceUrl;
        }

        /// <summary>Client destructor.</summary>
        ~WcfClient()
        {
            // Passes false so the finalizer does not call Disconnect or touch channel objects,
            // which may already have been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Perform tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Dispose engine impl.</summary>
        /// <param name="disposing">Disposing flag.</param>
        private void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                try
                {
                    Disconnect();
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so Dispose never throws, and disposed
                    // is still set afterwards.
                    Logger.Write(string.Empty, typeof(WcfClient<TContract>), "Dispose => Disconnect()", ex);
                }
            }

            disposed = true;
        }

        // events ///////////////////////////////////////////////////////////////////////

        /// <summary>IsConnected changed event.</summary>
        public event EventHandler IsConnectedChanged;

        /// <summary>ServiceUrl changed event.</summary>
        public event EventHandler ServiceUrlChanged;

        /// <summary>TransferMode changed event.</summary>
        public event EventHandler TransferModeChanged;

        /// <summary>MaxReceivedMessageSize changed event.</summary>
        public event EventHandler MaxReceivedMessageSizeChanged;

        /// <summary>OperationTimeout changed event.</summary>
        public event EventHandler OperationTimeoutChanged;

        // properties ///////////////////////////////////////////////////////////////////

        /// <summary>Client is connected.</summary>
        public bool IsConnected
        {
            // Reflects only whether a proxy exists, not the channel state, so a faulted channel
            // still reads as connected until Disconnect runs.
            get { return Proxy != null; }
        }

        /// <summary>Service url.</summary>
        /// <exception cref="InvalidOperationException">Client is connected.</exception>
        public NetTcpUrl ServiceUrl
        {
            get
            {
                return this.serviceUrl;
            }

            set
            {
                // NetTcpUrl does not override equality, so this is a reference comparison: a new
                // instance with the same host, port and path still counts as a change and raises
                // the event.
                if (value != this.serviceUrl)
                {
                    // The check runs only on a real change, so assigning the current value while
                    // connected is allowed.
                    Requires.That(!IsConnected, "Cannot change ServiceUrl while the client is connected.");

                    this.serviceUrl = value;
                    EventHandlerHelper.RaiseEvent(ServiceUrlChanged, this);
                }
            }
        }

        /// <summary>Client transfer mode.</summary>
        /// <exception cref="InvalidOperationException">Client is connected.</exception>
        public TransferMode TransferMode
        {
            get
            {
                return this.transferMode;
            }

            set
            {
                if (value != this.transferMode)
                {
                    Requires.That(!IsConnected, "Cannot change TransferMode while the client is connected.");

                    this.transferMode = value;
                    EventHandlerHelper.RaiseEvent(TransferModeChanged, this);
                }
            }
        }

        /// <summary>Get/set the max. size of the message received from the service.</summary>
        public long MaxReceivedMessageSize
        {
            get
            {
                return maxReceivedMessageSize;
            }
            set
            {
                if (value != maxReceivedMessageSize)
                {
                    Requires.That(!IsConnected, "Cannot change MaxReceivedMessageSize while the client is connected.");

                    this.maxReceivedMessageSize = value;
                    EventHandlerHelper.RaiseEvent(MaxReceivedMessageSizeChanged, this);
                }
            }
        }

        /// <summary>Get/set operation timeout.</summary>
        public TimeSpan OperationTimeout
        {
            get { return operationTimeout; }
            set
            {
                // Unlike the other settings, there is no connected check here, because a live
                // channel can take a new timeout.
                if (value != operationTimeout)
                {
                    // Proxies made by ChannelFactory implement IClientChannel; the cast yields
                    // null when no proxy exists, so then only the field is updated.
                    var channel = Proxy as IClientChannel;
                    if (channel != null)
                        channel.OperationTimeout = value;

                    operationTimeout = value;
                    EventHandlerHelper.RaiseEvent(OperationTimeoutChanged, this);
                }
            }
        }

        /// <summary>Proxy to WCF service.</summary>
        /// <remarks>Proxy is created when <see cref="Connect()" /> is called, and disposed when <see cref="Disconnect()" /> is called.</remarks>
        public TContract Proxy { get; private set; }

        // methods //////////////////////////////////////////////////////////////////////

        /// <summary>Disconnect from WCF service.</summary>
        public void Disconnect()
        {
            // This is null when the client is not connected, so calling Disconnect then does
            // nothing and raises no event.
            var clientChannel = Proxy as IClientChannel;
            if (clientChannel != null)
            {
                try
                {
                    // Only an Opened channel is closed gracefully. A channel in any other state,
                    // including Created when no call has been made yet, or Faulted, where Close
                    // would throw, is aborted instead.
                    if (clientChannel.State == CommunicationState.Opened)
                    {
                        try
                        {
                            // Waits at most SERVICE_TIMEOUT, 5 seconds, for the close handshake.
                            clientChannel.Close(SERVICE_TIMEOUT);
                        }
                        catch (Exception)
                        {
                            // If the graceful close fails or times out, the channel is torn down
                            // at once.
                            clientChannel.Abort();
                        }
                    }
                    else
                    {
                        clientChannel.Abort();
                    }
                }
                finally
                {
                    // Runs even if Abort throws, so the client always ends up reading as
                    // disconnected and subscribers are notified.
                    Proxy = null;
                    EventHandlerHelper.RaiseEvent(IsConnectedChanged, this);
                }
            }
        }

        /// <summary>Connect to WCF service.</summary>
        /// <remarks>Create new WCF service proxy instance with proper wcf service url, transfer mode and max. message size.</remarks>
        public object Connect()
        {
            // Calling Connect again while connected just returns the existing proxy and raises no
            // event.
            if (!IsConnected)
            {
                // The send timeout is fixed at one minute, separate from OperationTimeout. The
                // channel is not opened here; WCF opens it on the first call.
                Proxy =
                    WcfHelper.CreateDefaultServiceProxy<TContract>(
                        this.serviceUrl,
                        TimeSpan.FromMinutes(1),
                        this.transferMode,
                        this.maxReceivedMessageSize);
                ((IClientChannel)Proxy).OperationTimeout = operationTimeout;

                EventHandlerHelper.RaiseEvent(IsConnectedChanged, this);
            }

            // The result is typed object to match IWcfClient; callers that know the generic type
            // can use Proxy directly.
            return Proxy;
        }
    }
}
