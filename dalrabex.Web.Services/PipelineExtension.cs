using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Services.Configuration;
using System.Runtime.Remoting.Messaging;
using dalrabex.Aspects;
using Microsoft.Web.Services;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This class supports integration with the WSE pipeline.
	/// This is not type specific, a web-service is supposed to 
	/// be able to deal with all attribute-types at the same time.
	/// In order to make this happen, the web-service tries to
	/// locate an attribute of type IWebServiceExtensionAttribute
	/// (or IWebServiceClientExtensionAttribute for that matter)
	/// and retrieves the input or output filter type. If there 
	/// is an attribute and a filter type is returned, the type 
	/// is instantiated and the appropriate pipeline is invoked.
	/// </summary>
	public class PipelineExtension : WebServicesExtension
	{
		public PipelineExtension()
		{}

		/// <summary>
		/// Minimal IMessage that only exposes the dictionary the aspect dispatcher reads.
		/// </summary>
		internal class SimpleMessageWrapper : IMessage
		{
			IDictionary dictData;
			public SimpleMessageWrapper(IDictionary dict) 
			{
				this.dictData = dict; 
			}

			public IDictionary Properties
			{
				get { return dictData;}
			}
		}

		/// <summary>
		/// Creating an instance forces the static constructor, which installs the global filters
		/// before the first message.
		/// </summary>
		private static GlobalPipelineHook gph = new GlobalPipelineHook();

		/// <summary>
		/// Simply proxy the given methodinfo and attribute.
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return base.GetInitializer(methodInfo, attribute);
		}

		/// <summary>
		/// Simply proxy the given type info, this is never called
		/// on server-side extensions.
		/// </summary>
		/// <param name="WebServiceType"></param>
		/// <returns></returns>
		public override object GetInitializer(Type WebServiceType)
		{
			return base.GetInitializer(WebServiceType);
		}

		/// <summary>
		/// Simply proxy the initializer. In the current version, only
		/// the methodInfo is used, to look for the attributes.
		/// </summary>
		/// <param name="initializer"></param>
		public override void Initialize(object initializer)
		{
			base.Initialize(initializer);
		}

		/// <summary>
		/// This method will only be called on the server, when reflecting a
		/// SoapServerMessage. If this is the case, this method will in turn
		/// invoke all impelementations of the IWebServiceExtensionAttribute
		/// that are registered with the webmethod.
		/// </summary>
		public override void ProcessMessage(SoapMessage message)
		{
			// Call the method info, this is used by the input and output
			// filters to invoke the new style pipeline
			Thread.SetData( GlobalPipelineHook.slotMethodInfo, message.MethodInfo.MethodInfo );
			// The method is stored before the base processing so the global filters it runs can
			// read it.
			base.ProcessMessage( message );

			// support aspect processing on the server
			if ( message is SoapServerMessage)
			{
				SoapServerMessage ssm = message as SoapServerMessage;
				if (message.Stage == SoapMessageStage.BeforeSerialize ||
					message.Stage == SoapMessageStage.AfterDeserialize)
				{
					Hashtable tableMessage = new Hashtable();
					SimpleMessageWrapper smw = new SimpleMessageWrapper(tableMessage);
					// The keys "__TypeName", "__Args", "__OutArgs" and "__Return" form the
					// contract with the aspect dispatcher.
					tableMessage.Add( "__TypeName", message.MethodInfo.DeclaringType.AssemblyQualifiedName );
					
					switch (message.Stage)
					{	
						case SoapMessageStage.BeforeSerialize:
						{
							// On failure the leave aspects are skipped, because there are no out
							// values or return value to read.
							if (message.Exception == null)
							{
								object [] outArgs = new object[message.MethodInfo.OutParameters.Length];
						
								for( int n=0; n < outArgs.Length; n++ )
									outArgs[n] = message.GetOutParameterValue(n);
								
								tableMessage.Add( "__OutArgs", outArgs );
								tableMessage.Add( "__Return", message.GetReturnValue() );
		
								// on the server, the aspects must not be local...
								AspectDispatcher.TriggerServerContextLeaveAspects(message.MethodInfo.DeclaringType, ssm.Server, smw, message.MethodInfo.MethodInfo);
							}
							break;
						}
						case SoapMessageStage.AfterDeserialize:
						{
							// AfterDeserialize runs before the method, so the enter aspects see
							// its input arguments.
							object [] inArgs = new object[message.MethodInfo.InParameters.Length];
						
							for( int n=0; n < inArgs.Length; n++ )
								inArgs[n] = message.GetInParameterValue(n);

							tableMessage.Add( "__Args", inArgs );
		
							// on the server, the aspects must not be local...
							AspectDispatcher.TriggerServerContextEnterAspects(message.MethodInfo.DeclaringType, ssm.Server, smw, message.MethodInfo.MethodInfo);
							break;
						}
					}
				}
			}
		}
	}
}
