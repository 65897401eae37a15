using System;
using System.Threading;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Web.Services.Protocols;
using Microsoft.Web.Services;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This class is just a drop-in component for all curent clients
	/// to be able to deal with the new context (methodinfo, attribute) of the
	/// pipeline extensions.
	/// </summary>
	public class PipelineClientProtocol : WebServicesClientProtocol
	{
		/// <summary>
		/// The named slot is shared by name with GlobalPipelineHook, so the proxy and the global
		/// filters read and write the same per-thread value.
		/// </summary>
		private static LocalDataStoreSlot slotMethodInfo;

		static PipelineClientProtocol()
		{
			slotMethodInfo = Thread.GetNamedDataSlot(ContextKeys.MethodInfo);
			// Another class may already have allocated the slot; allocating the same name twice
			// would throw.
			if ( slotMethodInfo == null )
				slotMethodInfo = Thread.AllocateNamedDataSlot(ContextKeys.MethodInfo);
		}

		public PipelineClientProtocol()
		{
			// must add global pipeline hook to all web services...
			this.Pipeline.InputFilters.Add(new GlobalInputFilter());
			// Every proxy instance gets the global filters on its own pipeline, so
			// attribute-driven filters also run on the client.
			this.Pipeline.OutputFilters.Add( new GlobalOutputFilter() );
		}


		// replace the invoke methods to set the method-info of the current method
		public object[] Invoke(string methodName, object[] arguments)
		{
			object[] result;
			try 
			{
				// Publishes the proxy method so GlobalOutputFilter can find its attributes while
				// the request is serialized on this thread.
				Thread.SetData(slotMethodInfo, this.GetType().GetMethod(methodName));
				result = base.Invoke(methodName, arguments);
			}
			catch 
			{ 
				throw;
			}
			finally
			{
				// Always cleared, even on failure, so a stale method never leaks into a later
				// unrelated call on the same thread.
				Thread.SetData(slotMethodInfo, null);
			}

			return result;
		}
		
		public IAsyncResult BeginInvoke(string methodName, object[] arguments, AsyncCallback callback, object asyncState)
		{
			IAsyncResult result;
			try 
			{
				Thread.SetData(slotMethodInfo, this.GetType().GetMethod(methodName));
				// For asynchronous calls the value is only visible to work done on this thread
				// before BeginInvoke returns.
				result = base.BeginInvoke(methodName, arguments, callback, asyncState);
			}
			catch 
			{ 
				throw;
			}
			finally
			{
				Thread.SetData(slotMethodInfo, null);
			}
			
			return result;
		}


	}
}
