// Stand-in for the SOAP extension of the WSE-style SOAP filter library (Microsoft.Web.Services),
// which no package registry serves: it buffers each message and runs the process-wide filters
// (WebServicesConfiguration.FilterConfiguration) on it.
using System;
using System.IO;
using System.Web.Services.Protocols;
using Microsoft.Web.Services.Configuration;
using Microsoft.Web.Services.Messaging;

namespace Microsoft.Web.Services
{
	public class WebServicesExtension : SoapExtension
	{
		Stream wireStream;
		MemoryStream bufferStream;

		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return null;
		}

		public override object GetInitializer(Type serviceType)
		{
			return null;
		}

		public override void Initialize(object initializer)
		{
		}

		public override Stream ChainStream(Stream stream)
		{
			wireStream = stream;
			bufferStream = new MemoryStream();
			return bufferStream;
		}

		/// <summary>
		/// The message coming in is run through the input filters before it is deserialized, the
		/// message going out through the output filters after it is serialized.
		/// </summary>
		public override void ProcessMessage(SoapMessage message)
		{
			Pipeline filters = WebServicesConfiguration.FilterConfiguration;

			if (message.Stage == SoapMessageStage.BeforeDeserialize)
			{
				SoapEnvelope envelope = new SoapEnvelope(wireStream);
				filters.ProcessInputMessage(envelope);
				envelope.Write(bufferStream);
				bufferStream.Position = 0;
			}
			else if (message.Stage == SoapMessageStage.AfterSerialize)
			{
				bufferStream.Position = 0;
				SoapEnvelope envelope = new SoapEnvelope(bufferStream);
				filters.ProcessOutputMessage(envelope);
				envelope.Write(wireStream);
			}
		}
	}
}
