/*
 * Declares a WCF service contract with a single operation that returns a Stream to the caller.
 */
using System.IO;
using System.ServiceModel;

namespace Mivinia.AutomationTools.Utility.Wcf.ServiceContracts
{
    [ServiceContract]
    public interface IGetStream
    {
        [OperationContract]
        Stream GetStream();
    }
}
