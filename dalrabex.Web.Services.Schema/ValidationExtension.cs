namespace dalrabex.Web.Services.Schema
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Xml.Schema;
	using System.Xml.Serialization;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Web.Services.Description;
	using System.Reflection;
	using System.Collections;
	using dalrabex.Aspects;
	using dalrabex.Aspects.Constraints;

	/// <summary>
	/// ValidationExtension can be used to enforce contract pre- and post-conditions based on constraints that have been 
	/// applied as attributes to the SOAP methods of a web service. It can also be used to validate SOAP messages against
	/// explicit or dynamically loaded XML schemas.
	/// </summary>
	public class ValidationExtension : SoapExtension
	{
		static Hashtable wsdls = new Hashtable();
		XmlSchemaCollection schemaCollection = null;
		protected Stream originalStream = null;
		protected Stream intermediateStream = null;
		protected MessageValidationType validationType;

		/// <summary>
		/// Called by ASP.NET web service stack when SOAP message is about to be processed
		/// </summary>
		/// <param name="message">the SOAP message</param>
		public override void ProcessMessage(SoapMessage message)
		{
			if( validationType == MessageValidationType.Constraints )
			{
				// check constraints on server-side AfterDeserialize and client-side at BeforeSerialize
				if( ( message is SoapServerMessage && message.Stage == SoapMessageStage.AfterDeserialize ) ||
					( message is SoapClientMessage && message.Stage == SoapMessageStage.BeforeSerialize ) )
				{
					// Arguments are read one by one into an array indexed like InParameters for
					// the constraint check.
					int nInParameters = message.MethodInfo.InParameters.Length;
					object[] inParameters = new object[nInParameters];
					for(int i=0;i<nInParameters;i++)
					{
						inParameters[i] = message.GetInParameterValue(i);
					}

					Constraints.CheckArgumentsAndThrow(message.MethodInfo.MethodInfo, message.MethodInfo.InParameters, inParameters);

					// A failing check throws, so the call never reaches the method or the wire.
					return;
				}
			}

			if( validationType == MessageValidationType.Schema )
			{
				// load the schemas on the client side
				if( ( schemaCollection != null || message is SoapServerMessage ) && 
					( message.Stage == SoapMessageStage.BeforeDeserialize || message.Stage == SoapMessageStage.AfterSerialize ) )
				{
					// The stream chained in ChainStream holds the serialized output at
					// AfterSerialize; on BeforeDeserialize the incoming data is still in
					// originalStream.
					intermediateStream.Position = 0;

					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.XmlResolver = null;
					xmlDocument.Load( message.Stage == SoapMessageStage.AfterSerialize ? intermediateStream : originalStream );

					// load the arguments document into a validating reader
					XmlNamespaceManager nsmgr = new XmlNamespaceManager( xmlDocument.NameTable );
					nsmgr.AddNamespace( "soap", SoapEnvelope.NamespaceUri );

					XmlNode body = xmlDocument.SelectSingleNode( "//soap:Body", nsmgr );

					// A server instance builds its schema collection once from the service
					// description, which is reflected once per service type and cached across all
					// instances.
					if( message is SoapServerMessage && schemaCollection == null)
					{
						// get the WSDL for this web service
						ServiceDescription sd;
						// prevent contention
						lock(wsdls.SyncRoot)
						{
							// check if we already know that web service
							sd = wsdls[ message.MethodInfo.DeclaringType ] as ServiceDescription;
							if( sd == null )
							{
								// reflect on web-service if not
								ServiceDescriptionReflector serviceDescriptionReflector = new ServiceDescriptionReflector();
								serviceDescriptionReflector.Reflect( message.MethodInfo.DeclaringType, message.Url );
								// Only the first reflected description is used for its types.
								sd = serviceDescriptionReflector.ServiceDescriptions[0];
								wsdls.Add( message.MethodInfo.DeclaringType, sd ); 
							}
						}

						// create a validation schema from the WSDL (reflected from the web service or loaded from file)
						schemaCollection = new XmlSchemaCollection();

						LoadSchemasIntoCollection( sd.Types.Schemas, schemaCollection );
					}

					// The parser context reuses the document's name table and the soap prefix so
					// the body's inner XML parses as an element fragment.
					XmlParserContext context = 
						new XmlParserContext( xmlDocument.NameTable, nsmgr, null, XmlSpace.Default ); 

					XmlValidatingReader reader = 
						new XmlValidatingReader( body.InnerXml, XmlNodeType.Element, context );
					reader.Schemas.Add( schemaCollection );
					reader.ValidationType = ValidationType.Schema;

					// validate the SOAP body
					while( reader.Read() ) {}

					// Incoming, the validated document is written to the chained stream for the
					// deserializer to read from position 0; outgoing, it goes to the wire stream.
					if( message.Stage == SoapMessageStage.BeforeDeserialize )
					{
						xmlDocument.Save( intermediateStream );
						intermediateStream.Flush();
						intermediateStream.Position = 0;
					}
					else
					{
						xmlDocument.Save( originalStream );
						originalStream.Flush();
					}

					return;
				}

				// Reached only on the client with no schemas: the message passes through
				// unvalidated, but the chained stream must still be copied to keep the data
				// flowing.
				if( message.Stage == SoapMessageStage.AfterSerialize )
				{
					// The serializer left the chained stream at its end; the wire stream can't seek.
					intermediateStream.Position = 0;
					Copy(intermediateStream, originalStream);
				}
				else if( message.Stage == SoapMessageStage.BeforeDeserialize )
				{
					Copy( originalStream, intermediateStream );
					intermediateStream.Position=0;
				}
			}
			else if( intermediateStream != null )
			{
				if( message.Stage == SoapMessageStage.AfterSerialize )
					Copy(intermediateStream, originalStream);
				else if( message.Stage == SoapMessageStage.BeforeDeserialize )
				{
					Copy( originalStream, intermediateStream );
					intermediateStream.Position=0;
				}
			}

		}

		/// <summary>
		/// Lets the ASP.NET web service stack chain a custom instance of a Stream. For schema validation a
		/// MemoryStream is chained; otherwise the stream sent in is returned.
		/// </summary>
		/// <param name="stream">the original stream</param>
		/// <returns>return a stream for chaining the incoming Stream to</returns>
		public override Stream ChainStream(Stream stream)
		{
			// Only schema mode needs to buffer the message; constraint mode reads argument values
			// and leaves the stream untouched.
			if( validationType == MessageValidationType.Schema )
			{
				originalStream = stream;
				intermediateStream = new MemoryStream();

				return intermediateStream;
			}
			else
				return stream;
		}

		/// <summary>
		/// Reads from one stream and writes into another
		/// </summary>
		/// <param name="from">the source stream</param>
		/// <param name="to">the destination stream</param>
		private void Copy( Stream from, Stream to )
		{
			BinaryReader reader = new BinaryReader(from);
			BinaryWriter writer = new BinaryWriter(to);

			// Need to handle differently for a network stream (ConnectStream, Mono's
			// WebConnectionStream) where we know that Length is not supported.
			if( !from.CanSeek )
			{
				while(true)
				{
					int b = from.ReadByte();
					if(b==-1)
					{
						break;
					}
					else 
					{
						writer.Write((byte)b);
					}
				}
			}
			else
			{
				// The whole stream is read in one call from its current position, with Length cast
				// to int.
				writer.Write(reader.ReadBytes((int)from.Length));
			}

			writer.Flush();
			to.Flush();
		}

		/// <summary>
		/// Implementation of the GetInitializer method that passes the attribute on as initializer
		/// </summary>
		/// <param name="methodInfo">info about the method this extension is applied to</param>
		/// <param name="attribute">the ExtensionAttribute instance which can be used for configuration</param>
		/// <returns>the attribute passed in</returns>
		public override object GetInitializer( LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute )
		{
			// Returning the attribute makes it the object passed to Initialize.
			return attribute;
		}

		/// <summary>
		/// Implementation to support extension being applied via web.config file
		/// </summary>
		/// <param name="WebServiceType">the web service type the extension is applied to</param>
		/// <returns>initializer for this extension</returns>
		public override object GetInitializer(Type WebServiceType)
		{
			// With no attribute, Initialize falls back to constraint checking.
			return null;
		}

		/// <summary>
		/// Loads "child schemas" (imports) onto thier parent levels
		/// </summary>
		/// <param name="loadedSchemas">Loaded instances of XmlSchemas (flat list)</param>
		/// <param name="schemaCollection">XmlSchemaCollection which children are to be added</param>
		private void LoadSchemasIntoCollection( XmlSchemas loadedSchemas, XmlSchemaCollection schemaCollection )
		{
			int i, j, k, m;

			// Create a check-list
			bool[,] loadedList = new bool[loadedSchemas.Count, loadedSchemas.Count];

			//Fill the check-list
			for(i=0;i<loadedSchemas.Count;i++)
			{
				for(j=0; j<loadedSchemas[i].Includes.Count;j++)
				{
					if(loadedSchemas[i].Includes[j] is XmlSchemaImport)
					{                        
						string temp = ((XmlSchemaImport)loadedSchemas[i].Includes[j]).Namespace;

						for(k=0; k<loadedSchemas.Count;k++)
						{
							if( temp == loadedSchemas[k].TargetNamespace )
							{
								loadedList[i,k] = true;
							}
						}
					}
				}
			}

			// Iterate through the check-list and find child-less schemas
			for(i=0; i<loadedSchemas.Count;i++)
			{
				bool noChildren = true;
				// Skips the diagonal: j starts at 1 when i is 0 and jumps over i, so a schema
				// importing its own namespace does not count as its own child. The loop stops at
				// the first child found.
				for(j=((i==0)?1:0); j<loadedSchemas.Count;j=((j+1==i)?j+2:j+1))
				{
					noChildren = noChildren && !loadedList[i,j];

					if (!noChildren)
						break;

				}

				// If the schema doesn't have children, import it into the XmlSchemaCollection
				if (noChildren && !schemaCollection.Contains(loadedSchemas[i].TargetNamespace))
				{
					// Writes the schema out and reads it back so the collection gets a separately
					// parsed instance rather than the one held in the reflected or loaded set.
					MemoryStream memoryStream = new MemoryStream();
					loadedSchemas[i].Write(memoryStream);
					memoryStream.Position = 0;

					XmlSchema schema = XmlSchema.Read( memoryStream, null );

					schemaCollection.Add( schema );

					// Clears column i so no schema still counts the one just added as an unloaded
					// child.
					for(m=0;m<loadedSchemas.Count;m++)
						loadedList[m,i] = false;

					// Restarts the scan from the first schema because adding one may free others
					// that only imported it. Schemas caught in an import cycle never become
					// child-less and are never added.
					i = -1;
				}
			}
		}

		/// <summary>
		/// Implementation of Initialize method that handles loaders (from type definitions in original attribute)
		/// </summary>
		/// <param name="initializer">the initializer object as returned by GetInitializer()</param>
		public override void Initialize(object initializer)
		{
			// Constraints is the default when the initializer is null or not a
			// ValidationAttribute.
			validationType = MessageValidationType.Constraints;

			if( initializer != null && initializer is ValidationAttribute )
			{
				ValidationAttribute attr = initializer as ValidationAttribute;

				validationType = attr.ValidationType;

				if( validationType == MessageValidationType.Schema )
				{
					Type[] loaderTypes = attr.SchemaLoaderTypes;
					// Without loader types, server-side schemas are reflected from the service on
					// the first message instead.
					if( loaderTypes != null )
					{
						XmlSchemas loadedSchemas = new XmlSchemas();
						schemaCollection = new XmlSchemaCollection();

						// go thru list of loader types
						for( int i=0; i<loaderTypes.Length; i++ )
						{
							// load a loader
							Type loaderType = loaderTypes[i];
							// Each loader type must have a public parameterless constructor and
							// derive from SchemaLoader, or this throws.
							SchemaLoader loader = (SchemaLoader)Activator.CreateInstance( loaderType );

							// add to the list
							loadedSchemas.Add( loader.LoadSchema() );
						}

						LoadSchemasIntoCollection( loadedSchemas, schemaCollection );
					}
				}
			}
		}
	}
}
