using System;
using System.Web.Services.Protocols;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// this attribute is responsible for registration of the 
	/// proper proxy for the server-side dispatch, add it to 
	/// any web-method that wants to have the new style 
	/// pipeline support.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class PipelineExtensionAttribute : SoapExtensionAttribute
	{
		public PipelineExtensionAttribute()
		{}

		/// <summary>
		/// Maps the attribute to PipelineExtension, which stores the method for the global filters.
		/// </summary>
		public override Type ExtensionType
		{
			get { return typeof(PipelineExtension); }
		}

		private int priority;

		public override int Priority
		{
			get{ return priority; }
			set{ priority = value; }
		}
	}
}
