using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Xml;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Runtime.Remoting.Messaging;
using Microsoft.CSharp;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// This class lets you import WSE Soap extensions from the WSDL 
	/// description into the client proxy. You can inherit from this basic 
	/// class to define your own importers.
	/// </summary>
	public abstract class WebMethodImporter
	{
		// we only need to generate the pipeline class once per namespace
		private bool pipelineClassGenerated = false;

		/// <summary>
		/// Indicates which format extension is understood and handled by this
		/// importer. This can become null, and then the importer is responsible
		/// for searching for the SOAP headers that it supports using the methods
		/// FindHeaders and DropHeader.
		/// </summary>
		public virtual Type FormatExtensionType
		{
			// Null selects header matching through FindHeaders and DropHeader in ImportMethod
			// instead of a format extension lookup.
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Override this method to let the importer create the proper attribute
		/// for extending the method and attaching arbitrary behavior to the 
		/// client pipeline.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Binding"></param>
		/// <returns></returns>
		public virtual CodeAttributeDeclaration GetClientExtensionAttribute(SoapProtocolImporter Context, ServiceDescriptionFormatExtension Binding)
		{
			return null;
		}

		/// <summary>
		/// This method can be overridden to let the importer create an expression
		/// to instantiate the proper input filter type for this extension. The
		/// input filter can be used to expand the client side message processing
		/// for the serialized request.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Binding"></param>
		/// <returns></returns>
		public virtual CodeExpression GetPipelineInputFilterInitializer(SoapProtocolImporter Context, ServiceDescriptionFormatExtension Binding)
		{
			return null;
		}

		/// <summary>
		/// This method can be overridden to let the importer create an expression
		/// to instantiate the proper output filter type for this extension. The
		/// output filter can be used to expand the client side message processing
		/// for the serialized request and response.
		/// </summary>
		/// <param name="Context"></param>
		/// <param name="Binding"></param>
		/// <returns></returns>
		public virtual CodeExpression GetPipelineOutputFilterInitializer(SoapProtocolImporter Context, ServiceDescriptionFormatExtension Binding)
		{
			return null;
		}

		/// <summary>
		/// Returns a list of headers that the importer considers when determining
		/// if it's been invoked (for example, an authentication token returned as a header).
		/// If one of the headers in the list does exist, the importer extends the method.
		/// </summary>
		/// <param name="Context"></param>
		/// <returns></returns>
		public virtual XmlQualifiedName[] GetInputHeaderNames(SoapProtocolImporter Context)
		{
			return new XmlQualifiedName[] {};
		}

		/// <summary>
		/// Returns a list of headers that the importer considers when determining
		/// if it's been invoked (for example, an authentication token returned as a header).
		/// If one of the headers in the list does exist, the importer extends the method.
		/// </summary>
		/// <param name="Context"></param>
		/// <returns></returns>
		public virtual XmlQualifiedName[] GetOutputHeaderNames(SoapProtocolImporter Context)
		{			
			return new XmlQualifiedName[] {};
		}

		/// <summary>
		/// This member is overridden to return an marker to indicate that the
		/// emitted proxy member has already been extended. This is only useful
		/// if the importer is registered and proper reflection support for the 
		/// matching extension attribute been set up. This on the other hand 
		/// allows a proxy from the server to be run on the client as is.
		/// </summary>
		public virtual string GetMarkerComment()
		{
			// Compared by exact text against existing comments, so changing this string lets
			// proxies get the marker twice.
			return "This proxy was automatically extended by " + this.GetType().FullName;
		}


		/// <summary>
		/// This method checks all SOAP Headers reflected for the operation
		/// and compares them to the list of requested headers. The name is 
		/// XmlQualifiedNames of the headers desired must be provided as an
		/// array.
		/// </summary>
		/// <param name="extensions"></param>
		/// <returns></returns>
		public bool FindHeaders(SoapProtocolImporter importContext, XmlQualifiedName [] headerNames, ServiceDescriptionFormatExtensionCollection extensions)
		{
			// Returns true at the first header binding whose message has an element part equal to
			// any requested name; an empty name list always gives false.
			bool result = false;

			// iterate over all the soap header bindings
			foreach( SoapHeaderBinding binding in extensions.FindAll(typeof(SoapHeaderBinding)) )
			{
				// get the message definition...
				ServiceDescription description = 
					importContext.ServiceDescriptions[ binding.Message.Namespace ];
				// Assumes the referenced description and message exist; a missing namespace or
				// message name leads to a null reference.
				Message message = 
					description.Messages[ binding.Message.Name ];

				// check all message parts of the message
				foreach( MessagePart part in message.Parts )
				{
					// must be defined as an element...
					if (part.Element != null && !part.Element.IsEmpty)
					{
						// if one of the defined parts matches one of the requested header names,
						// the method importer is invoked.
						foreach( XmlQualifiedName potentialMatch in headerNames )
							if ( part.Element == potentialMatch )
							{
								result = true;
								break;
							}
					}

					// if we have found a match stop...
					if (result)
						break;
				}

				// if we have found a match stop...
				if (result)
					break;
			}

			return result;
		}

		/// <summary>
		/// This method remove all SOAP Headers that reference one or more of 
		/// the provided XmlQualifiedNames. This is desirable since the WSE
		/// allows the webservice to execute even if the client has not extended
		/// the client to process the header, whereas now headers will be 
		/// exclusively processed only if the client proxy supports it (or 
		/// rather its pipeline).
		/// </summary>
		public void DropHeader(SoapProtocolImporter importContext, XmlQualifiedName [] headerNames, ServiceDescriptionFormatExtensionCollection extensions)
		{
			// iterate over all the soap header bindings
			foreach( SoapHeaderBinding binding in extensions.FindAll(typeof(SoapHeaderBinding)) )
			{
				// get the message definition...
				ServiceDescription description = 
					importContext.ServiceDescriptions[ binding.Message.Namespace ];
				Message message = 
					description.Messages[ binding.Message.Name ];

				// check all message parts of the message
				foreach( MessagePart part in message.Parts )
					// must be defined as an element...
					if (part.Element != null && !part.Element.IsEmpty)
					{
						// if one of the defined parts matches one of the requested header names,
						// the method importer is invoked.
						foreach( XmlQualifiedName potentialMatch in headerNames )
							if ( part.Element == potentialMatch && extensions.Contains( binding ) )
							{
								// FindAll returned a copy of the bindings, so removing one here
								// leaves the loop intact; a binding is removed once, however many
								// of its parts match.
								extensions.Remove( binding );
							}
					}
			}
		}

		/// <summary>
		/// Generates a pipeline proxy class that is used for setting up the 
		/// client side pipeline. 
		/// </summary>
		/// <param name="importContext"></param>
		/// <param name="metadata"></param>
		private void WireupPipelineProxy(SoapProtocolImporter importContext, CodeAttributeDeclarationCollection metadata)
		{
			// we only want to do this once per supported method
			if (pipelineClassGenerated)
				return;
			
			// Set before the generation work, so one importer instance generates the pipeline
			// class at most once even if the import below fails.
			pipelineClassGenerated = true;

			// this is a tough one, we need to reconfigure the current importer in order to 
			// support our generation of client proxies that use the PipelineClientProtocol
			// as base class. Additional recursions are avoided with a special variable and
			// the additional classes are actually just appended after the initial import.
			object recursionTest = importContext.CodeNamespace.UserData["PipelineRecursionGuard"];

			// The nested import triggers ImportHandler again; the guard on the inner namespace
			// stops it from generating yet another pipeline class.
			if (recursionTest == null)
			{
				// Marks the nested import so Step 5 adds the client extension attribute only to
				// the generated pipeline class.
				CallContext.SetData("inPipelineImporter", new object());

				ServiceDescriptionImporter serviceImporter = new ServiceDescriptionImporter();
				serviceImporter.Style = ServiceDescriptionImportStyle.Client;
				serviceImporter.ProtocolName = "Soap";

				foreach(ServiceDescription description in importContext.ServiceDescriptions)
					serviceImporter.ServiceDescriptions.Add( description );

				// create the target namespace + code unit
				CodeNamespace codeNamespace = new CodeNamespace();
				CodeCompileUnit codeUnit = new CodeCompileUnit();
				codeUnit.Namespaces.Add( codeNamespace );

				// set the recursion marker
				codeNamespace.UserData["PipelineRecursionGuard"] = new Object();

				serviceImporter.Import( codeNamespace, codeUnit );
			
				// Takes the generated type named like the proxy class; other importers may have put
				// their own types before it.
				CodeTypeDeclaration mainClass = null;
				foreach(CodeTypeDeclaration type in codeNamespace.Types)
					if (type.Name == importContext.ClassName)
						mainClass = type;
				mainClass.Name = mainClass.Name + "Pipeline";
				// Replaces the first base type so the generated proxy derives from
				// PipelineClientProtocol and gets its Invoke overrides.
				mainClass.BaseTypes[0] = 
					new CodeTypeReference("dalrabex.Web.Services.PipelineClientProtocol");

				importContext.CodeNamespace.Types.Add( mainClass );

				// Cleared after the nested import, so the outer proxy class gets no client
				// extension attribute.
				CallContext.FreeNamedDataSlot("inPipelineImporter");
			}
		}

		/// <summary>
		/// This is the main method that the importer is supposed to implement.
		/// First it checks if any of the expected headers are present in the client
		/// proxy, if so it will continue, if not it will skip this method. The second 
		/// step is to add the generated pipeline proxy class to the same namespace
		/// as the client-proxy to give it a chance to override Invoke and BeginInvoke.
		/// The third step is to add the marker that identifies the proxy class as 
		/// being extended and actually supporting WSE pipeline extension. Fourth
		/// we drop all service-headers that are not exclusively used by the pipeline,
		/// this is to ensure that headers are never lost on the client-side. The last and
		/// fifth step is to add the client-side pipeline specific attribute that
		/// allows the proper invocation of the pipeline hooks.
		/// </summary>
		/// <param name="importContext"></param>
		/// <param name="attributeDeclarations"></param>
		public void ImportMethod(SoapProtocolImporter importContext, CodeAttributeDeclarationCollection attributeDeclarations)
		{
			ServiceDescriptionFormatExtension importerBinding = null;

			// Step One

			if (FormatExtensionType != null)
			{
				// With a format extension type, the operation binding must carry such an
				// extension, or the method is left unchanged.
				importerBinding = 
					importContext.OperationBinding.Extensions.Find( FormatExtensionType )
					as ServiceDescriptionFormatExtension;
			
				// check for our supported binding and if its there, add the marker-comment
				if (importerBinding == null)
					return;
			}
			else
			{
				// Either an input or an output header match is enough to extend the method.
				bool neededHeaderFound = 
					(FindHeaders(importContext, GetInputHeaderNames(importContext), importContext.OperationBinding.Input.Extensions)) ||
					(FindHeaders(importContext, GetOutputHeaderNames(importContext), importContext.OperationBinding.Output.Extensions));

				// skip our stuff if nothing needed is found, since this otherwise results in
				// unnecessary overhead.
				if (!neededHeaderFound)
					return;
			}
			// we want to fire at most once, if there is a collision on the method-signature
			// leave it to the user to fix...

			// Step Two

			WireupPipelineProxy(importContext, attributeDeclarations);


			// Step Three

			bool foundMarker = false;
			string markerTestComment = GetMarkerComment();
			
			// search if we already have been registered here
			foreach( CodeCommentStatement Comment in importContext.CodeTypeDeclaration.Comments )
				if (Comment.Comment.Text == markerTestComment)
				{
					foundMarker = true;
					break;
				}
			
			// marker extension comment for the client-side proxy-class,
			// this again is vital when serializing a server-side proxy
			// on the client-side.
			if (!foundMarker)
				importContext.CodeTypeDeclaration.Comments.Add(
					new CodeCommentStatement( markerTestComment ) );


			// Step 4
			
			DropHeader(importContext, GetInputHeaderNames(importContext),  importContext.OperationBinding.Input.Extensions);
			// Removes each matching header binding so the generated proxy does not map those
			// headers itself.
			DropHeader(importContext, GetOutputHeaderNames(importContext), importContext.OperationBinding.Output.Extensions);

			// Step 5
			
			if (CallContext.GetData("inPipelineImporter") != null)
				attributeDeclarations.Add( GetClientExtensionAttribute( importContext, importerBinding ) );
		}
	}
}
