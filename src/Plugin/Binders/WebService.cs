/*
 * Holds the settings of the Web Service Execute step. WsdlBinder gathers what reading a WSDL
 * needs, its address, warning handling, authentication, protocol and client certificate;
 * ExecuteBinder adds the method and its arguments, the result variables, a timeout and a web
 * proxy.
 */
using System.Collections.Generic;
using AutoMate.Plugins.Advanced.Data;
using AutoMate.Plugins.Advanced.WebService;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Binders.WebService
{
    /// <summary>The settings of the steps that read a web service's WSDL.</summary>
    public abstract class WsdlBinder : Binder
    {
        public string Wsdl { get; set; }
        public string RWsdl => RFilter(Wsdl, nameof(Wsdl));
        public bool IgnoreWarnings { get; set; }
        public AuthMode AuthType { get; set; }
        public SoapVersion Protocol { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Certificate { get; set; }
        public string Passphrase { get; set; }
    }

    public class ExecuteBinder : WsdlBinder
    {
        public string TypeName { get; set; }
        public string RTypeName => RFilter(TypeName, nameof(TypeName));
        public string MethodName { get; set; }
        public string RMethodName => RFilter(MethodName, nameof(MethodName));
        public string ReturnType { get; set; } = "Void";
        public string ResultVariable { get; set; }
        public string RequestVariable { get; set; }
        public string ResponseVariable { get; set; }
        public string ResultStructure { get; set; }
        /// <summary>Seconds; 0 keeps the proxy's default.</summary>
        public string Timeout { get; set; }
        /// <summary>
        /// Seconds here, while DynamicWebServiceProxy.Timeout is in milliseconds, so 30 here equals
        /// 30000 there.
        /// </summary>
        public int RTimeout => RFilterInt(Timeout, nameof(Timeout));
        public ProxyType ProxyType { get; set; }
        public string ProxyServer { get; set; }
        /// <summary>
        /// The port is text like the other proxy settings and has no R form.
        /// </summary>
        public string ProxyPort { get; set; }
        public string ProxyUser { get; set; }
        public string ProxyPassword { get; set; }
        public List<Argument> ArgumentList { get; set; } = new List<Argument>();
    }
}
