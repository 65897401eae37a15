using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Collections;

namespace dalrabex.Aspects.Constraints
{
  /// <summary>
  /// Provides static method for explicit ad-hoc checking and validation on constraints
  /// </summary>
  public sealed class Constraints
  {
    /// <summary>
    /// Checks parameters for constraint attributes and throws accordingly
    /// </summary>
    /// <param name="method"></param>
    /// <param name="parameters"></param>
    /// <param name="arguments"></param>
    public static void CheckArgumentsAndThrow(MethodInfo method, ParameterInfo [] parameters,
      object [] arguments)
    {
      // walk the graph of object and test the violation state
      int parameterNr = 0;
      // parameters and arguments are matched by index, so arguments needs at least as many entries
      // as parameters, or the lookup throws.
      foreach(ParameterInfo parameter in parameters)
      {
        if(parameter.IsDefined(typeof(ConstraintAttribute),true))
        {
          // Every constraint on a parameter is checked in turn; the first failure throws and the
          // rest are not checked.
          ConstraintAttribute [] constraintAttributes = (ConstraintAttribute [])parameter.GetCustomAttributes(typeof(ConstraintAttribute),true);
          foreach(ConstraintAttribute constraintAttribute in constraintAttributes)
            constraintAttribute.TestConditionAndThrow(arguments[parameterNr],null,method,parameter);
        }
        parameterNr ++;
      }
    }

    /// <summary>
    /// Validates a given object and throws a constraint violation exception in cases of violation
    /// </summary>
    /// <param name="ObjectToValidate"></param>
    internal static void ValidateAndThrow(object ObjectToValidate)
    {
      // Only public instance members are inspected; private fields and static members are never
      // validated.
      MemberInfo [] members = ObjectToValidate.GetType().GetMembers(BindingFlags.GetField | BindingFlags.GetProperty
        | BindingFlags.Public | BindingFlags.Instance);
      // Members without constraint attributes are skipped before any values are read.
      foreach(MemberInfo member in members)
        if(member.IsDefined(typeof(ConstraintAttribute),true))
        {
          ConstraintAttribute [] constraintAttributes = (ConstraintAttribute [])member.GetCustomAttributes(typeof(ConstraintAttribute),true);
          // GetMembers also returns methods and other members; members that are neither field nor
          // property are ignored.
          PropertyInfo propertyInfo = member as PropertyInfo;
          FieldInfo fieldInfo = member as FieldInfo;
          
          // constraints applied to fields
          foreach(ConstraintAttribute constraintAttribute in constraintAttributes)
            if(fieldInfo != null) 
              constraintAttribute.TestConditionAndThrow(fieldInfo.GetValue(ObjectToValidate),
                ObjectToValidate,member,null);
            // constraints applied to properties
            else if(propertyInfo != null)
              constraintAttribute.TestConditionAndThrow(propertyInfo.GetValue(ObjectToValidate,null),
                ObjectToValidate,propertyInfo,null);
        }
    }

    /// <summary>
    /// Test a given object for its constraint violation state
    /// </summary>
    /// <param name="ObjectToValidate"></param>
    /// <returns></returns>
    internal static MemberInfo [] Validate(object ObjectToValidate)
    {
      // here we need to save the state of validation
      ArrayList validationArray = new ArrayList();

      // walk the graph of object and test the violation state
      MemberInfo [] members = ObjectToValidate.GetType().GetMembers(BindingFlags.GetField | BindingFlags.GetProperty
        | BindingFlags.Public | BindingFlags.Instance);
      // Unlike ValidateAndThrow, this collects failures instead of stopping at the first one.
      foreach(MemberInfo member in members)
        if(member.IsDefined(typeof(ConstraintAttribute),true))
        {
          ConstraintAttribute [] constraintAttributes = (ConstraintAttribute [])member.GetCustomAttributes(typeof(ConstraintAttribute),true);
          PropertyInfo propertyInfo = member as PropertyInfo;
          FieldInfo fieldInfo = member as FieldInfo;
          
          // constraints applied to fields
          foreach(ConstraintAttribute constraintAttribute in constraintAttributes)
            if(fieldInfo != null) 
            {
              // A field with several failing constraints is added once per failure, so duplicates
              // can occur.
              if(!constraintAttribute.TestCondition(fieldInfo.GetValue(ObjectToValidate),
                ObjectToValidate,member,null))
                validationArray.Add(fieldInfo);
            }
            // constraints applied to properties
            else if(propertyInfo != null && !constraintAttribute.TestCondition(propertyInfo.GetValue(ObjectToValidate,
              null),ObjectToValidate,propertyInfo,null))
              validationArray.Add(propertyInfo);
        }
      
      // Returns an empty array when nothing fails.
      return (MemberInfo [])validationArray.ToArray(typeof(MemberInfo));
    }
  }

  /// <summary>
  /// Signals a contraint violation
  /// </summary>
  [Serializable()]
  public class ConstraintViolationException : ArgumentOutOfRangeException
  {
    /// <summary>
    /// The argument name is the parameter name when present, otherwise "Field:" plus the member
    /// name, e.g. "Field:Age". member is then dereferenced, so one of the two must be non-null.
    /// </summary>
    internal ConstraintViolationException(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter) : base((parameter!=null ? parameter.Name : "Field:" + member.Name),objectValue, constraint.GetViolationMessage(constraint,objectValue,container,member,parameter))
    {
      _container = container;
      _constraint = constraint;
      _field = member;
      _parameter = parameter;
    }

    /// <summary>
    /// Rebuilds a violation marshalled back from another context or domain; only the exception's
    /// own data (message, argument name and value) travels, not the members below.
    /// </summary>
    protected ConstraintViolationException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
    
    protected internal object _container;
    public object container
    {
      get
      {
        return _container;
      }
    }

    protected internal MemberInfo _field;
    public MemberInfo Field
    {
      get
      {
        return _field;
      }
    }
 
    protected internal ConstraintAttribute _constraint;
    public ConstraintAttribute ConstraintAttribute
    {
      get
      {
        return _constraint;
      }
    }
 
    protected internal ParameterInfo _parameter;
    public ParameterInfo parameter
    {
      get
      {
        return _parameter;
      }
    }
 
  }
  /// <summary>
  /// Base class for all constraint attributes
  /// </summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter
    | AttributeTargets.Property | AttributeTargets.ReturnValue)]
  public abstract class ConstraintAttribute : Attribute, IConstraintAttribute, IAspectClientContextEnter, IAspectClientContextLeave, IAspectServerContextEnter, IAspectServerContextLeave, IEnterpriseServicesAspect
  {
    /// <summary>
    /// Returns the violation message when a constraint has been violated
    /// </summary>
    /// <param name="constraint">Instance of the constraint attribute that was violated</param>
    /// <param name="objectValue">Value of the constraint violating object</param>
    /// <param name="container">Container of object violating the constraint</param>
    /// <param name="member">Actual Field or Property or Member</param>
    /// <param name="parameter">Parameter (if any) violating the constraint</param>
    /// <returns></returns>
    public abstract string GetViolationMessage(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter);

    public ConstraintAttribute()
    {
    }

    /// <summary>
    /// Determines whether an object fulfils the constraints or not.
    /// </summary>
    /// <param name="objectValue">Value of the constraint violating object</param>
    /// <param name="container">Container of object violating the constraint</param>
    /// <param name="member">Actual Field or Property or Member</param>
    /// <param name="parameter">Parameter (if any) violating the constraint</param>
    /// <returns></returns>
    public virtual bool TestCondition(object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      // A subclass that does not override this always fails, so every value is treated as a
      // violation.
      return false;
    }

    /// <summary>
    /// Test condition and throw an exception if it fails
    /// </summary>
    /// <exception cref="ConstraintViolationException"></exception>
    /// <param name="objectValue">Value of the constraint violating object</param>
    /// <param name="container">Container of object violating the constraint</param>
    /// <param name="member">Actual Field or Property or Member</param>
    /// <param name="parameter">Parameter (if any) violating the constraint</param>
    public virtual void TestConditionAndThrow(object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      if(!TestCondition(objectValue, container, member, parameter))
        throw new ConstraintViolationException(this, objectValue, container, member, parameter);
    }


		// Client Enter
    void IAspectClientContextEnter.OnClientContextEnter(object targetObject, 
      IMessage message, MemberInfo member, 
      ParameterInfo parameter)
    {
      // For a parameter, the value is looked up by its position in "__Args"; if it is missing, the
      // check is skipped instead of failing.
      if (parameter!=null)
      {
        object [] args = (object []) message.Properties["__Args"];

        if( args != null && args.Length > parameter.Position )
        {
          // also able to get argument based on name
          object parameterValue = args[parameter.Position];
          TestConditionAndThrow(parameterValue, targetObject, member, 
            parameter);
        }
      }
      else
      {
        object [] args = (object []) message.Properties["__Args"];

        if( args != null )
        {
          // Without a parameter, the first argument is checked; a call with no arguments is tested
          // as null.
          object objectValue = args.Length>0?args[0]:null;
          TestConditionAndThrow(objectValue, targetObject, member, 
            parameter);
        }
      }
    }

    // Client Leave
    void IAspectClientContextLeave.OnClientContextLeave(object targetObject, 
      IMessage message, MemberInfo member, ParameterInfo parameter,
      bool ReturnValue)
    {
      // Only return values and out parameters are checked on leave; any other case passes
      // silently.
      if (ReturnValue)
      {
        object returnValue = message.Properties["__Return"];

        TestConditionAndThrow(returnValue, targetObject, member, 
          parameter);
      }
      else if (parameter!=null)
      {
        object [] args = (object []) message.Properties["__OutArgs"];
        int index = OutArgIndex(parameter);

        if( args != null && args.Length > index )
        {
          // also able to get argument based on name
          object parameterValue = args[index];
          TestConditionAndThrow(parameterValue, targetObject, member, 
            parameter);
        }
      }
    }

		// Server Enter
    void IAspectServerContextEnter.OnServerContextEnter(object targetObject, 
      IMessage message, MemberInfo member, ParameterInfo parameter)
    {
      if (parameter!=null)
      {
        object [] args = (object []) message.Properties["__Args"];

        if( args != null && args.Length > parameter.Position )
        {
          // also able to get argument based on name
          object parameterValue = args[parameter.Position];
          TestConditionAndThrow(parameterValue, targetObject, member, 
            parameter);
        }
      }
      else
      {
        object [] args = (object []) message.Properties["__Args"];

        if( args != null )
        {
          object objectValue = args.Length>0?args[0]:null;
          TestConditionAndThrow(objectValue, targetObject, member, 
            parameter);
        }
      }
    }

    // Server Leave
    void IAspectServerContextLeave.OnServerContextLeave(object targetObject, 
      IMessage message, MemberInfo member, ParameterInfo parameter,
      bool ReturnValue)
    {
      if (ReturnValue)
      {
        // "__Return" holds the method's result; for void methods it is null, which a NotNull
        // constraint rejects.
        object returnValue = message.Properties["__Return"];

        TestConditionAndThrow(returnValue, targetObject, member, 
          parameter);
      }
      else if (parameter!=null)
      {
        object [] args = (object []) message.Properties["__OutArgs"];
        int index = OutArgIndex(parameter);

        if( args != null && args.Length > index )
        {
          // also able to get argument based on name
          object parameterValue = args[index];
          TestConditionAndThrow(parameterValue, targetObject, member, 
            parameter);
        }
      }
    }

    /// <summary>
    /// "__OutArgs" holds only the by-ref values, so a parameter's value sits at its index among
    /// the by-ref parameters of its method.
    /// </summary>
    static int OutArgIndex(ParameterInfo parameter)
    {
      int index = 0;
      foreach(ParameterInfo p in ((MethodBase)parameter.Member).GetParameters())
        if(p.Position < parameter.Position && p.ParameterType.IsByRef)
          index++;
      return index;
    }

    /// <summary>
    /// Returns the name of the violating member
    /// </summary>
    /// <param name="constraint">The constraint attribute that caused the violation</param>
    /// <param name="objectValue">Value of the constraint violating object</param>
    /// <param name="container">Container of object violating the constraint</param>
    /// <param name="member">Actual Field or Property or Member</param>
    /// <param name="parameter">Parameter (if any) violating the constraint</param>
    /// <returns></returns>
    public virtual string GetViolatorName(ConstraintAttribute constraint, object objectValue,
      object container, MemberInfo member, ParameterInfo parameter)
    {
      // Message shape example: "parameter age (value: -1) of member SetAge in Person". "object" is
      // used when there is no container.
      if(parameter !=null)
        return string.Format("parameter {0} (value: {1}) of member {2} in {3}",parameter.Name,objectValue,member.Name,(container != null?container.GetType().Name:"object"));
      else if(member != null)
        return string.Format("member {0} (value: {1}) in {2}",member.Name,objectValue, (container != null?container.GetType().Name:"object"));

      return "unknown member";
    }
  }

  /// <summary>
  /// Constraint test for graph walk
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class WalkGraphAttribute : ConstraintAttribute
  {
    /// <summary>
    /// Set by TestCondition and read by GetViolationMessage. An attribute instance can be shared,
    /// so concurrent checks may overwrite each other's exception.
    /// </summary>
    private Exception caughtException = null;

    public WalkGraphAttribute()
    {
    }

    public override bool TestCondition(object objectValue, object container, 
      MemberInfo member, ParameterInfo parameter)
    {
      try
      {
        // call method
        ConstraintValidator validator = new ConstraintValidator();
        // Any exception thrown while validating becomes a failed check, so its message ends up
        // inside the violation message.
        validator.Validate(objectValue);

        return true;
      }
      catch(Exception e)
      {
        caughtException = e;
        return false;
      }
    }

    public override string GetViolationMessage(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      return string.Format("{0} failed validation with exception:\n\n {1}",
        GetViolatorName(constraint,objectValue,container,member,parameter), 
        caughtException);
    }
  }

  /// <summary>
  /// Constraint test for not null attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class NotNullAttribute : ConstraintAttribute
  {
    public NotNullAttribute()
    {
    }

    public override bool TestCondition(object objectValue, object container, 
      MemberInfo member, ParameterInfo parameter)
    {
      // DBNull counts as null, so database nulls fail this constraint too.
      return objectValue != null && objectValue.GetType() != typeof(System.DBNull);
    }

    public override string GetViolationMessage(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      return string.Format("{0} must not be NULL",
        GetViolatorName(constraint,objectValue,container,member,parameter));
    }
  }

  /// <summary>
  /// Constraint test for "may"-be null attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class NullableAttribute : ConstraintAttribute
  {
    public NullableAttribute()
    {
    }

    public override bool TestCondition(object objectValue, object container, 
      MemberInfo member, ParameterInfo parameter)
    {
      // This check always passes, so the violation message below is never used.
      return true;
    }

    public override string GetViolationMessage(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      return string.Format("{0} must not be NULL",
        GetViolatorName(constraint,objectValue,container,member,parameter));
    }
  }

  /// <summary>
  /// Constraint test for types that can compare themselves
  /// </summary>
  public abstract class ComparisonConstraintAttribute : ConstraintAttribute
  {
    // the value to compare with the objectValue from the object itself or against a member of the object
    internal object compareValue;
    // determines what to compare against
    internal CompareAgainst against;

    public ComparisonConstraintAttribute(CompareAgainst against, object compareValue)
    {
      this.against = against;
      this.compareValue = compareValue;
    }

    public ComparisonConstraintAttribute(object compareValue)
    {
      this.against = CompareAgainst.objectValue;
      this.compareValue = compareValue;
    }

    public override bool TestCondition(object objectValue, object container, 
      MemberInfo member, ParameterInfo parameter)
    {
      // A null value or one that is not IComparable throws here instead of producing a constraint
      // violation.
      IComparable cmp = (IComparable)objectValue;

      object compareToValue = GetCompareValue(this,objectValue, container, member,
        parameter);

      // A missing comparison value, such as a null member, counts as a violation.
      if (compareToValue == null)
        return false;

      // The comparison value is converted to the type of the value being checked. With an int
      // value and a member holding "7", "7" becomes 7 before CompareTo.
      return TestCompareResult(cmp.CompareTo(Convert.ChangeType(compareToValue,objectValue.GetType())));
      
    }

    private object GetCompareValue(ConstraintAttribute constraint, 
      object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      object compareValue = null;

      if(against == CompareAgainst.objectValue)
        // compare objectValue against fixed value
        compareValue = this.compareValue;
      else
      {
        // compare objectValue against value in other member.
        MemberInfo compareToMember = container.GetType().GetMember((string)this.compareValue)[0];
        if (compareToMember is PropertyInfo)
          compareValue = ((PropertyInfo)compareToMember).GetValue(container, new Object [] {} );
        else if (compareToMember is FieldInfo)
          compareValue = ((FieldInfo)compareToMember).GetValue(container);
      }

      return compareValue;
    }

    private string GetCompareMemberName(ConstraintAttribute constraint, 
      object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      // Any mode other than container reports "$parameter" as the name of the value compared
      // against.
      if(against == CompareAgainst.container)
      {
        MemberInfo compareToMember = container.GetType().GetMember((string)this.compareValue)[0];
        return compareToMember.Name;
      }
      else 
        return "$parameter";
    }

    /// <summary>
    /// Test condition and throw an exception if it fails
    /// </summary>
    /// <exception cref="ConstraintViolationException"></exception>
    /// <param name="objectValue">Value of the constraint violating object</param>
    /// <param name="container">Container of object violating the constraint</param>
    /// <param name="member">Actual Field or Property or Member</param>
    /// <param name="parameter">Parameter (if any) violating the constraint</param>
    public override void TestConditionAndThrow(object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      if(!TestCondition(objectValue, container, member, parameter))
        throw new ConstraintViolationException(this, objectValue, container, member, parameter);
    }

    /// <summary>
    /// Test that is called with the result from the IComparable.CompareTo method 
    /// the method should do a simple compare with zero an return true or false.
    /// </summary>
    /// <param name="result"></param>
    /// <returns>true or false</returns>
    public abstract bool TestCompareResult(int result);

    public virtual string ConstraintName
    {
      get
      {
        return GetType().Name;
      }
    }

    public override string GetViolationMessage(ConstraintAttribute constraint, object objectValue, object container, MemberInfo member, ParameterInfo parameter)
    {
      if(against == CompareAgainst.objectValue)
        return string.Format("{2} must be {0} {1}",ConstraintName,
          GetCompareValue(constraint,objectValue, container, member,parameter),
          GetViolatorName(constraint,objectValue, container, member,parameter));
      else
        return string.Format("{3} must be {0} member {1}. member objectValue is {2}",
          ConstraintName,
          GetCompareMemberName(constraint, objectValue, container, member,parameter),
          GetCompareValue(constraint,objectValue, container, member,parameter),
          GetViolatorName(constraint,objectValue, container, member,parameter));
    }
  }
  
  /// <summary>
  /// Constraint test for less than attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class LessThanAttribute : ComparisonConstraintAttribute, IXmlSchemaFacet
  {
    public LessThanAttribute(CompareAgainst against, object compareValue) : 
        base(against, compareValue)
    {
    }

    public LessThanAttribute(object compareValue) : 
        base(compareValue)
    {
    }

    public override bool TestCompareResult(int result)
    {
      // CompareTo returning -1 for 3 compared with 5 passes; 5 compared with 5 returns 0 and
      // fails.
      return result<0;
    }

    public override string ConstraintName
    {
      get
      {
        return "less than";
      }
    }

    public string [] FacetNames
    {
      get
      {
        // Schema facets exist only for fixed constants; a comparison against another member has no
        // schema form.
        if (against == CompareAgainst.objectValue)
        {
          return new string [] { "maxExclusive" }; 
        } 

        return null;
      }
    }

    public string [] FacetValues
    {
      get
      {
        if (against == CompareAgainst.objectValue)
        {
          return new string [] { this.compareValue.ToString() }; 
        } 

        return null;
      }
    }
  }

  /// <summary>
  /// Constraint test for equal to attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class EqualToAttribute : ComparisonConstraintAttribute, IXmlSchemaFacet
  {
    public EqualToAttribute(CompareAgainst against, object compareValue) : 
        base(against, compareValue)
    {
    }

    public EqualToAttribute(object compareValue) : 
        base(compareValue)
    {
    }

    public override bool TestCompareResult(int result)
    {
      return result==0;
    }

    public override string ConstraintName
    {
      get
      {
        return "equal to";
      }
    }

    public string [] FacetNames
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { "minInclusive", "maxInclusive" }; 
        
        return null;
      }
    }

    public string [] FacetValues
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { this.compareValue.ToString(), this.compareValue.ToString() }; 
        
        return null;
      }
    }
  }

  /// <summary>
  /// Constraint test for not equal to attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class NotEqualToAttribute : ComparisonConstraintAttribute
  {
    public NotEqualToAttribute(CompareAgainst against, object compareValue) : 
        base(against, compareValue)
    {
    }

    public NotEqualToAttribute(object compareValue) : 
        base(compareValue)
    {
    }

    public override bool TestCompareResult(int result)
    {
      return result!=0;
    }

    public override string ConstraintName
    {
      get
      {
        return "not equal to";
      }
    }
  }

  /// <summary>
  /// Constraint test for greater than attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class GreaterThanAttribute : ComparisonConstraintAttribute, 
    IXmlSchemaFacet
  {
    public GreaterThanAttribute(CompareAgainst against, object compareValue) : 
        base(against, compareValue)
    {
    }

    public GreaterThanAttribute(object compareValue) : 
        base(compareValue)
    {
    }

    public override bool TestCompareResult(int result)
    {
      return result>0;
    }

    public override string ConstraintName
    {
      get
      {
        return "greater than";
      }
    }

    public string [] FacetNames
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { "minExclusive" }; 
        
        return null;
      }
    }

    public string [] FacetValues
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { this.compareValue.ToString() }; 
        
        return null;
      }
    }
  }
  
  /// <summary>
  /// Constraint test for greater than or equal to attribute
  /// </summary>
  [AttributeUsage(AttributeTargets.Field |AttributeTargets.Property 
    | AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
  public sealed class GreaterEqualToAttribute : ComparisonConstraintAttribute,
    IXmlSchemaFacet
  {
    public GreaterEqualToAttribute(CompareAgainst against, object compareValue) : 
        base(against, compareValue)
    {
    }

    public GreaterEqualToAttribute(object compareValue) : 
        base(compareValue)
    {
    }

    public override bool TestCompareResult(int result)
    {
      return result>=0;
    }

    public override string ConstraintName
    {
      get
      {
        return "greater than or equal to";
      }
    }

    public string [] FacetNames
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { "minInclusive" }; 
        
        return null;
      }
    }

    public string [] FacetValues
    {
      get
      {
        if (against == CompareAgainst.objectValue)
          return new string [] { this.compareValue.ToString() }; 
        
        return null;
      }
    }
  }
}
