/*
 * Builds and calls a SOAP client for a service known only by its WSDL. BuildProxy reads the WSDL
 * from a file or over the web, imports it into a CodeDOM namespace and compiles it in memory;
 * CreateProxyInstance instantiates the generated client class with credentials and certificate;
 * AddParameter collects arguments and InvokeCall calls the method by name. With
 * EnableMessageAccess the SOAP methods get MessageAccessAttribute, so MessageAccessExtension
 * copies the request and response text into thread-static fields that InvokeCall reads back.
 * BuildProxy comes before CreateProxyInstance, and that before InvokeCall; authentication set
 * before BuildProxy also reaches the WSDL download.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Microsoft.CSharp;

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

    /// <summary>
    /// Calls a SOAP web service that is known only by its WSDL: the WSDL is imported and compiled
    /// into a proxy assembly, and the chosen method is called on an instance of the proxy class.
    /// </summary>
    public class DynamicWebServiceProxy
    {
        /// <summary>
        /// Only ever added to, so the arguments pile up across calls on the same object and go to
        /// the method by position.
        /// </summary>
        private readonly List<object> parameters = new List<object>();
        /// <summary>
        /// Set by SetWebServiceAuthentication and used both for the WSDL download and on the proxy.
        /// </summary>
        private NetworkCredential credentials;
        /// <summary>
        /// Only Basic sends the credentials with the first request; the other modes answer the
        /// server's challenge.
        /// </summary>
        private bool preAuthenticate;
        private SoapHttpClientProtocol proxyInstance;

        /// <summary>The WSDL's URL or file.</summary>
        public string Wsdl { get; set; }
        public bool IgnoreWarnings { get; set; }
        /// <summary>"Soap" or "Soap12".</summary>
        public string ProtocolName { get; set; }
        /// <summary>
        /// Added to the WSDL request when it is HTTP and to the proxy instance.
        /// </summary>
        public X509Certificate2 ClientCertificate { get; set; }
        /// <summary>The proxy class, named after the service; empty takes the only one.</summary>
        public string TypeName { get; set; }
        /// <summary>
        /// Looked up by name only, so a name the proxy class overloads makes GetMethod throw
        /// AmbiguousMatchException.
        /// </summary>
        public string MethodName { get; set; }
        /// <summary>Keeps the SOAP messages of the call in SoapRequest and SoapResponse.</summary>
        public bool EnableMessageAccess { get; set; }
        /// <summary>Milliseconds; 0 keeps the proxy's default.</summary>
        public int Timeout { get; set; }
        public WebProxy Proxy { get; set; }
        public Assembly ProxyAssembly { get; private set; }
        /// <summary>
        /// Set by every InvokeCall; null when message access was off or the extension never ran.
        /// </summary>
        public string SoapRequest { get; private set; }
        public string SoapResponse { get; private set; }

        /// <summary>
        /// Every mode, None included, stores a NetworkCredential, so from then on the WSDL request
        /// and the proxy carry it.
        /// </summary>
        public void SetWebServiceAuthentication(AuthMode mode, string userName, string password, string domain)
        {
            credentials = new NetworkCredential(userName, password, domain);
            preAuthenticate = mode == AuthMode.Basic;
        }

        /// <summary>Imports the WSDL and compiles the proxy classes into ProxyAssembly.</summary>
        public void BuildProxy()
        {
            // A null ProtocolName falls back to "Soap"; GenerateProperties makes the data types
            // expose properties instead of fields.
            var importer = new ServiceDescriptionImporter
            {
                ProtocolName = ProtocolName ?? "Soap",
                Style = ServiceDescriptionImportStyle.Client,
                CodeGenerationOptions = CodeGenerationOptions.GenerateProperties
            };
            using (Stream wsdl = OpenWsdl())
                importer.AddServiceDescription(ServiceDescription.Read(wsdl), null, null);
            // The namespace has no name, so the generated types are global and TypeName is the
            // bare class name, such as "Calculator".
            var code = new CodeNamespace();
            var unit = new CodeCompileUnit();
            unit.Namespaces.Add(code);
            ServiceDescriptionImportWarnings warnings = importer.Import(code, unit);
            // The result is a flags value, and 0 means no warnings.
            if (warnings != 0 && !IgnoreWarnings)
                throw new InvalidOperationException("The WSDL was imported with warnings: " + warnings);
            if (EnableMessageAccess)
            {
                // Contains matches the attribute names however the importer qualifies them, so
                // only the SOAP web methods get the extension.
                foreach (CodeMemberMethod method in code.Types.Cast<CodeTypeDeclaration>().SelectMany(t => t.Members.OfType<CodeMemberMethod>())
                    .Where(m => m.CustomAttributes.Cast<CodeAttributeDeclaration>().Any(a => a.Name.Contains("SoapDocumentMethod") || a.Name.Contains("SoapRpcMethod"))))
                    method.CustomAttributes.Add(new CodeAttributeDeclaration(typeof(MessageAccessAttribute).FullName));
            }
            // Referencing the assembly of MessageAccessAttribute lets the generated code name that
            // attribute by its full name.
            var options = new CompilerParameters(new[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll", typeof(MessageAccessAttribute).Assembly.Location }) { GenerateInMemory = true };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromDom(options, unit);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException("The proxy does not compile: " + string.Join(" ", results.Errors.Cast<CompilerError>().Select(e => e.ErrorText)));
            ProxyAssembly = results.CompiledAssembly;
        }

        public void CreateProxyInstance()
        {
            // Single throws when the assembly has no client class or several, so a WSDL with two
            // services needs TypeName.
            System.Type type = string.IsNullOrEmpty(TypeName)
                ? ProxyAssembly.GetTypes().Single(t => typeof(SoapHttpClientProtocol).IsAssignableFrom(t))
                : ProxyAssembly.GetType(TypeName, true);
            proxyInstance = (SoapHttpClientProtocol)Activator.CreateInstance(type);
            if (credentials != null)
            {
                proxyInstance.Credentials = credentials;
                proxyInstance.PreAuthenticate = preAuthenticate;
            }
            if (ClientCertificate != null)
                proxyInstance.ClientCertificates.Add(ClientCertificate);
        }

        public void AddParameter(object value)
        {
            parameters.Add(value);
        }

        /// <summary>Calls the method with the added parameters; gives "Method not found" when the proxy lacks it.</summary>
        public object InvokeCall()
        {
            // A missing method gives the text "Method not found" as the result instead of an
            // exception.
            MethodInfo method = proxyInstance.GetType().GetMethod(MethodName);
            if (method == null)
                return "Method not found";
            if (Timeout > 0)
                proxyInstance.Timeout = Timeout;
            if (Proxy != null)
                proxyInstance.Proxy = Proxy;
            // Cleared first so a call that never reaches the extension leaves null, not the text
            // of an earlier call on this thread.
            MessageAccessExtension.Request = MessageAccessExtension.Response = null;
            try
            {
                // Reflection wraps an exception thrown by the web method in a
                // TargetInvocationException.
                return method.Invoke(proxyInstance, parameters.ToArray());
            }
            finally
            {
                // In finally so the SOAP text is kept even when the call throws, for example on a
                // SOAP fault.
                SoapRequest = MessageAccessExtension.Request;
                SoapResponse = MessageAccessExtension.Response;
            }
        }

        /// <summary>The proxy assembly of a WSDL: its proxy class and the service's data types.</summary>
        public Assembly BuildAssemblyFromWsdl(string wsdl)
        {
            // Uses the current protocol, warning and authentication settings and replaces Wsdl.
            Wsdl = wsdl;
            BuildProxy();
            return ProxyAssembly;
        }

        private Stream OpenWsdl()
        {
            // A rooted path such as C:\svc.wsdl parses as a file URI; a relative path makes the
            // Uri constructor throw.
            var uri = new Uri(Wsdl);
            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            WebRequest request = WebRequest.Create(uri);
            if (credentials != null)
                request.Credentials = credentials;
            if (ClientCertificate != null && request is HttpWebRequest http)
                http.ClientCertificates.Add(ClientCertificate);
            // The whole body is copied into memory so the response can be closed before the WSDL
            // is parsed; the position is reset so reading starts at the beginning.
            var wsdl = new MemoryStream();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
                stream.CopyTo(wsdl);
            wsdl.Position = 0;
            return wsdl;
        }
    }

    /// <summary>Put on the proxy's methods when the SOAP messages are wanted.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageAccessAttribute : SoapExtensionAttribute
    {
        /// <summary>
        /// Ties the attribute to its extension, so each call of a marked method runs a
        /// MessageAccessExtension.
        /// </summary>
        public override System.Type ExtensionType => typeof(MessageAccessExtension);

        public override int Priority { get; set; }
    }

    /// <summary>Keeps the text of the SOAP request and response of a call on this thread.</summary>
    public class MessageAccessExtension : SoapExtension
    {
        /// <summary>
        /// One copy per thread, so the text must be read on the thread that made the call, as
        /// InvokeCall does.
        /// </summary>
        [ThreadStatic]
        internal static string Request, Response;

        /// <summary>
        /// wire is the network stream; buffer is the memory stream handed to the serializer in its
        /// place.
        /// </summary>
        private Stream wire, buffer;

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) => null;

        public override object GetInitializer(System.Type serviceType) => null;

        public override void Initialize(object initializer)
        {
        }

        /// <summary>
        /// Swapping in the buffer lets the extension see every byte before it is sent and after it
        /// is received.
        /// </summary>
        public override Stream ChainStream(Stream stream)
        {
            wire = stream;
            buffer = new MemoryStream();
            return buffer;
        }

        public override void ProcessMessage(SoapMessage message)
        {
            // After serializing, the whole request is in the buffer; it reaches the network only
            // when copied to wire.
            if (message.Stage == SoapMessageStage.AfterSerialize)
            {
                Request = Text(buffer);
                buffer.CopyTo(wire);
            }
            else if (message.Stage == SoapMessageStage.BeforeDeserialize)
            {
                // The whole response is read into the buffer first, and the deserializer then
                // reads it from there.
                wire.CopyTo(buffer);
                Response = Text(buffer);
            }
        }

        // The buffer's text, leaving it at its start.
        private static string Text(Stream stream)
        {
            // Resetting before and after lets the next CopyTo or the deserializer read from the
            // start; disposing the reader would close the buffer, which is still read afterwards.
            stream.Position = 0;
            string text = new StreamReader(stream).ReadToEnd();
            stream.Position = 0;
            return text;
        }
    }
}
