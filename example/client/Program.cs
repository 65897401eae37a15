// The example client: the generated proxy (obj/Proxy.cs, made by ./run) with schema validation on
// every method, its Pipeline class running the [TracedClient] filters, and a hand-written proxy
// method with [Validation] and a constraint on its parameter.
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using dalrabex.Aspects.Constraints;
using dalrabex.Web.Services.Schema;

/// <summary>
/// A hand-written proxy for Divide whose argument is checked on the client before it is sent.
/// </summary>
[WebServiceBinding(Name = "ExampleServiceSoap", Namespace = "http://example.org/dalrabex")]
public class Calculator : SoapHttpClientProtocol
{
	[Validation]
	[SoapDocumentMethod("http://example.org/dalrabex/Divide", RequestNamespace = "http://example.org/dalrabex", ResponseNamespace = "http://example.org/dalrabex",
		Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
	public int Divide(int dividend, [NotEqualTo(0)] int divisor)
	{
		return (int)Invoke("Divide", new object[] { dividend, divisor })[0];
	}
}

public class Program
{
	static void Try(string what, Func<object> call)
	{
		try
		{
			Console.WriteLine("{0}: {1}", what, call());
		}
		catch (Exception e)
		{
			Console.WriteLine("{0}: {1}: {2}", what, e.GetType().Name, e.Message.Split('\n')[0]);
		}
	}

	public static void Main(string[] args)
	{
		ExampleService proxy = new ExampleService();
		ExampleServicePipeline pipeline = new ExampleServicePipeline();
		Calculator calculator = new Calculator();
		calculator.Url = proxy.Url;
		if (args.Length > 0)
			calculator.Url = proxy.Url = pipeline.Url = args[0];

		Try("Grade(70)", () => proxy.Grade(70));
		Try("Grade(150)", () => proxy.Grade(150));
		Try("Divide(10, 2)", () => calculator.Divide(10, 2));
		Try("Divide(10, 0)", () => calculator.Divide(10, 0));
		Try("Pipeline Greet(\"Ann\")", () => pipeline.Greet("Ann"));
	}
}
