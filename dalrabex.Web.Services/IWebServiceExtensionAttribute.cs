using System;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This attribute is used on all web service extension attributes
	/// that wish to implement the new style pipeline using attributes.
	/// Since all logic is negotiated out a subsequent stage thanks to
	/// the wrapped ProcessMessage calls that are in [Global](Input|Output)Filter.
	/// </summary>
	public interface IWebServiceExtensionAttribute
	{
		/// <summary>
		/// The type must derive from SoapInputFilter and have a public parameterless constructor;
		/// null skips it.
		/// </summary>
		Type InputFilterType
		{
			get;
		}

		/// <summary>
		/// The type must derive from SoapOutputFilter and have a public parameterless constructor;
		/// null skips it.
		/// </summary>
		Type OutputFilterType
		{
			get;
		}
	}
}
