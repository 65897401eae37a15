using System;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This attribute is used on all web service extension attributes
	/// that wish to implement the new style pipeline using attributes.
	/// Since all logic is negotiated out a subsequent stage thanks to
	/// the wrapped ProcessMessage calls that are in [Global](Input|Output)Filter.
	/// </summary>
	public interface IWebServiceClientExtensionAttribute
	{
		/// <summary>
		/// Must derive from SoapInputFilter, and null means no input filter.
		/// </summary>
		Type InputFilterType
		{
			get;
		}

		/// <summary>
		/// Must derive from SoapOutputFilter, and null means no output filter.
		/// </summary>
		Type OutputFilterType
		{
			get;
		}
	}
}
