// The example web service: constraint validation (Divide), schema validation with WSDL facets
// (Grade, Percentile), a schema type in place of xsd:any (Ship) and a per-method filter pipeline
// with constraint aspects (Greet).
using System;
using System.IO;
using System.Web.Services;
using System.Xml;
using System.Xml.Schema;
using dalrabex.Aspects.Constraints;
using dalrabex.Web.Services;
using dalrabex.Web.Services.Schema;

namespace Example
{
	[WebService(Namespace = "http://example.org/dalrabex")]
	public class ExampleService : WebService
	{
		[WebMethod, Validation]
		public int Divide(int dividend, [NotEqualTo(0)] int divisor)
		{
			// Zero is the one input that would make this integer division throw
			// DivideByZeroException, and the NotEqualTo(0) constraint names exactly that value.
			return dividend / divisor;
		}

		[WebMethod, Validation(MessageValidationType.Schema)]
		public string Grade([GreaterEqualTo(0), LessThan(101)] int percent)
		{
			return percent >= 50 ? "pass" : "fail";
		}

		[WebMethod, Validation(MessageValidationType.Schema)]
		public int Percentile([GreaterThan(0), LessThan(100)] int rank)
		{
			return 100 - rank;
		}

		[WebMethod]
		public string Ship([SchemaType("AddressType", typeof(AddressSchemaLoader))] XmlElement address)
		{
			// InnerText joins the text of all descendants with nothing in between, so street and
			// city run together.
			return "shipping to " + address.InnerText;
		}

		[WebMethod, PipelineExtension, Traced, Stamped]
		[return: NotNull]
		public string Greet([NotNull] string name)
		{
			// An empty name passes the NotNull check on the parameter but yields null, which
			// violates the constraint on the result.
			return name.Length > 0 ? "Hello " + name : null;
		}
	}

	public class AddressSchemaLoader : SchemaLoader
	{
		public override XmlSchema LoadSchema()
		{
			// The validation handler is null, so a schema error throws instead of being reported.
			return XmlSchema.Read(new StringReader(
				"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='http://example.org/address' elementFormDefault='qualified'>" +
				"<xs:complexType name='AddressType'><xs:sequence>" +
				"<xs:element name='street' type='xs:string'/><xs:element name='city' type='xs:string'/>" +
				"</xs:sequence></xs:complexType></xs:schema>"), null);
		}
	}
}
