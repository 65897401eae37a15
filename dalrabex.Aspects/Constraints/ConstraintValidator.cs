using System;

namespace dalrabex.Aspects.Constraints
{
	/// <summary>
	/// Marks an attribute as a constraint.
	/// </summary>
	public interface IConstraintAttribute
	{
	}

	/// <summary>
	/// A constraint that has an XML schema form: FacetValues[i] is the value of facet FacetNames[i].
	/// </summary>
	public interface IXmlSchemaFacet
	{
		string [] FacetNames
		{
			get;
		}

		string [] FacetValues
		{
			get;
		}
	}

	/// <summary>
	/// What a comparison constraint compares against: its constant, or the member of the
	/// container that the constant names.
	/// </summary>
	public enum CompareAgainst
	{
		objectValue,
		container
	}

	/// <summary>
	/// Validates the constrained public fields and properties of an object graph.
	/// </summary>
	public class ConstraintValidator
	{
		public ConstraintValidator()
		{
		}

		/// <summary>
		/// Throws ConstraintViolationException for the first member that violates its constraint.
		/// </summary>
		public void Validate(object ObjectToValidate)
		{
			Constraints.ValidateAndThrow(ObjectToValidate);
		}
	}
}
