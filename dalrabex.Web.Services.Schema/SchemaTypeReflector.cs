using System;
using System.Xml;
using System.Xml.Schema;
using System.Web.Services.Protocols;
using System.Web.Services.Description;
using System.Xml.Serialization;
using System.Reflection;

namespace dalrabex.Web.Services.Schema {

	/// <summary>
	/// Adds schema restrictions and imported schema types to the service description of SOAP web methods.
	/// </summary>
	public class SchemaTypeReflector : SoapExtensionReflector
	{

		/// <summary>Restricts a type by setting its restriction facets.</summary>
		protected void AddFacets(XmlSchemaSimpleTypeRestriction restriction, object[] facetAttributes)
		{
			foreach (dalrabex.Aspects.Constraints.IXmlSchemaFacet facetAttribute in facetAttributes) 
			{
				// FacetNames and FacetValues are read by the same index, so each value must sit at
				// the position of its name and FacetValues must be at least as long as FacetNames.
				for (int j = 0; j < facetAttribute.FacetNames.Length; j++) 
				{
					string facetName = facetAttribute.FacetNames[j];
					// create an instance of the facet using the facetName string
					
					switch (facetName) 
					{
						// Facet values are passed through as strings, so a value that does not
						// parse for the base type only surfaces when the schema is compiled or
						// validated.
						case "minExclusive":
							XmlSchemaMinExclusiveFacet minExclusiveFacet = new XmlSchemaMinExclusiveFacet();
							minExclusiveFacet.Value = facetAttribute.FacetValues[j];					
							restriction.Facets.Add(minExclusiveFacet);
							break;
						case "minInclusive":
							XmlSchemaMinInclusiveFacet minInclusiveFacet = new XmlSchemaMinInclusiveFacet();
							minInclusiveFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(minInclusiveFacet);
							break;
						case "maxExclusive":
							XmlSchemaMaxExclusiveFacet maxExclusiveFacet = new XmlSchemaMaxExclusiveFacet ();
							maxExclusiveFacet.Value = facetAttribute.FacetValues[j];					
							restriction.Facets.Add(maxExclusiveFacet);
							break;
						case "maxInclusive":
							XmlSchemaMaxInclusiveFacet maxInclusiveFacet = new XmlSchemaMaxInclusiveFacet ();
							maxInclusiveFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(maxInclusiveFacet);
							break;
						case "pattern":
							XmlSchemaPatternFacet patternFacet = new XmlSchemaPatternFacet ();
							patternFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(patternFacet);
							break;
						case "minLength":
							XmlSchemaMinLengthFacet minLengthFacet = new XmlSchemaMinLengthFacet ();
							minLengthFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(minLengthFacet);
							break;
						case "maxLength":
							XmlSchemaMaxLengthFacet maxLengthFacet = new XmlSchemaMaxLengthFacet ();
							maxLengthFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(maxLengthFacet);
							break;
						case "enumeration":
							XmlSchemaEnumerationFacet enumerationFacet = new XmlSchemaEnumerationFacet ();
							enumerationFacet.Value = facetAttribute.FacetValues[j];
							restriction.Facets.Add(enumerationFacet);
							break;
						// Unknown facet names are skipped silently, so a misspelled name adds no
						// restriction.
						default:
							break;
					}
				}
			}
		}

		/// <summary>Restricts a simple type by setting restriction facets.</summary>
		protected void RestrictSimpleTypeParameter(XmlSchemaObject elementOrAttribute, object[] facetAttributes) 
		{
			XmlSchemaSimpleType simpleType = new XmlSchemaSimpleType();
			// The restriction derives from the member's current named type, so that name must be
			// read before it is cleared further down.
			XmlSchemaSimpleTypeRestriction restriction = new XmlSchemaSimpleTypeRestriction();                   
			simpleType.Content = restriction;
			if( elementOrAttribute is XmlSchemaAttribute ) 
				restriction.BaseTypeName = ((XmlSchemaAttribute) elementOrAttribute).SchemaTypeName;
			else if( elementOrAttribute is XmlSchemaElement ) 
				restriction.BaseTypeName = ((XmlSchemaElement) elementOrAttribute).SchemaTypeName;
			else return;
			// A member of a type shared with a method reflected earlier already holds its restriction
			// and no type name to derive from, so it is left as it is.
			if( restriction.BaseTypeName == null || restriction.BaseTypeName.IsEmpty ) return;
			// Facets from every matching attribute land on one restriction, so two attributes
			// giving the same facet both end up in the schema.
			AddFacets(restriction, facetAttributes);
			// SchemaTypeName is cleared because an element or attribute may carry either a named
			// type or an inline anonymous type, never both.
			if( elementOrAttribute is XmlSchemaAttribute ) {
				         ((XmlSchemaAttribute) elementOrAttribute).SchemaTypeName = null;
				((XmlSchemaAttribute) elementOrAttribute).SchemaType = simpleType;
			} else if( elementOrAttribute is XmlSchemaElement ) {
				((XmlSchemaElement) elementOrAttribute).SchemaTypeName = null;
				((XmlSchemaElement) elementOrAttribute).SchemaType = simpleType;
			} 
		}

		/// <summary>Handles a sub-element or an attribute of a complex schema type.</summary>
		protected void HandleComplexMember(Type memberType, XmlSchemaObject schemaObject) {
			// if the element is a collection or array, handle the inner element type instead...
			if (memberType.HasElementType && schemaObject is XmlSchemaElement) 
			{
				// Array fields map to a wrapper element whose complex type lists the items, so
				// matching continues against the item type's fields.
				memberType = memberType.GetElementType();
				XmlSchemaElement xmlSchemaElement = schemaObject as XmlSchemaElement;
				// ElementType is only filled in after compilation, which is why ReflectMethod
				// compiles every schema before this runs.
				XmlSchemaComplexType schemaComplexType = xmlSchemaElement.ElementType as XmlSchemaComplexType	;
				if (schemaComplexType == null) return;
				XmlSchemaParticle particle = schemaComplexType.Particle;
				if (particle is XmlSchemaSequence) 
				{
					XmlSchemaSequence sequence = particle as XmlSchemaSequence;
					foreach( object item in sequence.Items) 
					{
						if( item is XmlSchemaElement ) 
						{
							XmlSchemaElement element = item as XmlSchemaElement;
							foreach( FieldInfo field in memberType.GetFields() ) 
							{
								string fieldName = field.Name;
								// An XmlElement name overrides the field name in the schema, so
								// matching has to use the overridden name; an empty name keeps the
								// field name.
								if( field.IsDefined(typeof(XmlElementAttribute), true) )
								{
									XmlElementAttribute att = field.GetCustomAttributes(
										typeof(XmlElementAttribute),
										true)[0] as XmlElementAttribute;
									if (att.ElementName != null && att.ElementName.Length > 0) fieldName = att.ElementName;
								}
								// Only the first field whose name matches is handled, and schema
								// items with no matching field are left unchanged.
								if( fieldName == element.QualifiedName.Name ) 
								{
									HandleMember(element,field);
									break;
								}
							}
						}
					}
				}

				// Attributes are looked up separately because they are matched by XmlAttribute
				// names rather than XmlElement names.
				foreach( XmlSchemaAttribute xsa in schemaComplexType.Attributes ) 
				{
					foreach( FieldInfo field in memberType.GetFields() ) 
					{
						string fieldName = field.Name;
						if( field.IsDefined(typeof(XmlAttributeAttribute), true) )
						{
							XmlAttributeAttribute att = field.GetCustomAttributes(
								typeof(XmlAttributeAttribute),
								true)[0] as XmlAttributeAttribute;
							if (att.AttributeName != null && att.AttributeName.Length > 0) fieldName = att.AttributeName;
						}
						if( fieldName == xsa.Name ) 
						{
							HandleMember(xsa,field);
							break;
						}
					}
				}
			} else {
				// A field carrying both attributes is matched by its XmlElement name only.
				foreach( FieldInfo field in memberType.GetFields() ) 
				{
					string fieldName = field.Name;
					if( field.IsDefined(typeof(XmlElementAttribute), true) )
					{
						XmlElementAttribute att = field.GetCustomAttributes(
							typeof(XmlElementAttribute),
							true)[0] as XmlElementAttribute;
						if (att.ElementName != null && att.ElementName.Length > 0) fieldName = att.ElementName;
					} else if( field.IsDefined(typeof(XmlAttributeAttribute), true) ) 
					{
						XmlAttributeAttribute att = field.GetCustomAttributes(
							typeof(XmlAttributeAttribute),
							true)[0] as XmlAttributeAttribute;
						if (att.AttributeName != null && att.AttributeName.Length > 0) fieldName = att.AttributeName;
					}
					if( (schemaObject is XmlSchemaElement && ((XmlSchemaElement) schemaObject).Name == fieldName) 
						|| (schemaObject is XmlSchemaAttribute && ((XmlSchemaAttribute) schemaObject).Name == fieldName) ) 
					{
						HandleMember(schemaObject,field);
						break;
					}
				}
			}
		}

		/// <summary>Handles an attribute or an element member of a schema type.</summary>
		protected void HandleMember(XmlSchemaObject elementOrAttribute, MemberInfo member) 
		{
			XmlSchemaObject schemaObject;
			if( elementOrAttribute is XmlSchemaAttribute ) 
				schemaObject = ((XmlSchemaAttribute) elementOrAttribute).AttributeType as XmlSchemaObject;
			else if( elementOrAttribute is XmlSchemaElement ) 
				schemaObject = ((XmlSchemaElement) elementOrAttribute).ElementType as XmlSchemaObject;
			else return;
			// The IXmlSchemaFacet check also takes in attributes that implement that interface, so
			// every facet attribute class counts.
			if( !(schemaObject is XmlSchemaComplexType) ) 
			{
				// the parameter type has no sub-types...
				if( member.IsDefined(typeof(dalrabex.Aspects.Constraints.IXmlSchemaFacet), true) )
				{
					RestrictSimpleTypeParameter(
						elementOrAttribute,
						member.GetCustomAttributes(typeof(dalrabex.Aspects.Constraints.IXmlSchemaFacet),true));
				}
			}
			else 
			{
				XmlSchemaComplexType complexType = schemaObject as XmlSchemaComplexType;
				XmlSchemaParticle particle = complexType.Particle;
				// This cast assumes complex members are fields; a property would throw
				// InvalidCastException here.
				Type complexMemberType = ((FieldInfo) member).FieldType;
				// if the member is an array, handle the member type of the array...
				if( complexMemberType.IsArray && complexMemberType.HasElementType )
					complexMemberType = complexMemberType.GetElementType();
				if( particle != null && particle is XmlSchemaSequence ) 
				{
					XmlSchemaSequence sequence = particle as XmlSchemaSequence;
					foreach( object item in sequence.Items ) 
					{
						if( item is XmlSchemaElement ) 
						{
							HandleComplexMember(complexMemberType, item as XmlSchemaElement);
						}
					}
				}

				foreach( XmlSchemaAttribute xsa in complexType.Attributes ) 
				{
					HandleComplexMember(complexMemberType, xsa);
				}
			}
		}

		/// <summary>Handles a method parameter.</summary>
		protected void HandleParameter(XmlSchemaObject elementOrAttribute, ParameterInfo member) 
		{
			XmlSchemaObject schemaObject;
			
			// try to get the element or attribute's type
			if( elementOrAttribute is XmlSchemaAttribute ) 
				schemaObject = ((XmlSchemaAttribute) elementOrAttribute).AttributeType as XmlSchemaObject;
			else if( elementOrAttribute is XmlSchemaElement ) 
				schemaObject = ((XmlSchemaElement) elementOrAttribute).ElementType as XmlSchemaObject;
			else return;
			// A member whose type is null after compilation is treated as simple, so only its
			// facet attributes decide whether it changes.
			if( schemaObject == null || !(schemaObject is XmlSchemaComplexType) ) 
			{
				// if the type isn't a complex type AND is marked with restrictions, restrict the simple type
				if( member.IsDefined(typeof(dalrabex.Aspects.Constraints.IXmlSchemaFacet), true) )
				{
					RestrictSimpleTypeParameter(
						elementOrAttribute,
						member.GetCustomAttributes(typeof(dalrabex.Aspects.Constraints.IXmlSchemaFacet),true));
				}
			}
			else 
			{
				// the method parameter is a complex type
				XmlSchemaComplexType complexType = schemaObject as XmlSchemaComplexType;
				XmlSchemaParticle particle = complexType.Particle;
				if( particle != null && particle is XmlSchemaSequence ) 
				{
					XmlSchemaSequence sequence = particle as XmlSchemaSequence;
					foreach( object item in sequence.Items ) 
					{
						if( item is XmlSchemaElement ) 
						{
							HandleComplexMember(member.ParameterType, item as XmlSchemaElement);
						}
					}
				}

				foreach( XmlSchemaAttribute xsa in complexType.Attributes ) 
				{
					HandleComplexMember(member.ParameterType, xsa);
				}
			}
		}

		/// <summary>
		/// Checks the SOAP message parts for types with restriction metadata.
		/// </summary>
		/// <param name="schemas">XML schemas of the WSDL service.</param>
		/// <param name="parts">Message part collection of the SOAP message.</param>
		/// <param name="inputMessage">Whether the message part collection is an input or an output message.</param>
		protected void HandleMessageParts(XmlSchemas schemas, MessagePartCollection parts, bool inputMessage) 
		{
			// for every message part...
			foreach( MessagePart part in parts ) 
			{
				// check which schema it belongs to
				XmlQualifiedName xqn = part.Element;
				// A part whose namespace has no schema in the collection is skipped.
				XmlSchema schema = schemas[xqn.Namespace];
				if( schema == null ) continue;

				// iterate over all elements to find the one for this message part
				XmlSchemaElement element = null;
				foreach ( object schemaObject in schema.Items ) 
				{
					// A scan that finds no matching element leaves element at null, because every
					// non-matching element sets it back to null.
					element = schemaObject as XmlSchemaElement;
					if( element == null ) 
					{
						continue;
					}
					else if( element.Name == part.Element.Name ) 
					{
						break;
					}
					else 
					{
						element = null;
					}
				}

				// if we didn't find an element, continue with the next one...
				if( element == null ) 
				{
					continue;
				}

				// if the method parameter is a complex type
				XmlSchemaComplexType complexType = element.ElementType as XmlSchemaComplexType;
				// In a wrapped part, each child element of the wrapper type stands for one
				// parameter.
				if( complexType != null ) 
				{
					// define the parameter array
					ParameterInfo[] parameters;
					if( inputMessage ) 
						parameters = ReflectionContext.Method.InParameters;
					else 
						parameters = ReflectionContext.Method.OutParameters;

					if( complexType.Particle != null && complexType.Particle is XmlSchemaSequence ) 
					{
						XmlSchemaParticle particle = complexType.Particle;
						XmlSchemaSequence sequence = particle as XmlSchemaSequence;
						foreach( XmlSchemaObject item in sequence.Items ) 
						{
							if( item is XmlSchemaElement ) 
							{
								// get the element name
								string name = null;
								// This check always holds because the enclosing if already tests
								// the same thing, so the return is never reached.
								if( item is XmlSchemaElement ) 
									name = ((XmlSchemaElement) item).QualifiedName.Name;
								else return;

								// iterate over all args, compare argname to elementname
								foreach( ParameterInfo parameter in parameters ) 
								{
									string paramName = parameter.Name;
									if( parameter.IsDefined(typeof(XmlElementAttribute), true) ) 
									{
										XmlElementAttribute att = parameter.GetCustomAttributes(
											typeof(XmlElementAttribute),
											true)[0] as XmlElementAttribute;
										if (att.ElementName != null && att.ElementName.Length > 0) paramName = att.ElementName;
									}
									if( paramName == name ) 
									{
										HandleParameter(item,parameter);
										break;
									}
								}
							}
						}
					}

					foreach( XmlSchemaAttribute attribute in complexType.Attributes ) 
					{
						// iterate over all args, compare argname to elementname
						foreach( ParameterInfo parameter in parameters ) 
						{
							string paramName = parameter.Name;
							if( parameter.IsDefined(typeof(XmlAttributeAttribute), true) ) 
							{
								XmlAttributeAttribute att = parameter.GetCustomAttributes(
									typeof(XmlAttributeAttribute),
									true)[0] as XmlAttributeAttribute;
								if (att.AttributeName != null && att.AttributeName.Length > 0) paramName = att.AttributeName;
							}
							if( paramName == attribute.Name ) 
							{
								HandleParameter(attribute,parameter);
								break;
							}
						}
					}
				}
				else 
				{
					// define the parameter array
					ParameterInfo[] parameters;
					if( inputMessage ) 
						parameters = ReflectionContext.Method.InParameters;
					else 
						parameters = ReflectionContext.Method.OutParameters;

					// iterate over all args, compare argname to elementname
					foreach( ParameterInfo parameter in parameters ) 
					{
						string paramName = parameter.Name;
						if( parameter.IsDefined(typeof(XmlElementAttribute), true) ) 
						{
							XmlElementAttribute att = parameter.GetCustomAttributes(
								typeof(XmlElementAttribute),
								true)[0] as XmlElementAttribute;
							if (att.ElementName != null && att.ElementName.Length > 0) paramName = att.ElementName;
						}
						// A bare part maps directly to one parameter, matched by the part
						// element's own name.
						if( paramName == element.Name ) 
						{
							HandleParameter(element,parameter);
							break;
						}
					}
				}
			}
		}

		/// <summary>Looks for a complex type in a collection.</summary>
		protected XmlSchemaComplexType FindType(XmlSchema schema, string typeName) 
		{
			for( int i = 0; i < schema.Items.Count; i++ ) 
			{
				if( schema.Items[i] is XmlSchemaComplexType 
					&& ((XmlSchemaComplexType)schema.Items[i]).Name == typeName ) 
				{
					return schema.Items[i] as XmlSchemaComplexType;
				}
			}
			return null;
		}

		/// <summary>Looks for an element in a collection.</summary>
		protected XmlSchemaElement FindElement(XmlSchema schema, string elementName) 
		{
			for( int i = 0; i < schema.Items.Count; i++ ) 
			{
				if( schema.Items[i] is XmlSchemaElement 
					&& ((XmlSchemaElement) schema.Items[i]).Name == elementName ) 
				{
					return schema.Items[i] as XmlSchemaElement;
				}
			}
			return null;
		}

		/// <summary>Generates a type name for one of the webservice method's parameters</summary>
		protected string ParamTypeName(string methodName, string paramName) {
			// The first letter of the method is lowered and the first letter of the parameter
			// raised, so method GetItem with parameter id gives "getItemIdType". An empty name
			// throws an index error.
			return String.Format("{0}{1}{2}{3}Type", 
				methodName.ToLower()[0], methodName.Substring(1),paramName.ToUpper()[0],paramName.Substring(1));
		}


		/// <summary>
		/// Reflects a SOAP web method: applies restriction metadata to the schemas of its messages
		/// and replaces parameters decorated with schema type attributes by the given schema types.
		/// </summary>
		public override void ReflectMethod()
		{
			ProtocolReflector context = this.ReflectionContext;
			// Only the SOAP binding is changed; other protocols keep the default description.
			if (context.ProtocolName != "Soap") return;

			XmlSchemas schemas = context.ServiceDescription.Types.Schemas;
			
			// ensure all types are made to import them in the schema
			for (int i = 0; i < schemas.Count; i++)
			{
				XmlSchema schema = schemas[i];
				foreach (XmlSchemaObject include in schema.Includes)
				{
					if (include is XmlSchemaImport)
					{
						// An import whose schema is unset is linked to the schema already in the
						// collection for that namespace, so compilation can resolve types across
						// namespaces.
						if (((XmlSchemaImport)include).Namespace != null)
						{
							// check if the schema imported does a reference to a namespace, by that the
							// schema itself is not inserted into the Schemas collection since a namespace
							// can't be specified twice
							if (((XmlSchemaImport)include).Schema == null)
							{
								((XmlSchemaImport)include).Schema = schemas[((XmlSchemaImport)include).Namespace];
							}
						}
					}
				}
			}

			// ensure that all schemas are compiled, since this is required to process restriction attributes
			for (int i = 0; i < schemas.Count; i++)
			{
				XmlSchema schema = schemas[i];
				// Compiling fills in ElementType and AttributeType, which the restriction handling
				// depends on; an already compiled schema is compiled again for the elements that
				// this method added.
				schema.Compile(null);
			}
			

			// try to resolve the schema types of the complex input parameters to
			// define resrictions based on metadata
			HandleMessageParts( schemas, context.InputMessage.Parts, true );
			// Restrictions are applied before the schema type rewriting below, so the rewriting
			// works on schemas that already hold facets.
			HandleMessageParts( schemas, context.OutputMessage.Parts, false );


			/*
			 * looks through the method parameters for schematype decorations
			 */

			for( int i = 0; i < context.Method.Parameters.Length; i++ ) 
			{
				ParameterInfo parameter = context.Method.Parameters[i];
				// look for schematype attributes on method parameters, get the namespaces from that...
				if( parameter.IsDefined(typeof(SchemaTypeAttribute), true) ) 
				{
					SchemaTypeAttribute[] attribs = (SchemaTypeAttribute[]) 
						parameter.GetCustomAttributes(typeof(SchemaTypeAttribute), true);
					
					int attribCount = attribs.Length;

					// look for the definition of the parameter in the input message
					foreach( MessagePart messagePart in context.InputMessage.Parts ) 
					{
						// default values of the XmlSchemaObject and the namespace qualifier...
						XmlSchemaObject schemaObject = null;
						XmlQualifiedName schemaType = null;
						XmlSchemaComplexType complexType = null;
						XmlSchemaSequence sequence = null;
						XmlSchemaSequence paramSequence = null;
						XmlSchemaChoice choice = new XmlSchemaChoice();
						XmlSchema tempSchema = null;
						bool isElement = false;

						// message part uses an element decl to identify the part...
						if( messagePart.Element != null && !messagePart.Element.IsEmpty) 
						{
							isElement = true;
							schemaType = messagePart.Element;
							tempSchema = schemas[messagePart.Element.Namespace];
							XmlSchemaElement tempElement = FindElement( tempSchema, messagePart.Element.Name );
							// FindElement returns null when no element has that name, and this
							// line would then throw a NullReferenceException.
							schemaObject = tempElement.SchemaType;
						}
						// message part uses a type decl to identify the part...
						else if( messagePart.Type != null && !messagePart.Type.IsEmpty ) 
						{
							tempSchema = schemas[messagePart.Type.Namespace];
							schemaObject = FindType(tempSchema, messagePart.Type.Name);
							schemaType = messagePart.Type;
							if( schemaObject == null ) 
							{
								// schema object is something we don't ahave mapped here, so ignore this part
								continue;
							}
						}
						else 
						{
							// oops, no type or element decl here, continue...
							continue;
						}

						// oh, what we want is a complex type...
						if( !(schemaObject is XmlSchemaComplexType) ) 
						{
							// looks like this is some unused type we didn't know about...???
							continue;
						}
						complexType = schemaObject as XmlSchemaComplexType;

						// we need a valid particle...
						XmlSchemaParticle particle = complexType.Particle;

						sequence = particle as XmlSchemaSequence;

						// minOccur and maxOccur are needed in case of choices
						// because of choices being two nested sequences...
						XmlSchemaObject refChoice = null;
						// The loop walks down through single-element sequences until it reaches a
						// lone xsd:any placeholder, which is the spot the schema types take over.
						while( true) 
						{
							if( sequence != null && sequence.Items.Count == 1 ) 
							{
								if( sequence.Items[0] is XmlSchemaAny) 
								{
									refChoice = sequence.Items[0];
									break;
								} 
								else if( sequence.Items[0] is XmlSchemaElement) 
								{
									XmlSchemaElement element = sequence.Items[0] as XmlSchemaElement;
									schemaObject = element.SchemaType;
									if( schemaObject is XmlSchemaComplexType ) 
									{
										complexType = schemaObject as XmlSchemaComplexType;
										particle = complexType.Particle;
										sequence = particle as XmlSchemaSequence;
										continue;
									}
								} 
							}
							break;
						}
						// Parts that have no xsd:any placeholder are left unchanged.
						if( refChoice == null ) 
						{
							// we seem to be looking at some unknown type here...
							continue;
						}

						// Iterate over all attributes for the method parameter...
						for (int j = 0; j < attribCount; j ++) 
						{
							// The schematype of the parameter
							SchemaTypeAttribute attribute = attribs[j];

							// Check if the namespace currently exists, otherwise create it...
							bool schemaexists = false;
							// One import per namespace is enough, so the import is added only when
							// tempSchema does not yet import attribute.namespaceUri.
							foreach (XmlSchemaObject include in tempSchema.Includes) 
							{
								if( include is XmlSchemaImport ) 
								{
									if (((XmlSchemaImport)include).Namespace == attribute.namespaceUri)
									{
										schemaexists = true;
										break;
									}
								}
							}
							if (!schemaexists)
							{
								XmlSchemaImport import = new XmlSchemaImport();
								import.Namespace = attribute.namespaceUri;
								// A schema reference takes priority over a loaded schema, and a
								// loaded schema is only inserted when no schema in the collection
								// has that namespace.
								if (attribute.schemaRef != null)
									import.SchemaLocation = attribute.schemaRef;
								else if (attribute.loadedSchema != null && schemas[attribute.namespaceUri] == null)
									schemas.Insert(0, attribute.loadedSchema);
								tempSchema.Includes.Add(import);
							}

							// simple types act like "xsd:element type="schematype*"
							if( isElement ) 
							{
								// if schema type name is given thru schematype property, use that...
								XmlSchemaElement tempSchemaElement = new XmlSchemaElement();
								tempSchemaElement.MinOccurs = 1;
								tempSchemaElement.MaxOccurs = 1;
								if( attribute is SchemaElementAttribute ) 
								{
									tempSchemaElement.RefName = new XmlQualifiedName(attribute.typeRef, attribute.namespaceUri);
								}
								else 
								{
									tempSchemaElement.Name = parameter.Name;
									// With several schema types the names get an index suffix,
									// such as p0 and p1, so that choice branches stay distinct.
									if( attribCount > 1 ) tempSchemaElement.Name += j.ToString();
									tempSchemaElement.SchemaTypeName = new XmlQualifiedName(attribute.typeRef, attribute.namespaceUri);
								}

								// A single schema type takes the place of the placeholder
								// directly, while several types are gathered into one choice that
								// goes in after the last attribute.
								if (attribCount == 1) 
								{
									// just replace the element if only one schema type is used...
									sequence.Items.Insert(sequence.Items.IndexOf(refChoice),tempSchemaElement);
									sequence.Items.Remove(refChoice);
								}
								else 
								{
									choice.Items.Add(tempSchemaElement);
									if (j == attribCount-1) 
									{
										sequence.Items.Insert(sequence.Items.IndexOf(refChoice),choice);
										sequence.Items.Remove(refChoice);
									}
								}
							} 
							else 
							{ // complex types act like "xsd:element" string "xsd:type"
								// The non-element path builds a new named complex type, which the
								// message part then refers to in place of its old type.
								if (j == 0) 
								{
									complexType = new XmlSchemaComplexType();
									paramSequence = new XmlSchemaSequence();
									complexType.Particle = paramSequence;
								}

								XmlSchemaElement tempSchemaElement = new XmlSchemaElement();
								tempSchemaElement.MinOccurs = 1;
								tempSchemaElement.MaxOccurs = 1;

								// if schema type name is given thru schematype property, use that...
								if( attribute is SchemaElementAttribute ) 
								{
									tempSchemaElement.RefName = new XmlQualifiedName(attribute.typeRef, attribute.namespaceUri);
								}
								else 
								{
									tempSchemaElement.Name = parameter.Name;
									if( attribCount > 1 ) tempSchemaElement.Name += j.ToString();
									tempSchemaElement.SchemaTypeName = new XmlQualifiedName(attribute.typeRef, attribute.namespaceUri);
								}

								if (attribCount == 1) 
								{
									// just add the element if only one schema type is used...
									paramSequence.Items.Insert(sequence.Items.IndexOf(refChoice), tempSchemaElement);
								}
								else 
								{
									choice.Items.Add(tempSchemaElement);
									if (j == attribCount-1) 
									{
										paramSequence.Items.Insert(sequence.Items.IndexOf(refChoice), choice);
									}
								}

								// on the last run add the complexType for this method parameter...
								// right now type name is "{methodName}{paramName}Type"
								if (j == attribCount-1) 
								{
									// The new type keeps the namespace of the part's old type so
									// it lives in tempSchema, where it is added.
									schemaType = new XmlQualifiedName(ParamTypeName(context.Method.Name, parameter.Name), schemaType.Namespace);

									complexType.Name = schemaType.Name;
									tempSchema.Items.Add(complexType);
									if( isElement )
										messagePart.Element = schemaType;
									else 
										messagePart.Type = schemaType;
								}
							}
						}
					}
				}
			}
		}
	}
}
