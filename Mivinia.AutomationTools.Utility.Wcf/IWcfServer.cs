using System;
using System.ServiceModel;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>WCF server interface.</summary>
    public interface IWcfServer
    {
        /// <summary>Service url.</summary>
        /// <exception cref="InvalidOperationException">Service is running.</exception>
        NetTcpUrl ServiceUrl { get; set; }

        /// <summary>Service transfer mode.</summary>
        /// <exception cref="InvalidOperationException">Service is running.</exception>
        TransferMode TransferMode { get; set; }

        /// <summary>Service is running.</summary>
        bool IsRunning { get; }

        /// <summary>ServieUrl changed event.</summary>
        event EventHandler ServiceUrlChanged;

        /// <summary>TransferMode changed event.</summary>
        event EventHandler TransferModeChanged;

        /// <summary>IsRunning changed event.</summary>
        event EventHandler IsRunningChanged;

        /// <summary>Run service.</summary>
        void Run();

        /// <summary>Close service.</summary>
        /// <exception cref="InvalidOperationException">Service is not running.</exception>
        void Close();
    }
}
