/*
 * Tests the WebService.Execute action and Type.Derived from a WSDL against a SOAP service that
 * runs as a separate dotnet process. SoapService is an xUnit class fixture, so it is started once
 * for WebServiceTests, hands its WSDL address to each test, and is killed in Dispose when those
 * tests end. Each test puts that address into its steps and checks the results the task stores in
 * its variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AutoMate.Plugins.Advanced.Actions;
using Xunit;

namespace AutoMate.Plugins.Advanced.Tests
{
    /// <summary>Starts the stand-in SOAP service (stubs/SoapService) on a free loopback port.</summary>
    public sealed class SoapService : IDisposable
    {
        private readonly Process process;

        public SoapService()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped right
            // away so that the service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The search climbs up from the test output folder until it reaches the folder that
            // holds the solution file.
            while (!File.Exists(Path.Combine(root, "AutoMate.Plugins.Advanced.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            // The bin folder is searched at every depth, and the first SoapService.dll found is
            // used.
            string service = Directory.GetFiles(Path.Combine(root, "stubs", "SoapService", "bin"), "SoapService.dll", SearchOption.AllDirectories).First();
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{service}\" --urls http://127.0.0.1:{port} --Logging:LogLevel:Default=Warning") { UseShellExecute = false });
            Wsdl = $"http://127.0.0.1:{port}/Store.asmx?wsdl";
            // The WSDL is polled every 200 ms until it downloads. The filter catches only while
            // tries is below 150, so the 151st failure lets the WebException escape the
            // constructor after about 30 seconds of waiting.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new WebClient().DownloadString(Wsdl);
                    break;
                }
                catch (WebException) when (tries < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public string Wsdl { get; }

        public void Dispose()
        {
            // Waiting for the killed process to exit means the service is stopped by the time
            // Dispose returns.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class WebServiceTests : IClassFixture<SoapService>
    {
        private readonly TaskRunner runner = new TaskRunner();
        private readonly string wsdl;

        public WebServiceTests(SoapService service)
        {
            wsdl = service.Wsdl;
        }

        /// <summary>
        /// Order only exists after Type.Derived has read the WSDL, so tests place this step after
        /// that one.
        /// </summary>
        private const string Order = "<Type.CreateObject TypeName='Order' ResultStructure='O'><Property Name='O.Sku' Value='x1'/><Property Name='O.Quantity' Value='4'/></Type.CreateObject>";

        [Fact]
        public void ExecuteCallsAnIntOperationAndKeepsTheSoapMessages()
        {
            // Add(2, 3) returns 5. The request and response variables receive the SOAP XML, in
            // which the arguments are sent as the elements a and b.
            var task = runner.RunOk($@"<WebService.Execute Wsdl='{wsdl}' TypeName='Store' MethodName='Add' ReturnType='Int32' ResultVariable='R' RequestVariable='Q' ResponseVariable='S'>
                <Argument ArgType='Int32' ArgValue='2'/><Argument ArgType='Int32' ArgValue='3'/></WebService.Execute>");

            Assert.Equal("5", task.Variables.Get("R"));
            Assert.Contains("<a>2</a><b>3</b>", (string)task.Variables.Get("Q"));
            Assert.Contains("<AddResult>5</AddResult>", (string)task.Variables.Get("S"));
        }

        [Fact]
        public void ExecutePassesAStructureAsAComplexArgumentAndReturnsOneIntoAStructure()
        {
            // Double returns the order with its Quantity doubled, so 4 becomes 8.
            var task = runner.RunOk($@"<Type.Derived Define='Wsdl' Wsdl='{wsdl}'/>{Order}
                <WebService.Execute Wsdl='{wsdl}' TypeName='Store' MethodName='Double' ReturnType='Order' ResultStructure='R'>
                <Argument ArgType='Order' ArgValue='O'/></WebService.Execute>");

            Assert.Equal("x1", task.Variables.Get("R.Sku"));
            Assert.Equal("8", task.Variables.Get("R.Quantity"));
        }

        [Fact]
        public void ExecutePassesAPrimitiveArrayAndBytes()
        {
            // Setting index 2 sizes Values to an upper bound of 2. Sum gives 9 from the 4 and 5,
            // and the three-character text abc sent as Byte[] gives a Size of 3.
            var task = runner.RunOk($@"<Type.Define CustomType='Holder'><Property Name='Values' Type='Int32[]'/></Type.Define>
                <Type.CreateObject TypeName='Holder' ResultStructure='H'><Property Name='H.Values(2)' Value='5'/><Property Name='H.Values(1)' Value='4'/></Type.CreateObject>
                <WebService.Execute Wsdl='{wsdl}' MethodName='Sum' ReturnType='Int32' ResultVariable='S'><Argument ArgType='Int32[]' ArgValue='H.Values'/></WebService.Execute>
                <WebService.Execute Wsdl='{wsdl}' MethodName='Size' ReturnType='Int32' ResultVariable='B'><Argument ArgType='Byte[]' ArgValue='abc'/></WebService.Execute>");

            Assert.Equal("9", task.Variables.Get("S"));
            Assert.Equal("3", task.Variables.Get("B"));
        }

        [Fact]
        public void ExecuteOfAWsdlThatDoesNotExistFails()
        {
            // This path points to a file that does not exist in the test's folder.
            runner.RunFails($"<WebService.Execute Wsdl='{runner.Folder}/none.wsdl' MethodName='Add'/>", AdvancedErrors.URLorWSDLNotExist);
        }

        [Fact]
        public void DerivedFromAWsdlMakesTheDataTypesButNotTheProxySessionTypes()
        {
            // The first task succeeds in creating Order. The second shows that Store, the
            // service's own type, can't be created after Type.Derived.
            runner.RunOk($"<Type.Derived Define='Wsdl' Wsdl='{wsdl}'/>{Order}");
            runner.RunFails($"<Type.Derived Define='Wsdl' Wsdl='{wsdl}'/><Type.CreateObject TypeName='Store' ResultStructure='S'/>", AdvancedErrors.TypeNotDefine);
        }
    }
}
