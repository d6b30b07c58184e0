namespace Mivinia.AutomationTools.Utility.Wcf
{
    /// <summary>This interface is used for reconnect process when connection to server is broken</summary>
    public interface IClient
    {
        /// <summary>Reconnect to server.</summary>
        void ReconnectToServer();
    }
}
