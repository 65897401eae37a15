// Stand-in for the filters of the WSE-style SOAP filter library (Microsoft.Web.Services), which
// no package registry serves: input filters run on each incoming envelope, output filters on each
// outgoing one, in the order of their collection.
using System;
using System.Collections;
using Microsoft.Web.Services.Messaging;

namespace Microsoft.Web.Services
{
	public abstract class SoapInputFilter
	{
		public abstract void ProcessMessage(SoapEnvelope envelope);
	}

	public abstract class SoapOutputFilter
	{
		public abstract void ProcessMessage(SoapEnvelope envelope);
	}

	public class SoapInputFilterCollection : CollectionBase
	{
		public int Add(SoapInputFilter filter)
		{
			return List.Add(filter);
		}

		public void Insert(int index, SoapInputFilter filter)
		{
			List.Insert(index, filter);
		}
	}

	public class SoapOutputFilterCollection : CollectionBase
	{
		public int Add(SoapOutputFilter filter)
		{
			return List.Add(filter);
		}

		public void Insert(int index, SoapOutputFilter filter)
		{
			List.Insert(index, filter);
		}
	}

	/// <summary>
	/// A pair of filter lists: a client proxy's own, or the process-wide ones.
	/// </summary>
	public class Pipeline
	{
		SoapInputFilterCollection inputFilters = new SoapInputFilterCollection();
		SoapOutputFilterCollection outputFilters = new SoapOutputFilterCollection();

		public SoapInputFilterCollection InputFilters
		{
			get { return inputFilters; }
		}

		public SoapOutputFilterCollection OutputFilters
		{
			get { return outputFilters; }
		}

		internal void ProcessInputMessage(SoapEnvelope envelope)
		{
			foreach (SoapInputFilter filter in inputFilters)
				filter.ProcessMessage(envelope);
		}

		internal void ProcessOutputMessage(SoapEnvelope envelope)
		{
			foreach (SoapOutputFilter filter in outputFilters)
				filter.ProcessMessage(envelope);
		}
	}
}

namespace Microsoft.Web.Services.Configuration
{
	/// <summary>
	/// The process-wide filters that WebServicesExtension runs.
	/// </summary>
	public sealed class WebServicesConfiguration
	{
		static readonly Pipeline filterConfiguration = new Pipeline();

		public static Pipeline FilterConfiguration
		{
			get { return filterConfiguration; }
		}
	}
}
