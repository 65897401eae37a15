/*
 * Generates, during client proxy import, one SchemaLoader subclass per XML schema found in the
 * service descriptions, and attaches a ValidationAttribute that names those loaders to each
 * imported method. Each generated loader embeds its schema as a string literal and rebuilds it
 * with XmlSchema.Read when LoadSchema is called. The generated class names are kept in the
 * CodeNamespace's UserData, so the loaders are emitted once and reused by every later method
 * import into that namespace. SchemaTypeAttribute and SchemaElementAttribute mark parameters with
 * a type or element reference, taking the schema either by reference or by running a loader.
 */
using System;
using System.CodeDom;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web.Services.Description;
using System.Xml.Schema;

namespace dalrabex.Web.Services.Schema
{
	public class SchemaTypeImporter : SoapExtensionImporter
	{
		/// <summary>
		/// Runs once per imported method, and the steps depend on order: the loader names must
		/// exist before the attribute that lists them is built.
		/// </summary>
		public override void ImportMethod( CodeAttributeDeclarationCollection metadata )
		{
			// only client proxies are supported
			if( ImportContext.Style != ServiceDescriptionImportStyle.Client )
				return;
			
			// let's prefill a few things. For the sake of better experience with schemaImporterExtensions
			// let's prefill with the application space and schemaloader classes. 
			// Clients can then (if necessary or possible) replace this with non-local versions
			StringCollection importedSchemaLoaderClasses = ImportContext.CodeNamespace.UserData["SchemaTypeImporter"] as StringCollection;
			// A null entry marks the first method imported into this namespace; registering the
			// collection at once makes later calls skip generation.
			if( importedSchemaLoaderClasses == null )
			{
				ImportContext.CodeTypeDeclaration.Comments.Add( new CodeCommentStatement( "TODO: Add a reference to the Assembly dalrabex.Web.Services.Schema to your project") );
				ImportContext.CodeTypeDeclaration.Comments.Add( new CodeCommentStatement( "TODO: Add a reference to the Assembly dalrabex.Aspects to your project") );
				importedSchemaLoaderClasses = new StringCollection();
				ImportContext.CodeNamespace.UserData.Add( "SchemaTypeImporter", importedSchemaLoaderClasses );

				// prefill with local schema loader types
				int i = 0;
				foreach( ServiceDescription serviceDescription in ImportContext.ServiceDescriptions )
				{
					foreach( XmlSchema schema in serviceDescription.Types.Schemas )
					{
						CodeTypeDeclaration currentType = new CodeTypeDeclaration();
						ImportContext.CodeNamespace.Types.Add( currentType );
						currentType.IsClass = true;
						currentType.BaseTypes.Add( typeof( SchemaLoader ) );
						// The counter is shared across all service descriptions, so names stay
						// unique; for example, class Foo with two schemas yields FooSchemaLoader0
						// and FooSchemaLoader1.
						currentType.Name = ImportContext.ClassName + "SchemaLoader" + i.ToString();
						importedSchemaLoaderClasses.Add( currentType.Name );

						CodeMemberMethod loaderMethod = new CodeMemberMethod();
						currentType.Members.Add( loaderMethod );
						loaderMethod.Name = "LoadSchema";
						loaderMethod.Attributes = MemberAttributes.Public | MemberAttributes.Override;
						loaderMethod.ReturnType = new CodeTypeReference( typeof( XmlSchema ) );

						// The schema is written out as text so the generated code carries it, with
						// no need for the service descriptions at run time.
						StringWriter schemaWriter = new StringWriter();
						schema.Write( schemaWriter );
						string schemaString = schemaWriter.GetStringBuilder().ToString();
						CodeVariableDeclarationStatement schemaStringStatement =
							new CodeVariableDeclarationStatement( 
							typeof( string ),
							"schemaString",
							new CodePrimitiveExpression( schemaString ) );
						loaderMethod.Statements.Add( schemaStringStatement );

						CodeVariableDeclarationStatement readerStatement 
							= new CodeVariableDeclarationStatement( typeof(StringReader), "schemaReader", new CodeObjectCreateExpression( typeof(StringReader), new CodeVariableReferenceExpression( "schemaString" ) ) );
						loaderMethod.Statements.Add( readerStatement );

						// The emitted return statement is XmlSchema.Read(schemaReader, null),
						// which passes no validation event handler.
						CodeMethodReturnStatement returnSchemaReader 
							= new CodeMethodReturnStatement( 
								new CodeMethodInvokeExpression( new CodeTypeReferenceExpression( typeof( XmlSchema ) ), "Read", new CodeVariableReferenceExpression( "schemaReader" ), new CodePrimitiveExpression( null ) ) );
						loaderMethod.Statements.Add( returnSchemaReader );				
						
						i = i + 1;
					}
				}
			}

			// decorate methods with validate attributes
			CodeAttributeDeclaration validationAttribute 
				= new CodeAttributeDeclaration( typeof(ValidationAttribute).FullName );
			// The Schema enum value comes first, followed by one typeof argument per loader, in
			// the order the names were stored.
			validationAttribute.Arguments.Add( new CodeAttributeArgument( new CodeFieldReferenceExpression( new CodeTypeReferenceExpression( typeof(MessageValidationType) ), "Schema" ) ) );
			foreach( string schemaLoaderClass in importedSchemaLoaderClasses )
				validationAttribute.Arguments.Add( new CodeAttributeArgument( new CodeTypeOfExpression( schemaLoaderClass ) ) );
			metadata.Add( validationAttribute );
		}
	}

	public abstract class SchemaLoader 
	{
		public abstract XmlSchema LoadSchema();
	}

	[AttributeUsage( AttributeTargets.Parameter
		, AllowMultiple=true )]
	public class SchemaTypeAttribute : Attribute
	{
		/// <summary>
		/// Only one source is set: either schemaRef with namespaceUri, or loadedSchema, with
		/// schemaRef left null.
		/// </summary>
		internal string		schemaRef;
		internal string		namespaceUri;
		internal string		typeRef;
		internal XmlSchema	loadedSchema;

		public SchemaTypeAttribute( string typeRef, string namespaceUri, string schemaRef )
		{
			this.typeRef			= typeRef;
			this.schemaRef		= schemaRef;
			this.namespaceUri		= namespaceUri;
			this.loadedSchema		= null;
		}


		/// <summary>
		/// The loader type must derive from SchemaLoader, or the cast throws, and must be creatable
		/// through Activator with no arguments; the schema is loaded at once and its
		/// TargetNamespace becomes namespaceUri.
		/// </summary>
		public SchemaTypeAttribute( string typeRef, Type schemaLoader )
		{
			SchemaLoader loader		= (SchemaLoader)Activator.CreateInstance( schemaLoader );
			this.loadedSchema		= loader.LoadSchema();
			this.namespaceUri		= this.loadedSchema.TargetNamespace;
			this.schemaRef			= null;
			this.typeRef			= typeRef;
		}
	}

	/// <summary>
	/// Unlike the base attribute, which may repeat on one parameter, this attribute is allowed at
	/// most once per parameter.
	/// </summary>
	[AttributeUsage( AttributeTargets.Parameter
		, AllowMultiple=false )]
	public class SchemaElementAttribute : SchemaTypeAttribute
	{
		public SchemaElementAttribute( string elementRef, string namespaceUri, string schemaRef ) : 
			base( elementRef, namespaceUri, schemaRef )
		{
		}
		public SchemaElementAttribute( string elementRef, Type schemaLoader ) : base( elementRef, schemaLoader ) {}
	}
}
