using System;
using System.ServiceModel;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>NetTcp client interface.</summary>
    public interface IWcfClient
    {
        // properties ///////////////////////////////////////////////////////////////////

        /// <summary>Client is connected.</summary>
        bool IsConnected { get; }

        /// <summary>Service url.</summary>
        /// <exception cref="InvalidOperationException">Client is connected.</exception>
        NetTcpUrl ServiceUrl { get; set; }

        /// <summary>Client transfer mode.</summary>
        /// <exception cref="InvalidOperationException">Client is connected.</exception>
        TransferMode TransferMode { get; set; }

        /// <summary>Max message size.</summary>
        long MaxReceivedMessageSize { get; set; }

        /// <summary>Timeout controllng WCF operations.</summary>
        TimeSpan OperationTimeout { get; set; }

        // events ///////////////////////////////////////////////////////////////////////

        /// <summary>IsConnected changed event.</summary>
        event EventHandler IsConnectedChanged;

        /// <summary>ServiceUrl changed event.</summary>
        event EventHandler ServiceUrlChanged;

        /// <summary>TransferMode changed event.</summary>
        event EventHandler TransferModeChanged;

        /// <summary>MaxReceivedMessageSize changed event.</summary>
        event EventHandler MaxReceivedMessageSizeChanged;

        /// <summary>OperationTimeout changed event.</summary>
        event EventHandler OperationTimeoutChanged;

        // methods //////////////////////////////////////////////////////////////////////

        /// <summary>Connect client to WCF service.</summary>
        object Connect();

        /// <summary>Disconnect client from WCF service.</summary>
        void Disconnect();
    }
}
