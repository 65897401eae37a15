// Stand-in for the client proxy base class of the WSE-style SOAP filter library
// (Microsoft.Web.Services), which no package registry serves: its Pipeline's output filters run
// on each request envelope before it is sent, its input filters on each response envelope before
// it is deserialized.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Web.Services.Protocols;
using Microsoft.Web.Services.Messaging;

namespace Microsoft.Web.Services
{
	public class WebServicesClientProtocol : SoapHttpClientProtocol
	{
		Pipeline pipeline = new Pipeline();

		public Pipeline Pipeline
		{
			get { return pipeline; }
		}

		protected override XmlWriter GetWriterForMessage(SoapClientMessage message, int bufferSize)
		{
			return new EnvelopeWriter(pipeline, message.Stream, new MemoryStream());
		}

		protected override XmlReader GetReaderForMessage(SoapClientMessage message, int bufferSize)
		{
			SoapEnvelope envelope = new SoapEnvelope(message.Stream);
			pipeline.ProcessInputMessage(envelope);
			MemoryStream buffer = new MemoryStream();
			envelope.Write(buffer);
			buffer.Position = 0;
			return new XmlTextReader(buffer);
		}

		/// <summary>
		/// Buffers the request; when its root element closes, runs the output filters on it and
		/// writes it on to the message stream.
		/// </summary>
		class EnvelopeWriter : XmlTextWriter
		{
			Pipeline pipeline;
			Stream wireStream;
			MemoryStream buffer;
			int depth = 0;

			internal EnvelopeWriter(Pipeline pipeline, Stream wireStream, MemoryStream buffer) : base(buffer, new UTF8Encoding(false))
			{
				this.pipeline = pipeline;
				this.wireStream = wireStream;
				this.buffer = buffer;
			}

			public override void WriteStartElement(string prefix, string localName, string ns)
			{
				base.WriteStartElement(prefix, localName, ns);
				depth++;
			}

			public override void WriteEndElement()
			{
				base.WriteEndElement();
				ElementClosed();
			}

			public override void WriteFullEndElement()
			{
				base.WriteFullEndElement();
				ElementClosed();
			}

			void ElementClosed()
			{
				if (--depth > 0)
					return;

				base.Flush();
				buffer.Position = 0;
				SoapEnvelope envelope = new SoapEnvelope(buffer);
				pipeline.ProcessOutputMessage(envelope);
				envelope.Write(wireStream);
			}
		}
	}
}
