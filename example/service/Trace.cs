// The example's pipeline extensions. On the server, [Traced] echoes the client's Trace header in a
// Traced header naming the method and attribute found in the envelope's context, and adds a
// Trace header message and format extension to the WSDL; [Stamped] adds a Stamped header. On the
// client, [TracedClient] (put on the generated proxy by TraceImporter) sends a Trace header and
// prints the Traced header of the response.
using System;
using System.CodeDom;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Services.Configuration;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using dalrabex.Web.Services;
using Microsoft.Web.Services;
using Microsoft.Web.Services.Messaging;

namespace Example
{
	/// <summary>
	/// Both filters work on one request. TraceInputFilter stores the request's Trace header, and
	/// TraceOutputFilter reads it back when writing the response.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class TracedAttribute : Attribute, IWebServiceExtensionAttribute, IWebServiceFormatExtensionEmitterAttribute
	{
		public Type InputFilterType { get { return typeof(TraceInputFilter); } }
		public Type OutputFilterType { get { return typeof(TraceOutputFilter); } }
		public Type ReflectorType { get { return typeof(TraceReflector); } }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class StampedAttribute : Attribute, IWebServiceExtensionAttribute
	{
		public Type InputFilterType { get { return null; } }
		/// <summary>
		/// Only an output filter is named, so Stamped adds its header to responses and does nothing
		/// to requests.
		/// </summary>
		public Type OutputFilterType { get { return typeof(StampOutputFilter); } }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TracedClientAttribute : Attribute, IWebServiceClientExtensionAttribute
	{
		public Type InputFilterType { get { return typeof(ClientTraceInputFilter); } }
		public Type OutputFilterType { get { return typeof(ClientTraceOutputFilter); } }
	}

	public class TraceInputFilter : SoapInputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// Stores the header text, or null if there is none, in HttpContext.Current.Items. That
			// store lasts only for the current request, which is where TraceOutputFilter reads it.
			HttpContext.Current.Items["Trace"] = Headers.Read(envelope, "Trace");
		}
	}

	public class TraceOutputFilter : SoapOutputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// Both context entries must be present. A missing attribute makes GetType throw
			// NullReferenceException.
			MethodInfo method = (MethodInfo)envelope.Context["WSEExtension.ProcessMessage.MethodInfo"];
			object attribute = envelope.Context["WSEExtension.ProcessMessage.Attribute"];
			XmlElement traced = Headers.Add(envelope, "Traced", (string)HttpContext.Current.Items["Trace"]);
			traced.SetAttribute("method", method.Name);
			traced.SetAttribute("attribute", attribute.GetType().Name);
		}
	}

	public class StampOutputFilter : SoapOutputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// The header text is the type name of the attribute found in the envelope context, so
			// it shows which attribute's filter wrote it.
			Headers.Add(envelope, "Stamped", envelope.Context["WSEExtension.ProcessMessage.Attribute"].GetType().Name);
		}
	}

	public class ClientTraceOutputFilter : SoapOutputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// When the context holds a TracedClientAttribute, the text is "sent by
			// TracedClientAttribute". The server echoes this text back in its Traced header.
			Headers.Add(envelope, "Trace", "sent by " + envelope.Context["WSEExtension.ProcessMessage.Attribute"].GetType().Name);
		}
	}

	public class ClientTraceInputFilter : SoapInputFilter
	{
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// If the response has no Traced header, Read gives null and the format item prints
			// nothing.
			Console.WriteLine("response header Traced: {0}", Headers.Read(envelope, "Traced"));
		}
	}

	public class TraceReflector : WebMethodReflector
	{
		public override Type AttributeType { get { return typeof(TracedAttribute); } }

		public override XmlSchemaCollection GetImportSchemas(ProtocolReflector Context, object Attribute)
		{
			XmlSchemaCollection schemas = new XmlSchemaCollection();
			// Declares the Trace element in Headers.Namespace. The message part in
			// GetInputHeaderMessages refers to this element by qualified name, so the two must
			// match.
			schemas.Add(XmlSchema.Read(new StringReader(
				"<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='" + Headers.Namespace + "' elementFormDefault='qualified'>" +
				"<xs:element name='Trace' type='xs:string'/></xs:schema>"), null));
			return schemas;
		}

		public override ArrayList GetInputHeaderMessages(ProtocolReflector Context, object Attribute)
		{
			// A single message named TraceHeader, with one part that points at the Trace element
			// declared above.
			Message message = new Message();
			message.Name = "TraceHeader";
			MessagePart part = new MessagePart();
			part.Name = "Trace";
			part.Element = new XmlQualifiedName("Trace", Headers.Namespace);
			message.Parts.Add(part);
			return new ArrayList(new object[] { message });
		}

		public override ServiceDescriptionFormatExtension GetFormatExtension(ProtocolReflector Context, object Attribute, Message Message)
		{
			// Every message gets a new, empty extension. Its only member is ImporterType, which
			// points the client import at TraceImporter.
			return new TraceFormatExtension();
		}
	}

	/// <summary>
	/// Registers the element t:trace under an operation binding, so the WSDL reader can turn that
	/// element back into this class.
	/// </summary>
	[XmlFormatExtension("trace", Headers.Namespace, typeof(OperationBinding))]
	[XmlFormatExtensionPrefix("t", Headers.Namespace)]
	public class TraceFormatExtension : ServiceDescriptionFormatExtension, IWebServiceFormatExtension
	{
		/// <summary>
		/// XmlIgnore keeps the importer type out of the serialized element, so the WSDL carries
		/// only an empty t:trace.
		/// </summary>
		[XmlIgnore]
		public Type ImporterType { get { return typeof(TraceImporter); } }
	}

	public class TraceImporter : WebMethodImporter
	{
		public override Type FormatExtensionType { get { return typeof(TraceFormatExtension); } }

		public override XmlQualifiedName[] GetInputHeaderNames(SoapProtocolImporter Context)
		{
			// Must name the same element as the reflector's message part: Trace in
			// Headers.Namespace.
			return new XmlQualifiedName[] { new XmlQualifiedName("Trace", Headers.Namespace) };
		}

		public override CodeAttributeDeclaration GetClientExtensionAttribute(SoapProtocolImporter Context, ServiceDescriptionFormatExtension Binding)
		{
			// The attribute is given by its full type name, so the generated proxy compiles only
			// where Example.TracedClientAttribute can be found.
			return new CodeAttributeDeclaration(typeof(TracedClientAttribute).FullName);
		}
	}

	public class Headers
	{
		public const string Namespace = "http://example.org/trace";
		const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

		public static XmlElement Add(SoapEnvelope envelope, string name, string text)
		{
			XmlElement root = envelope.DocumentElement;
			// local-name() finds an existing Header whatever its prefix or namespace, so a second
			// header element is not created.
			XmlNode header = root.SelectSingleNode("*[local-name()='Header']");
			if (header == null)
				header = root.InsertBefore(envelope.CreateElement("soap", "Header", Soap), root.FirstChild);
			XmlElement element = envelope.CreateElement("t", name, Namespace);
			element.InnerText = text;
			return (XmlElement)header.AppendChild(element);
		}

		public static string Read(SoapEnvelope envelope, string name)
		{
			// Only the first matching header is read. If there is none, the result is null.
			XmlNode node = envelope.DocumentElement.SelectSingleNode("*[local-name()='Header']/*[local-name()='" + name + "']");
			return node == null ? null : node.InnerText;
		}
	}
}
