// Stand-in SOAP web service for the web-service and WSDL steps: a few operations over an int, a
// string, a primitive array, bytes and one complex type. Its WSDL is at /Store.asmx?wsdl; it binds
// the address given with --urls, such as http://127.0.0.1:5080.
using System.Linq;
using System.ServiceModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSoapCore();
builder.Services.AddSingleton<Store>();
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<Store>("/Store.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run();

public class Order
{
    public string Sku { get; set; }
    public int Quantity { get; set; }
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class Store
{
    [OperationContract]
    public int Add(int a, int b) => a + b;

    [OperationContract]
    public string Greet(string name) => "Hello " + name;

    [OperationContract]
    public int Sum(int[] values) => values.Sum();

    [OperationContract]
    public int Size(byte[] data) => data.Length;

    [OperationContract]
    public Order Double(Order order) => new Order { Sku = order.Sku, Quantity = order.Quantity * 2 };
}
