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
	public class GlobalInputFilter : SoapInputFilter
	{
		/// <summary>
		/// grab the method if any and forward the input filter call
		/// </summary>
		/// <param name="envelope"></param>
		public override void ProcessMessage(SoapEnvelope envelope)
		{
			MethodInfo methodInfo = Thread.GetData( GlobalPipelineHook.slotMethodInfo ) as MethodInfo;
			// Cleared on first read so the output direction and later messages cannot reuse this
			// method.
			Thread.SetData( GlobalPipelineHook.slotMethodInfo, null );

			// if we couldn't get it, this isn't a call to a webmethod...
			if (methodInfo != null)
			{
				// is this the optimum case? I saw some issues with declarative security when
				// using inherit=true.
				object[] attributes = methodInfo.GetCustomAttributes(typeof(IWebServiceExtensionAttribute), true);
				// Every matching attribute gets a new filter instance and runs in declaration
				// order.
				foreach( IWebServiceExtensionAttribute attribute in attributes )
				{
					Type filterType = attribute.InputFilterType;

					if ((filterType != null) && 
						(typeof(SoapInputFilter).IsAssignableFrom(filterType)))
					{
						SoapInputFilter filter = Activator.CreateInstance(filterType) as SoapInputFilter;

						// Each filter sees the attribute it belongs to; a second matching attribute
						// replaces the first under the same key.
						envelope.Context[ContextKeys.Attribute] = attribute;
						filter.ProcessMessage(envelope);
					}
				}

				// Client attributes are processed after server attributes, under the same key.
				attributes = methodInfo.GetCustomAttributes(typeof(IWebServiceClientExtensionAttribute), true);
				foreach( IWebServiceClientExtensionAttribute attribute in attributes )
				{
					Type filterType = attribute.InputFilterType;

					if ((filterType != null) && 
						(typeof(SoapInputFilter).IsAssignableFrom(filterType)))
					{
						SoapInputFilter filter = Activator.CreateInstance(filterType) as SoapInputFilter;

						envelope.Context[ContextKeys.Attribute] = attribute;
						filter.ProcessMessage(envelope);
					}
				}
			}
		}
	}
}
