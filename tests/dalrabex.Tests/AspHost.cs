/*
 * Runs the example web service inside the test process and talks to it without a network. Start
 * copies the service's Example.asmx and web.config, three test .asmx pages and this build's DLLs
 * into a new folder, then creates an ASP.NET application domain there. Get, Call and Post each
 * build a Request that the runtime reads as a GET or, when a body is given, as a SOAP POST.
 * Process passes that Request through HttpRuntime and returns what the page wrote. Import reads
 * the WSDL through Get and turns it into C# proxy source. The AspHost that Start returns lives in
 * the hosted domain, so every call crosses domains by remoting.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Web.Services.Description;
using Microsoft.CSharp;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace dalrabex.Tests
{
	/// <summary>
	/// An in-process ASP.NET host for the example service: a copy of example/service (its .asmx and
	/// web.config, this build's assemblies in bin/) in a temporary folder, served through
	/// ApplicationHost and SimpleWorkerRequest.
	/// </summary>
	public class AspHost : MarshalByRefObject
	{
		public static string RepositoryRoot()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up through parent folders until one holds dalrabex.sln. TrimEnd('/') keeps a
			// trailing slash from counting as a level. If no folder above holds the file,
			// GetDirectoryName ends in null and Path.Combine throws.
			while (!File.Exists(Path.Combine(dir, "dalrabex.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}

		/// <summary>
		/// Hosts a copy of the example service; extraWebServices is added to the webServices
		/// section of its web.config.
		/// </summary>
		public static AspHost Start(string extraWebServices)
		{
			// The GUID in "N" format has no hyphens and gives each host a folder of its own, so
			// hosts do not collide.
			string app = Path.Combine(Path.GetTempPath(), "dalrabex-" + Guid.NewGuid().ToString("N"));
			string service = Path.Combine(RepositoryRoot(), "example", "service");
			Directory.CreateDirectory(Path.Combine(app, "bin"));
			File.Copy(Path.Combine(service, "Example.asmx"), Path.Combine(app, "Example.asmx"));
			foreach (string name in new string[] { "Wide", "Marked", "Order" })
				File.WriteAllText(Path.Combine(app, name + ".asmx"), "<%@ WebService Language=\"C#\" Class=\"dalrabex.Tests." + name + "Service\" %>");
			File.WriteAllText(Path.Combine(app, "web.config"),
				File.ReadAllText(Path.Combine(service, "web.config")).Replace("</webServices>", extraWebServices + "</webServices>"));
			foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
				File.Copy(dll, Path.Combine(app, "bin", Path.GetFileName(dll)));
			// Returns a remoting proxy to the AspHost that is created inside the new application
			// domain.
			return (AspHost)ApplicationHost.CreateApplicationHost(typeof(AspHost), "/", app);
		}

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remoted host reachable for as long as the tests run, instead
			// of expiring after the default lease time.
			return null;
		}

		public string Get(string page, string query)
		{
			return Process(new Request(page, query, null, null));
		}

		public string Call(string method, string body, string header)
		{
			string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
				(header == null ? "" : "<soap:Header>" + header + "</soap:Header>") +
				"<soap:Body><" + method + " xmlns=\"http://example.org/dalrabex\">" + body + "</" + method + "></soap:Body></soap:Envelope>";
			int status;
			// The SOAPAction value keeps its surrounding quotes. The status code is thrown away
			// here.
			return Post("Example.asmx", "\"http://example.org/dalrabex/" + method + "\"", Encoding.UTF8.GetBytes(envelope), out status);
		}

		public string Post(string page, string soapAction, byte[] body, out int status)
		{
			Request request = new Request(page, "", body, soapAction);
			// Status is read only after Process, because SendStatus records it while the request
			// runs. It stays 200 if the runtime never reports a status.
			string response = Process(request);
			status = request.Status;
			return response;
		}

		/// <summary>
		/// Generates the client proxy code for the example service's WSDL with the importers that
		/// this host's web.config registers.
		/// </summary>
		public string Import()
		{
			ServiceDescriptionImporter importer = new ServiceDescriptionImporter();
			importer.ProtocolName = "Soap";
			importer.Style = ServiceDescriptionImportStyle.Client;
			// This runs in the hosted domain, so the WSDL comes from the same application and the
			// importer uses that application's web.config.
			importer.AddServiceDescription(ServiceDescription.Read(new StringReader(Get("Example.asmx", "wsdl"))), null, null);
			CodeCompileUnit unit = new CodeCompileUnit();
			CodeNamespace codeNamespace = new CodeNamespace();
			unit.Namespaces.Add(codeNamespace);
			importer.Import(codeNamespace, unit);
			StringWriter code = new StringWriter();
			new CSharpCodeProvider().GenerateCodeFromCompileUnit(unit, code, new CodeGeneratorOptions());
			return code.ToString();
		}

		string Process(Request request)
		{
			HttpRuntime.ProcessRequest(request);
			// Flushing before ToString makes sure the response written so far is in the returned
			// text.
			request.Output.Flush();
			return request.Output.ToString();
		}

		class Request : SimpleWorkerRequest
		{
			byte[] body;
			string soapAction;
			internal StringWriter Output;
			internal int Status = 200;

			internal Request(string page, string query, byte[] body, string soapAction) : this(page, query, body, soapAction, new StringWriter())
			{
			}

			Request(string page, string query, byte[] body, string soapAction, StringWriter output) : base(page, query, output)
			{
				this.body = body;
				this.soapAction = soapAction;
				Output = output;
			}

			public override string GetHttpVerbName()
			{
				// A null body means GET. Any body, even an empty array, means POST.
				return body == null ? "GET" : "POST";
			}

			public override string GetKnownRequestHeader(int index)
			{
				// Content-Type and Content-Length are made up only for POSTs. Content-Length is
				// the byte count of the already encoded body.
				if (body != null && index == HeaderContentType)
					return "text/xml; charset=utf-8";
				if (body != null && index == HeaderContentLength)
					return body.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}

			public override string GetUnknownRequestHeader(string name)
			{
				return name == "SOAPAction" ? soapAction : base.GetUnknownRequestHeader(name);
			}

			public override string[][] GetUnknownRequestHeaders()
			{
				// Reports SOAPAction as the only extra header, or no extra headers at all when no
				// action was given.
				return soapAction == null ? null : new string[][] { new string[] { "SOAPAction", soapAction } };
			}

			public override void SendStatus(int statusCode, string statusDescription)
			{
				Status = statusCode;
			}

			public override byte[] GetPreloadedEntityBody()
			{
				return body;
			}

			public override bool IsEntireEntityBodyIsPreloaded()
			{
				// The whole body is already supplied by GetPreloadedEntityBody, so the runtime has
				// nothing more to read.
				return true;
			}
		}
	}
}
