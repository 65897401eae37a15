using System;
using System.Reflection;
using System.Threading;
using System.Web.Services.Protocols;
using Microsoft.Web.Services;
using Microsoft.Web.Services.Messaging;
using Microsoft.Web.Services.Configuration;


namespace dalrabex.Web.Services
{
	/// <summary>
	/// This class dispatches new style pipelines 
	/// transparently to all WSE extension attributes.
	/// </summary>
	public class GlobalOutputFilter : SoapOutputFilter
	{
		/// <summary>
		/// grab the method if any and forward the output filter call.
		/// add the method-info to the context of the envelope.
		/// </summary>
		/// <param name="envelope"></param>
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			// Left in place, so that on the client the input filters of the response still see the
			// call's method; PipelineClientProtocol clears it after the call.
			MethodInfo methodInfo = Thread.GetData( GlobalPipelineHook.slotMethodInfo ) as MethodInfo;

			// if we couldn't get it, this isn't a call to a webmethod...
			if (methodInfo != null)
			{
				object[] attributes = methodInfo.GetCustomAttributes(typeof(IWebServiceExtensionAttribute), true);
				// Added before any filter runs so every filter can read the method under this key.
				envelope.Context.Add(ContextKeys.MethodInfo, methodInfo);
				
				foreach( IWebServiceExtensionAttribute attribute in attributes )
				{
					Type filterType = attribute.OutputFilterType;

					if ((filterType != null) && 
						(typeof(SoapOutputFilter).IsAssignableFrom(filterType)))
					{
						SoapOutputFilter filter = Activator.CreateInstance(filterType) as SoapOutputFilter;

						// Each filter sees the attribute it belongs to; a second matching attribute
						// replaces the first under the same key.
						envelope.Context[ContextKeys.Attribute] = attribute;
						filter.ProcessMessage(envelope);
					}
				}

				// Client attributes run after server attributes on the same envelope.
				attributes = methodInfo.GetCustomAttributes(typeof(IWebServiceClientExtensionAttribute), true);
				foreach( IWebServiceClientExtensionAttribute attribute in attributes )
				{
					Type filterType = attribute.OutputFilterType;

					if ((filterType != null) && 
						(typeof(SoapOutputFilter).IsAssignableFrom(filterType)))
					{
						SoapOutputFilter filter = Activator.CreateInstance(filterType) as SoapOutputFilter;

						envelope.Context[ContextKeys.Attribute] = attribute;
						filter.ProcessMessage(envelope);
					}
				}
			}
		}
	}
}
