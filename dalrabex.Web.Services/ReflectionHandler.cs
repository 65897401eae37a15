/*
 * Lets each emitter attribute on a reflected web method add its own WSDL content: for every such
 * attribute it creates that attribute's reflector type and passes it the current reflection
 * context.
 */
using System;
using System.Web.Services.Description;
using System.Xml.Schema;

namespace dalrabex.Web.Services
{
	public class ReflectionHandler : SoapExtensionReflector
	{
		public ReflectionHandler()
		{
		}

		public override void ReflectMethod()
		{
			ProtocolReflector reflector = this.ReflectionContext;

			object [] reflectors = 
				reflector.Method.GetCustomAttributes(typeof( IWebServiceFormatExtensionEmitterAttribute ));

			foreach( IWebServiceFormatExtensionEmitterAttribute attribute in reflectors )
			{
				WebMethodReflector webMethodReflector = 
					(WebMethodReflector) Activator.CreateInstance( attribute.ReflectorType );

				webMethodReflector.ReflectMethod( reflector );
			}
		}

	}
}
