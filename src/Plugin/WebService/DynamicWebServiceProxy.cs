using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace AutoMate.Plugins.Advanced.WebService
{
    public enum AuthMode
    {
        None,
        Basic,
        Digest,
        Ntlm
    }

    public enum SoapVersion
    {
        Soap,
        Soap12
    }

    public enum ProxyType
    {
        None,
        ProxyServer
    }

    public class DynamicWebServiceProxy
    {
        public string Wsdl { get; set; }
        public bool IgnoreWarnings { get; set; }
        public string ProtocolName { get; set; }
        public X509Certificate2 ClientCertificate { get; set; }
        public string TypeName { get; set; }
        public string MethodName { get; set; }
        public bool EnableMessageAccess { get; set; }
        public int Timeout { get; set; }
        public WebProxy Proxy { get; set; }
        public Assembly ProxyAssembly { get; private set; }
        public string SoapRequest { get; private set; }
        public string SoapResponse { get; private set; }

        public void SetWebServiceAuthentication(AuthMode mode, string userName, string password, string domain) { throw new NotImplementedException(); }
        public void BuildProxy() { throw new NotImplementedException(); }
        public void CreateProxyInstance() { throw new NotImplementedException(); }
        public void AddParameter(object value) { throw new NotImplementedException(); }
        public object InvokeCall() { throw new NotImplementedException(); }
        public Assembly BuildAssemblyFromWsdl(string wsdl) { throw new NotImplementedException(); }
    }
}
