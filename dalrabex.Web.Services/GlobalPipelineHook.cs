using System;
using System.Threading;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Web.Services.Protocols;
using Microsoft.Web.Services;
using Microsoft.Web.Services.Configuration;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// Initializes the input/output-filter infrastructure and hooks up
	/// our checked input and output filters
	/// </summary>
	public class GlobalPipelineHook
	{
		/// <summary>
		/// In the static constructor, the hooks into the WSE are set up and
		/// the infrastructure is enhanced to support new style WSE extensions.
		/// If the WSE ever breaks, we won't be able to catch this anymore. :-(
		/// </summary>
		static GlobalPipelineHook()
		{
			// we insert our filters at the beginning, SOAP headers (others)
			// have priority over this method-context
			WebServicesConfiguration.FilterConfiguration.InputFilters.Insert( 0, new GlobalInputFilter() );
			// Inserted at position 0 of the global WSE filter lists, so these filters run before
			// filters already configured.
			WebServicesConfiguration.FilterConfiguration.OutputFilters.Insert( 0, new GlobalOutputFilter() );

			slotMethodInfo = Thread.GetNamedDataSlot(ContextKeys.MethodInfo);
			if ( slotMethodInfo == null )
				Thread.AllocateNamedDataSlot(ContextKeys.MethodInfo);

		}

		/// <summary>
		/// The same named slot as PipelineClientProtocol uses.
		/// </summary>
		public static LocalDataStoreSlot slotMethodInfo;
	}
}
