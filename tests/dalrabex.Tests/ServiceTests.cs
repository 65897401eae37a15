/*
 * Tests the server side through an in-process host started with no extra configuration, whose
 * Call, Get and Post helpers return SOAP responses or WSDL as strings matched by substring or
 * regex. Small services cover the cases the example service does not: WideService for a reflector
 * whose attribute type is registered server-wide, MarkedService for several input filters writing
 * to one request's HttpContext.Items, and OrderService for a parameter class shared by two
 * methods. The last test starts its own host with that server-wide registration.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using dalrabex.Aspects.Constraints;
using dalrabex.Web.Services;
using Microsoft.Web.Services;
using Microsoft.Web.Services.Messaging;
using Example;
using Xunit;

namespace dalrabex.Tests
{
	/// <summary>
	/// A web method whose emitter's reflector names an attribute type that is not on the method but
	/// is registered server-wide under soapExtensionTypes.
	/// </summary>
	public class WideService : WebService
	{
		[WebMethod, WideEmitter]
		public int Ping()
		{
			return 1;
		}
	}

	public class WideEmitterAttribute : Attribute, IWebServiceFormatExtensionEmitterAttribute
	{
		public Type ReflectorType { get { return typeof(WideReflector); } }
	}

	public class WideReflector : TraceReflector
	{
		/// <summary>
		/// PipelineExtension is not on Ping, so a lookup for this attribute type can only succeed
		/// through the soapExtensionTypes entry in the last test.
		/// </summary>
		public override Type AttributeType { get { return typeof(PipelineExtension); } }
	}

	/// <summary>
	/// A web method with two extension attributes that have input filters; each filter adds its
	/// attribute's mark, and the method returns the marks.
	/// </summary>
	public class MarkedService : WebService
	{
		/// <summary>
		/// AllowMultiple on MarkedAttribute permits the two Marked attributes, each with its own
		/// mark.
		/// </summary>
		[WebMethod, PipelineExtension, Marked("a"), Marked("b")]
		public string Marks()
		{
			return (string)Context.Items["Marks"];
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class MarkedAttribute : Attribute, IWebServiceExtensionAttribute
	{
		public string Mark;
		public MarkedAttribute(string mark) { Mark = mark; }
		public Type InputFilterType { get { return typeof(MarkInputFilter); } }
		public Type OutputFilterType { get { return null; } }
	}

	public class MarkInputFilter : SoapInputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// Items holds objects, so += concatenates as strings: starting from no entry, filter
			// "a" stores "a" and filter "b" then stores "ab".
			HttpContext.Current.Items["Marks"] += ((MarkedAttribute)envelope.Context["WSEExtension.ProcessMessage.Attribute"]).Mark;
		}
	}

	/// <summary>
	/// Two web methods sharing a parameter class whose field carries facets.
	/// </summary>
	public class OrderService : WebService
	{
		[WebMethod]
		public int Place(Order order) { return order.Quantity; }

		[WebMethod]
		public int Check(Order order) { return order.Quantity; }
	}

	public class Order
	{
		/// <summary>
		/// Both bounds are exclusive, and the WSDL test expects them as minExclusive 0 and
		/// maxExclusive 10 on Quantity.
		/// </summary>
		[GreaterThan(0), LessThan(10)]
		public int Quantity;
	}

	public class ServiceHostFixture
	{
		/// <summary>
		/// One host with an empty configuration is shared by every test in ServiceTests.
		/// </summary>
		public AspHost Host = AspHost.Start("");
	}

	public class ServiceTests : IClassFixture<ServiceHostFixture>
	{
		AspHost host;

		public ServiceTests(ServiceHostFixture fixture)
		{
			host = fixture.Host;
		}

		[Fact]
		public void ValidationRejectsAConstraintViolatingArgumentWithAFault()
		{
			Assert.Contains("<DivideResult>5</DivideResult>", host.Call("Divide", "<dividend>10</dividend><divisor>2</divisor>", null));
			string fault = host.Call("Divide", "<dividend>10</dividend><divisor>0</divisor>", null);
			Assert.Contains("<soap:Fault>", fault);
			Assert.Contains("ConstraintViolationException: parameter divisor (value: 0) of member Divide in object must be not equal to 0", fault);
		}

		[Fact]
		public void SchemaValidationRejectsFacetBreakingValuesAndUnknownElements()
		{
			Assert.Contains("<GradeResult>pass</GradeResult>", host.Call("Grade", "<percent>70</percent>", null));
			// The third call sends a valid percent plus an extra element, which schema validation
			// rejects as an unknown child.
			Assert.Contains("'http://example.org/dalrabex:percent' element has an invalid value", host.Call("Grade", "<percent>150</percent>", null));
			Assert.Contains("invalid child element 'bogus'", host.Call("Grade", "<percent>70</percent><bogus>1</bogus>", null));
			Assert.Contains("'http://example.org/dalrabex:rank' element has an invalid value", host.Call("Percentile", "<rank>0</rank>", null));
		}

		[Fact]
		public void WsdlCarriesFacetsOfEveryMethodAndTheSchemaTypeInPlaceOfAny()
		{
			// Collapsing whitespace lets the regexes match the WSDL regardless of its line breaks
			// and indentation.
			string wsdl = Regex.Replace(host.Get("Example.asmx", "wsdl"), @"\s+", " ");
			Assert.Matches("name=\"percent\"> <s:simpleType> <s:restriction base=\"s:int\"> <s:minInclusive value=\"0\" /> <s:maxExclusive value=\"101\" />", wsdl);
			Assert.Matches("name=\"rank\"> <s:simpleType> <s:restriction base=\"s:int\"> <s:minExclusive value=\"0\" /> <s:maxExclusive value=\"100\" />", wsdl);
			Assert.Matches("name=\"address\" type=\"\\w+:AddressType\"", wsdl);
			Assert.Contains("<xs:complexType name=\"AddressType\">", wsdl);
		}

		[Fact]
		public void WsdlKeepsTheFacetsOfAParameterClassSharedByTwoMethods()
		{
			string wsdl = Regex.Replace(host.Get("Order.asmx", "wsdl"), @"\s+", " ");
			// Place and Check both use Order; the facets are still expected on Quantity in the
			// generated schema.
			Assert.Matches("name=\"Quantity\"> <s:simpleType> <s:restriction base=\"s:int\"> <s:minExclusive value=\"0\" /> <s:maxExclusive value=\"10\" />", wsdl);
		}

		[Fact]
		public void PipelineRunsTheFiltersOfEveryExtensionAttributeWithMethodAndAttributeInContext()
		{
			string response = host.Call("Greet", "<name>Ann</name>", "<Trace xmlns=\"http://example.org/trace\">abc</Trace>");
			Assert.Contains("<GreetResult>Hello Ann</GreetResult>", response);
			// The Traced element carries the method and attribute names taken from the pipeline
			// context for the call.
			Assert.Matches("<t:Traced method=\"Greet\" attribute=\"TracedAttribute\"[^>]*>abc</t:Traced>", response);
			Assert.Matches("<t:Stamped[^>]*>StampedAttribute</t:Stamped>", response);
		}

		[Fact]
		public void PipelineRunsTheInputFiltersOfEveryExtensionAttribute()
		{
			int status;
			string response = host.Post("Marked.asmx", "\"http://tempuri.org/Marks\"", System.Text.Encoding.UTF8.GetBytes(
				"<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Marks xmlns=\"http://tempuri.org/\"/></soap:Body></soap:Envelope>"), out status);
			// Both filters must run, but the order is not fixed, so either "ab" or "ba" is
			// accepted.
			Assert.Matches("<MarksResult>(ab|ba)</MarksResult>", response);
		}

		[Fact]
		public void PipelineEnforcesParameterAndReturnValueConstraints()
		{
			// With no name element the parameter check fails; with an empty element the parameter
			// passes and the return value check fails instead.
			Assert.Contains("parameter name (value: ) of member Greet in ExampleService must not be NULL", host.Call("Greet", "", null));
			Assert.Contains("member Greet (value: ) in ExampleService must not be NULL", host.Call("Greet", "<name></name>", null));
		}

		[Fact]
		public void ReflectionHandlerEmitsHeaderMessageBindingAndFormatExtension()
		{
			string wsdl = host.Get("Example.asmx", "wsdl");
			Assert.Contains("<wsdl:part name=\"Trace\" element=\"s2:Trace\" />", wsdl);
			Assert.Contains("<soap:header wsdl:required=\"true\" message=\"tns:TraceHeader\" part=\"Trace\" use=\"literal\" />", wsdl);
			Assert.Matches("<\\w+:trace />", wsdl);
		}

		[Fact]
		public void ReflectorAttributeRegisteredServerWideIsFoundInTheWebServicesSection()
		{
			// A separate host registers PipelineExtension server-wide, so the shared host's
			// configuration stays empty.
			AspHost wide = AspHost.Start("<soapExtensionTypes><add type=\"dalrabex.Web.Services.PipelineExtension, dalrabex.Web.Services\"/></soapExtensionTypes>");
			Assert.Contains("message=\"tns:TraceHeader\"", wide.Get("Wide.asmx", "wsdl"));
		}
	}
}
