using System;
using System.Collections;
using System.Configuration;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This class lets you reflect WSE Soap extensions into the 
	/// WSDL description. You can inherit from this basic class to define your own 
	/// reflectors.
	/// </summary>
	public abstract class WebMethodReflector
	{		
		/// <summary>
		/// Return the type of the attribute that is to be used in the web method
		/// proxy or service implementation. Typically an attribute, that derives
		/// from the SoapExtensionAttribute.
		/// </summary>
		public abstract Type AttributeType
		{
			// Attribute type looked up on the web method, or created if registered server-wide.
			get;
		}

		/// <summary>
		/// By overriding this virtual method, the reflector can cause additional
		/// types to be included in the WSDL descriptions or the client.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Attribute"></param>
		/// <returns></returns>
		public virtual XmlSchemaCollection GetImportSchemas(ProtocolReflector Context, object Attribute)
		{
			return new XmlSchemaCollection();
		}
	
		/// <summary>
		/// By overriding this virtual method, the reflector can cause additional
		/// SoapHeader bindings to be included in the WSDL descriptions or the client.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Attribute"></param>
		/// <returns></returns>
		public virtual ArrayList GetInputHeaderMessages(ProtocolReflector Context, object Attribute)
		{
			return new ArrayList();
		}


		/// <summary>
		/// By overriding this virtual method, the reflector can cause additional
		/// SoapHeader bindings to be included in the WSDL descriptions or the client.
		/// The protocol reflector argument contains all contextual information that applies
		/// to the (proxy/service) method. 
		/// The attribute argument contains a reference to the implementation of the attribute
		/// which is typically derived from the SoapExtensionAttribute.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Attribute"></param>
		/// <returns></returns>
		public virtual ArrayList GetOutputHeaderMessages(ProtocolReflector Context, object Attribute)
		{
			return new ArrayList();
		}
		
        /// <summary>
        /// This method returns the Format Extension that is used to communicate the 
        /// vendor specific extension to the (proxy/service) method. This could be interpreted 
        /// as a namespace or a format-flag etc.
        /// </summary>
		/// <param name="Context"></param>
		/// <param name="Attribute"></param>
		/// <param name="Message"></param>
		/// <returns></returns>
		public virtual ServiceDescriptionFormatExtension GetFormatExtension(ProtocolReflector Context, object Attribute, Message Message)
		{
			return null;
		}

		/// <summary>
		/// The reflector this extension. This is only called if the proper extension-
		/// declaration directs it to take control. Attribute instances will never be
		/// reflected if they are not explicitly asked for using a soapExtensionReflectorType
		/// configuration entry.
		/// </summary>
		/// <param name="reflector"></param>
		public void ReflectMethod(ProtocolReflector reflector)
		{
			// A direct attribute on the method wins over any server-wide registration.
			object attribute = reflector.Method.GetCustomAttribute( this.AttributeType );

			// lets see, if the extension is declared server-wide
			// through the web-services configuration section
			if (attribute == null)
			{
				object webConfig = ConfigurationSettings.GetConfig("system.web/webServices");
		
				if (webConfig != null)
				{
					// The webServices section is read through reflection by property name, so
					// these names must exist on the section object and its elements.
					IEnumerable extensions = (IEnumerable) webConfig.GetType().GetProperty("SoapExtensionTypes").GetValue(webConfig, null);
		
					if (extensions != null)
					{
						foreach( Object registration in extensions )
						{
							Type registeredType = (Type) registration.GetType().GetProperty("Type").GetValue(registration, null);
		
							// The first registration assignable from the attribute type creates a
							// default instance, so the attribute needs a public parameterless
							// constructor.
							if (registeredType.IsAssignableFrom( this.AttributeType ))
							{
								attribute = System.Activator.CreateInstance( this.AttributeType );
								break;
							}
						}
					}
				}
			}

			// if we do have an attribute here, we make the appropriate additions
			if (attribute != null)
			{
				// Figure out the input schemas
				XmlSchemaCollection schemas = this.GetImportSchemas(reflector, attribute);

				foreach( XmlSchema schema in schemas )
				{
					try
					{
						// Adding a schema that is already present can throw; failures are ignored
						// so shared schemas can be returned by several methods.
						reflector.ServiceDescription.Types.Schemas.Add( schema );
					}
					catch {}
				}

				// include all input headers
				foreach( Message message in this.GetInputHeaderMessages(reflector, attribute) )
				{
					reflector.HeaderMessages.Add( message );

					foreach( MessagePart part in message.Parts )
					{
						SoapHeaderBinding binding = new SoapHeaderBinding();
						
						// The binding always uses the service target namespace, so header messages
						// must belong to that namespace.
						binding.Message = 
							new XmlQualifiedName(message.Name, 
							reflector.ServiceDescription.TargetNamespace);
						binding.Part = part.Name;
						binding.Use	 = SoapBindingUse.Literal;
						// Each part becomes its own literal, required header binding that is not
						// mapped to a property.
						binding.Required = true;
						binding.Handled = false;
						binding.MapToProperty = false;
					
						reflector.OperationBinding.Input.Extensions.Add( binding );
					}

					ServiceDescriptionFormatExtension typeExtension = 
						this.GetFormatExtension(reflector, attribute, message);

					// A format extension is requested per header message, so several messages can
					// add several extensions.
					if (typeExtension != null)
						reflector.OperationBinding.Extensions.Add( typeExtension );
				}

				// include all output headers
				foreach( Message message in this.GetOutputHeaderMessages(reflector, attribute) )
				{
					reflector.HeaderMessages.Add( message );

					foreach( MessagePart part in message.Parts )
					{
						SoapHeaderBinding binding = new SoapHeaderBinding();
						
						binding.Message = 
							new XmlQualifiedName(message.Name, 
							reflector.ServiceDescription.TargetNamespace);
						binding.Part = part.Name;
						binding.Use	 = SoapBindingUse.Literal;
						binding.Required = true;
						binding.Handled = false;
						binding.MapToProperty = false;
					
						reflector.OperationBinding.Output.Extensions.Add( binding );
					}

					ServiceDescriptionFormatExtension typeExtension = 
						this.GetFormatExtension(reflector, attribute, message);

					if (typeExtension != null)
						reflector.OperationBinding.Extensions.Add( typeExtension );
				}
			}
		}
	}
}
