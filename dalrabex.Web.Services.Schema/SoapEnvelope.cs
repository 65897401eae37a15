namespace dalrabex.Web.Services.Schema {
	/// <summary>
	/// Holds the namespace of the SOAP envelope.
	/// </summary>
	internal class SoapEnvelope
	{
		/// <summary>
		/// The standard SOAP 1.1 envelope namespace.
		/// </summary>
		public const string NamespaceUri = @"http://schemas.xmlsoap.org/soap/envelope/";

		public SoapEnvelope()
		{
		}
	}
}
