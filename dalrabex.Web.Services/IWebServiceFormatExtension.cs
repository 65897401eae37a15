using System;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// The WSE reflector and importer infrastructure are not able to 
	/// deal with extension implementations right now, since it 
	/// requires the webservice to support the extension. This 
	/// implies that the importer will terminate upon receiving the
	/// unknown soap extension.  
	/// In order to implement the WebMethod semantics with extended
	/// soap headers and pipelines, the WSE extension infrastructure
	/// and the direct access to the soapheader are especially vital.
	/// </summary>
	public interface IWebServiceFormatExtension
	{
		/// <summary>
		/// ImportHandler creates this type per operation; it must derive from WebMethodImporter and
		/// have a public parameterless constructor.
		/// </summary>
		Type ImporterType
		{
			get;
		}
	}
}
