/*
 * Tests client proxies against the in-process example service. ClientFixture, shared by every test
 * in ClientTests, starts the host with two importer types registered, asks it for generated proxy
 * source, compiles that source in memory, and serves the host on a loopback port through an
 * HttpListener whose background thread forwards each request to Host.Post and counts it. Generated
 * proxy types exist only at run time, so tests reach them by name and call them through
 * reflection. Comparing the request count before and after a call shows whether a rejected call
 * ever reached the wire.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using dalrabex.Aspects.Constraints;
using dalrabex.Web.Services.Schema;
using Microsoft.CSharp;
using Xunit;

namespace dalrabex.Tests
{
	/// <summary>
	/// A hand-written client proxy: a method with [Validation] and a constraint on its parameter, and
	/// one with schema validation but no schema loaders, whose messages pass unvalidated.
	/// </summary>
	[WebServiceBinding(Name = "ExampleServiceSoap", Namespace = "http://example.org/dalrabex")]
	public class Calculator : SoapHttpClientProtocol
	{
		/// <summary>
		/// The NotEqualTo(0) divisor rule is expected to reject Divide(10, 0) on the client, before
		/// any request is counted by the listener.
		/// </summary>
		[Validation]
		[SoapDocumentMethod("http://example.org/dalrabex/Divide", RequestNamespace = "http://example.org/dalrabex", ResponseNamespace = "http://example.org/dalrabex")]
		public int Divide(int dividend, [NotEqualTo(0)] int divisor)
		{
			// Invoke returns the response values as an array; the first element is the result.
			return (int)Invoke("Divide", new object[] { dividend, divisor })[0];
		}

		[Validation(MessageValidationType.Schema)]
		[SoapDocumentMethod("http://example.org/dalrabex/Grade", RequestNamespace = "http://example.org/dalrabex", ResponseNamespace = "http://example.org/dalrabex")]
		public string Grade(int percent)
		{
			return (string)Invoke("Grade", new object[] { percent })[0];
		}
	}

	/// <summary>
	/// The example service on an in-process host with the importers registered, its generated
	/// proxy compiled, and an HTTP listener on 127.0.0.1 that hands each request to the host.
	/// </summary>
	public class ClientFixture : IDisposable
	{
		/// <summary>
		/// As a field initializer this runs before the constructor body, so the host exists when
		/// Import is called; the two types are added under soapExtensionImporterTypes.
		/// </summary>
		public AspHost Host = AspHost.Start("<soapExtensionImporterTypes>" +
			"<add type=\"dalrabex.Web.Services.Schema.SchemaTypeImporter, dalrabex.Web.Services.Schema\"/>" +
			"<add type=\"dalrabex.Web.Services.ImportHandler, dalrabex.Web.Services\"/></soapExtensionImporterTypes>");
		public string Code;
		public Assembly Proxies;
		public string Url;
		public int Requests;
		HttpListener listener = new HttpListener();

		public ClientFixture()
		{
			Code = Host.Import();
			// Framework assemblies are named directly; the project assemblies are added by full
			// path under the test's base directory.
			CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll" });
			foreach (string dll in new string[] { "Example", "dalrabex.Web.Services", "dalrabex.Web.Services.Schema", "dalrabex.Aspects", "Microsoft.Web.Services" })
				parameters.ReferencedAssemblies.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll + ".dll"));
			parameters.GenerateInMemory = true;
			CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, Code);
			// Any compile error fails construction of the fixture and with it every test in the
			// class.
			Assert.Empty(results.Errors);
			Proxies = results.CompiledAssembly;

			// Binding port 0 lets the system choose a free port; the listener is stopped so that
			// HttpListener can take the same port under its prefix.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			// A background thread does not keep the process alive once the tests finish.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context = listener.GetContext();
				MemoryStream body = new MemoryStream();
				// The whole request body is read before counting and forwarding, because Host.Post
				// takes the body as a byte array.
				context.Request.InputStream.CopyTo(body);
				// Interlocked because tests read the counter from their own threads while this
				// loop increments it.
				Interlocked.Increment(ref Requests);
				int status;
				// The SOAPAction header is passed through unchanged; the reply string is encoded
				// as UTF-8 to match the Content-Type set below.
				byte[] response = System.Text.Encoding.UTF8.GetBytes(Host.Post("Example.asmx", context.Request.Headers["SOAPAction"], body.ToArray(), out status));
				context.Response.StatusCode = status;
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(response, 0, response.Length);
				context.Response.Close();
			}
		}

		public object Proxy(string name)
		{
			// Generated types are created by simple name and pointed at this listener rather than
			// at any URL baked into the proxy.
			SoapHttpClientProtocol proxy = (SoapHttpClientProtocol)Proxies.CreateInstance(name);
			proxy.Url = Url + "Example.asmx";
			return proxy;
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	public class ClientTests : IClassFixture<ClientFixture>
	{
		ClientFixture fixture;

		public ClientTests(ClientFixture fixture)
		{
			this.fixture = fixture;
		}

		/// <summary>
		/// Unwrapping TargetInvocationException lets Assert.Throws see the exception the proxy
		/// itself raised.
		/// </summary>
		static object Call(object proxy, string method, params object[] arguments)
		{
			try
			{
				return proxy.GetType().GetMethod(method).Invoke(proxy, arguments);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		[Fact]
		public void SchemaTypeImporterEmbedsSchemaLoadersAndMarksEveryMethod()
		{
			Assert.Matches("public class ExampleServiceSchemaLoader0 : dalrabex.Web.Services.Schema.SchemaLoader", fixture.Code);
			MethodInfo grade = fixture.Proxies.GetType("ExampleService").GetMethod("Grade");
			ValidationAttribute validation = (ValidationAttribute)grade.GetCustomAttributes(typeof(ValidationAttribute), false)[0];
			Assert.Equal(MessageValidationType.Schema, validation.ValidationType);
			// Three loaders are expected, and the next line requires one of them to load the
			// schema for the service's own namespace.
			Assert.Equal(3, validation.SchemaLoaderTypes.Length);
			Assert.Contains(validation.SchemaLoaderTypes, loader => ((SchemaLoader)Activator.CreateInstance(loader)).LoadSchema().TargetNamespace == "http://example.org/dalrabex");
		}

		[Fact]
		public void ImportHandlerAddsThePipelineClassWithMarkerAndClientAttribute()
		{
			Type pipeline = fixture.Proxies.GetType("ExampleServicePipeline");
			Assert.Equal(typeof(dalrabex.Web.Services.PipelineClientProtocol), pipeline.BaseType);
			Assert.Contains("// This proxy was automatically extended by Example.TraceImporter", fixture.Code);
			// The client attribute is expected only on the pipeline class's Greet, not on the
			// plain ExampleService proxy.
			Assert.True(pipeline.GetMethod("Greet").IsDefined(typeof(Example.TracedClientAttribute), false));
			Assert.False(fixture.Proxies.GetType("ExampleService").GetMethod("Greet").IsDefined(typeof(Example.TracedClientAttribute), false));
			Assert.DoesNotContain("SoapHeaderAttribute", fixture.Code);
		}

		[Fact]
		public void PipelineProxyRunsTheClientFiltersOnRequestAndResponse()
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// Console output is captured in a synchronized writer, since the trace line may be
			// written from a thread other than the test's.
			Console.SetOut(TextWriter.Synchronized(output));
			try
			{
				Assert.Equal("Hello Ann", Call(fixture.Proxy("ExampleServicePipeline"), "Greet", "Ann"));
			}
			finally
			{
				// Restored in finally so a failed call leaves the console as other tests expect.
				Console.SetOut(console);
			}
			Assert.Contains("response header Traced: sent by TracedClientAttribute", output.ToString());
		}

		[Fact]
		public void ClientValidationRefusesBadArgumentsBeforeSending()
		{
			Calculator calculator = new Calculator();
			calculator.Url = fixture.Url + "Example.asmx";
			object proxy = fixture.Proxy("ExampleService");
			Assert.Equal(5, calculator.Divide(10, 2));
			Assert.Equal("pass", calculator.Grade(70));
			Assert.Equal("pass", Call(proxy, "Grade", 70));
			// Snapshot taken after the successful calls, which are themselves counted.
			int before = fixture.Requests;
			Assert.Throws<ConstraintViolationException>(() => calculator.Divide(10, 0));
			// The generated proxy validates against its embedded schema, so 150 fails on the
			// client with XmlSchemaException.
			Assert.Throws<XmlSchemaException>(() => Call(proxy, "Grade", 150));
			// An unchanged count shows that neither rejected call sent a request.
			Assert.Equal(before, fixture.Requests);
		}
	}
}
