using System;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.CodeDom;

namespace dalrabex.Web.Services
{
	public class ImportHandler : SoapExtensionImporter
	{
		/// <summary>
		/// One importer instance per importer type, so its once-only pipeline class flag holds
		/// across methods.
		/// </summary>
		private Hashtable importers = new Hashtable();

		public ImportHandler()
		{
		}

		public override void ImportMethod(CodeAttributeDeclarationCollection attributeDeclarations)
		{
			SoapProtocolImporter importContext = ImportContext;

			// try to find our format extension
			foreach( ServiceDescriptionFormatExtension extension in importContext.OperationBinding.Extensions )
			{
				if ( extension is IWebServiceFormatExtension )
				{
					IWebServiceFormatExtension wextension = extension as IWebServiceFormatExtension;

					// check, if we have encountered this webmethod before?
					WebMethodImporter wmi = 
						importers[ wextension.ImporterType ] as WebMethodImporter;
						
					// Creation result is not checked; a type that is not a WebMethodImporter leads
					// to a null reference on the call below.
					if (wmi == null)
						importers[ wextension.ImporterType ] =
							wmi = Activator.CreateInstance( wextension.ImporterType ) as WebMethodImporter;
	
					// if we do have a WSE extension that can handle the
					// pipeline and header loading...
					wmi.ImportMethod(importContext, attributeDeclarations);
				}
			}
		}

	}
}
