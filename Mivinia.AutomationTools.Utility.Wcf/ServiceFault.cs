/*
 * A WCF data contract that carries one required message string, which the parameterless
 * constructor sets to an empty string.
 */
using System;
using System.Runtime.Serialization;

namespace Mivinia.AutomationTools.Utility.Wcf
{
    [DataContract]
    public class ServiceFault
    {
        public ServiceFault()
        {
            Message = String.Empty;
        }

        public ServiceFault(string message)
        {
            Message = message;
        }

        [DataMember(IsRequired = true)]
        public string Message { get; set; }
    }
}
