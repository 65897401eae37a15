namespace dalrabex.Web.Services.Schema
{
	using System;
	using System.Web.Services.Protocols;
	using dalrabex.Aspects;

	/// <summary>
	/// Enum that is used to specify the type of validation to take place for the XML document -- 
	/// either SCHEMA or CONSTRAINTS
	/// </summary>
	public enum MessageValidationType
	{
		/// <summary>
		/// The SOAP message is validated against an explicit or implicit XML schema definition
		/// </summary>
		Schema,

		/// <summary>
		/// The SOAP method is checked against contract pre- and post conditions based on constraints
		/// applied as attributes to the method.
		/// </summary>
		Constraints
	}

	/// <summary>
	/// Attribute that is used to configure ValidationExtension per method
	/// </summary>
	[AttributeUsage( AttributeTargets.Method )]
	public class ValidationAttribute : SoapExtensionAttribute
	{
		/// <summary>
		/// Backing field for Priority, stored only as the stack sets it.
		/// </summary>
		int priority;

		protected Type[] schemaLoaderTypes;
		protected MessageValidationType validationType;

		/// <summary>
		/// Loader types given without a mode leave the mode at Constraints, so they are ignored
		/// until Schema is also passed.
		/// </summary>
		public ValidationAttribute( params Type[] schemaLoaderTypes )
		{
			this.schemaLoaderTypes = schemaLoaderTypes;
			this.validationType = MessageValidationType.Constraints;
		}

		public ValidationAttribute()
		{
			this.schemaLoaderTypes = null;
			this.validationType = MessageValidationType.Constraints;
		}

		/// <summary>
		/// Without loader types, Schema mode reflects the schemas from the service description on
		/// the server.
		/// </summary>
		public ValidationAttribute( MessageValidationType validationType )
		{
			this.schemaLoaderTypes = null;
			this.validationType = validationType;
		}

		/// <summary>
		/// Use this form to validate against schemas returned by the given SchemaLoader types.
		/// </summary>
		public ValidationAttribute( MessageValidationType validationType, params Type[] schemaLoaderTypes )
		{
			this.schemaLoaderTypes = schemaLoaderTypes;
			this.validationType = validationType;
		}

		/// <summary>
		/// Tells the web service stack which extension class to create for a method carrying this
		/// attribute.
		/// </summary>
		public override Type ExtensionType { get { return typeof( ValidationExtension ); } }
		public override int Priority { get { return priority; } set { priority = value; } }

		public MessageValidationType ValidationType { get { return validationType; } }
		public Type [] SchemaLoaderTypes{ get { return schemaLoaderTypes; } }
	}
}
