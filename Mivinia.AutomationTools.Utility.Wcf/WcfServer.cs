/*
 * Hosts one TContract object as a NetTcp WCF service. Run builds and opens a ServiceHost through
 * WcfHelper.CreateDefaultServiceHost from the stored URL and transfer mode, and only then marks
 * the server as running. Close disposes that host and clears IsRunning. ServiceUrl and
 * TransferMode can change only while the server is stopped, and IsRunningChanged fires on each
 * real start or stop. Dispose releases any host and logs a failure instead of throwing.
 */
using System;
using System.ServiceModel;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>Wcf server class.</summary>
    public class WcfServer<TContract> : IWcfServer, IDisposable
        where TContract : class
    {
        // instance variables ///////////////////////////////////////////////////////////

        private NetTcpUrl serviceUrl;
        /// <summary>
        /// Left at the enum default, Buffered, until set; it is used by the next Run.
        /// </summary>
        private TransferMode transferMode;
        /// <summary>
        /// Changed only through the private IsRunning setter, so every transition raises
        /// IsRunningChanged.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Every request is served by this one object, because CreateDefaultServiceHost puts the
        /// host in singleton instance mode.
        /// </summary>
        private TContract serviceInstance;
        private bool disposed;

        /// <summary>
        /// Holds the host created by the latest successful Run; Close and Dispose release it.
        /// </summary>
        private ServiceHost serviceHost = null;

        // constructors /////////////////////////////////////////////////////////////////

        /// <summary>Construct wcf server instance.</summary>
        /// <param name="serviceInstance">Service instance.</param>
        /// <param name="serviceUrl">Service url.</param>
        public WcfServer(TContract serviceInstance, NetTcpUrl serviceUrl)
        {
            Requires.NotNull(serviceInstance, "serviceInstance");
            Requires.NotNull(serviceUrl, "serviceUrl");

            // Written to the field directly, so constructing the server raises no
            // ServiceUrlChanged.
            this.serviceUrl = serviceUrl;
            this.serviceInstance = serviceInstance;
        }

        /// <summary>Server destructor.</summary>
        ~WcfServer()
        {
            // Passes false so the finalizer leaves the host alone.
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

        private void Dispose(bool isDisposing)
        {
            if (disposed) return;

            // Set before cleanup, so a second call is skipped even if disposing the host threw.
            disposed = true;

            if (isDisposing)
            {
                try
                {
                    if (serviceHost != null)
                        ObjectHelper.DisposeIfPossible(serviceHost);
                }
                catch (Exception ex)
                {
                    // The failure is logged and swallowed so Dispose never throws.
                    Logger.Write(string.Empty, typeof(WcfServer<TContract>), "Dispose => serviceHost.Dispose()", ex);
                }
            }
        }

        // events ///////////////////////////////////////////////////////////////////////

        /// <summary>ServieUrl changed event.</summary>
        public event EventHandler ServiceUrlChanged;

        /// <summary>IsRunning changed event.</summary>
        public event EventHandler IsRunningChanged;

        /// <summary>TransferMode changed event.</summary>
        public event EventHandler TransferModeChanged;

        // properties ///////////////////////////////////////////////////////////////////

        /// <summary>Service url.</summary>
        /// <exception cref="InvalidOperationException">Service is running.</exception>
        public NetTcpUrl ServiceUrl
        {
            get
            {
                return serviceUrl;
            }
            set
            {
                // This is a reference comparison, so an equal-valued new NetTcpUrl still counts as
                // a change.
                if (value != serviceUrl)
                {
                    Requires.That(!IsRunning, "Cannot change ServiceUrl while the service is running.");

                    serviceUrl = value;
                    EventHandlerHelper.RaiseEvent(ServiceUrlChanged, this);
                }
            }
        }

        /// <summary>Service transfer mode.</summary>
        /// <exception cref="InvalidOperationException">Service is running.</exception>
        public TransferMode TransferMode
        {
            get
            {
                return transferMode;
            }
            set
            {
                if (value != transferMode)
                {
                    Requires.That(!IsRunning, "Cannot change TransferMode while the service is running.");

                    transferMode = value;
                    EventHandlerHelper.RaiseEvent(TransferModeChanged, this);
                }
            }
        }

        /// <summary>Service is running.</summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                // Skipping unchanged values means the event fires only on real start and stop
                // transitions.
                if (value != isRunning)
                {
                    isRunning = value;
                    EventHandlerHelper.RaiseEvent(IsRunningChanged, this);
                }
            }
        }

        // methods //////////////////////////////////////////////////////////////////////

        /// <summary>Run service.</summary>
        public void Run()
        {
            // The setter accepts null while the server is stopped, so the URL is checked again
            // here before a host is built from it.
            Requires.PropertyNotNull(ServiceUrl, "ServiceUrl");
            // Rejects a second Run, which would try to open another host on the same address.
            Requires.That(!isRunning, string.Format("WCF service [{0}] is already running.", serviceUrl));

            // The host is opened inside the helper. If opening fails, the helper aborts the host
            // and rethrows, so serviceHost is not assigned and IsRunning stays false.
            serviceHost =
                WcfHelper
                    .CreateDefaultServiceHost<TContract>(
                        this.serviceUrl,
                        this.serviceInstance,
                        this.transferMode,
                        true);

            IsRunning = true;
        }

        /// <summary>Close service.</summary>
        /// <exception cref="InvalidOperationException">Service is not running.</exception>
        public void Close()
        {
            // Close on a stopped server is rejected rather than ignored.
            Requires.That(isRunning, string.Format("WCF service [{0}] is not running.", serviceUrl));

            if (serviceHost != null)
                ObjectHelper.DisposeIfPossible(serviceHost);

            // Cleared last, after which ServiceUrl and TransferMode may change and Run may be
            // called again.
            IsRunning = false;
        }
    }
}
