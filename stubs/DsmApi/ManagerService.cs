// Stand-in for the Deep Security Manager web service proxy (namespace DsmApi) that 005's DSMServerWrapper calls:
// a SOAP 1.1 client (document/literal, wrapped, namespace urn:Manager) with the six web methods it calls and the
// transports they carry. Each method's reply element is "<method>Return", repeated for arrays.
// stubs/DeepSecurityManager answers it on 127.0.0.1.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace DsmApi
{
    [WebServiceBinding(Name = "ManagerServiceBinding", Namespace = ManagerService.Namespace)]
    public class ManagerService : SoapHttpClientProtocol
    {
        public const string Namespace = "urn:Manager";

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: XmlElement("authenticateReturn")]
        public string authenticate(string username, string password)
        {
            return (string)Invoke("authenticate", new object[] { username, password })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: XmlElement("hostRetrieveAllReturn")]
        public HostTransport[] hostRetrieveAll(string sID)
        {
            return (HostTransport[])Invoke("hostRetrieveAll", new object[] { sID })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: XmlElement("hostGetStatusReturn")]
        public HostStatusTransport hostGetStatus(int id, string sID)
        {
            return (HostStatusTransport)Invoke("hostGetStatus", new object[] { id, sID })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: XmlElement("hostGroupRetrieveAllReturn")]
        public HostGroupTransport[] hostGroupRetrieveAll(string sID)
        {
            return (HostGroupTransport[])Invoke("hostGroupRetrieveAll", new object[] { sID })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        [return: XmlElement("securityProfileRetrieveAllReturn")]
        public SecurityProfileTransport[] securityProfileRetrieveAll(string sID)
        {
            return (SecurityProfileTransport[])Invoke("securityProfileRetrieveAll", new object[] { sID })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = Namespace, ResponseNamespace = Namespace)]
        public void endSession(string sID)
        {
            Invoke("endSession", new object[] { sID });
        }
    }

    public enum EnumHostType { STANDARD, ESX, APPLIANCE, VM }

    public enum EnumProtectionType { AGENT, APPLIANCE }

    [XmlType(Namespace = ManagerService.Namespace)]
    public class HostTransport
    {
        [XmlElement(IsNullable = true)] public int? ID;
        public string name;
        public string displayName;
        public string platform;
        public EnumHostType hostType;
        [XmlElement(IsNullable = true)] public int? securityProfileID;
        [XmlElement(IsNullable = true)] public int? hostGroupID;
    }

    [XmlType(Namespace = ManagerService.Namespace)]
    public class HostStatusTransport
    {
        [XmlElement("protectionStatusTransports")] public ProtectionStatusTransport[] protectionStatusTransports;
        public string esxServerName;
    }

    [XmlType(Namespace = ManagerService.Namespace)]
    public class ProtectionStatusTransport
    {
        public EnumProtectionType protectionType;
    }

    [XmlType(Namespace = ManagerService.Namespace)]
    public class HostGroupTransport
    {
        [XmlElement(IsNullable = true)] public int? ID;
        [XmlElement(IsNullable = true)] public int? parentGroupID;
        public string name;
    }

    [XmlType(Namespace = ManagerService.Namespace)]
    public class SecurityProfileTransport
    {
        [XmlElement(IsNullable = true)] public int? ID;
        public string name;
    }
}
