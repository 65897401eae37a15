using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace dalrabex.Aspects
{
	/// <summary>
	/// AspectDispatcher
	/// 
	/// Takes IMessage messages and distributes aspects according to the
	/// aspect descriptors in attributes on classes and their members
	/// 
	/// Call it from the client and/or the server to distribute aspects locally
	/// </summary>
	public class AspectDispatcher
	{
    /// <summary>
    /// Runs enter aspects in this order: class-level, then method-level, then property setter,
    /// field setter and parameter-level. The first one that throws stops the rest and the call.
    /// </summary>
    public static void TriggerServerContextEnterAspects(Type classType, object transparentProxy, IMessage message, MemberInfo memberInfo)
    {
      // the target types
      foreach(object attr in classType.GetCustomAttributes(typeof(IAspectServerContextEnter),true))
      {
        // The attribute query already filters on IAspectServerContextEnter, so the sink branch
        // below is only taken by an attribute that does not implement it.
        Type attrType = attr.GetType();

        if (typeof(IAspectServerContextEnter).IsAssignableFrom(attrType))
        {
          IAspectServerContextEnter serverAspect = (IAspectServerContextEnter)attr;
          // Class-level aspects get null for member and parameter, so ConstraintAttribute checks
          // the first argument of the call.
          serverAspect.OnServerContextEnter(transparentProxy, message, 
            null, null);
        }
        else if (typeof(System.Runtime.Remoting.Contexts.IContributeServerContextSink).IsAssignableFrom(attrType))
        {
          System.Runtime.Remoting.Contexts.IContributeServerContextSink conSrvCtSnk = attr as System.Runtime.Remoting.Contexts.IContributeServerContextSink;
          // The sink is built with a null next sink and its reply is discarded; only its side
          // effects count.
          IMessageSink nextSink = conSrvCtSnk.GetServerContextSink(null);
          nextSink.SyncProcessMessage(message);
        }
      }
      
      // the target members
      foreach(object attr in memberInfo.GetCustomAttributes(typeof(IAspectServerContextEnter),true))
      {
        Type attrType = attr.GetType();
        
        if (typeof(IAspectServerContextEnter).IsAssignableFrom(attrType))
        {
          IAspectServerContextEnter serverAspect = (IAspectServerContextEnter)attr;
          // Method-level aspects get a null parameter, so a constraint on a method checks args[0],
          // or null if the call has no arguments.
          serverAspect.OnServerContextEnter(transparentProxy, message, 
            memberInfo, null);
        }
      }

      // FieldSetter
      //
      // in contrast to the above scenarios where the regular infos are available,
      // we have to use a couple of hacks for the field setter, since it is
      // generated at runtime and not covered by .NET reflection
      if (memberInfo.MemberType == MemberTypes.Method)
      {
        MethodInfo methodInfo = (MethodInfo)memberInfo;
        // Property accessors are special-name methods; their attributes sit on the PropertyInfo
        // rather than on the accessor.
        if (methodInfo.IsSpecialName)
        {
          String memberName = memberInfo.Name;

          // property setter
          if(memberName.StartsWith("set_"))
          {
            // Strips the "set_" prefix: "set_Age" looks up property "Age". DeclaredOnly means
            // properties inherited from a base class are not found.
            PropertyInfo propInfo = classType.GetProperty(memberName.Substring(4),
              BindingFlags.DeclaredOnly | BindingFlags.Instance | 
              BindingFlags.NonPublic | BindingFlags.Public);

              if(propInfo != null)
              {
                foreach(object attr in propInfo.GetCustomAttributes(typeof(IAspectServerContextEnter),true))
                {
                  Type attrType = attr.GetType();
                  
                  if (typeof(IAspectServerContextEnter).IsAssignableFrom(attrType))
                  {
                    IAspectServerContextEnter serverAspect = (IAspectServerContextEnter)attr;
                    // A setter's only argument is the new value, so the null parameter makes the
                    // constraint check args[0], which is that value.
                    serverAspect.OnServerContextEnter(transparentProxy, message, 
                      memberInfo, null);
                  }
                }
              }
            }
        }
        // FieldSetter - still not tested
        else if (methodInfo.DeclaringType == typeof(object) &&
          (memberInfo.Name.CompareTo("FieldSetter")==0))
        {
          // Reads the raw argument array from the message; index 1 is taken as the field name.
          object [] args = (object []) message.Properties["__Args"];
          String fieldName = (String) args[1];

          // Get the Field info 
          Type transparentProxyType = transparentProxy.GetType();
          // GetField is called on the runtime type of the object passed in; with DeclaredOnly,
          // inherited fields are skipped.
          FieldInfo realFieldInfo = transparentProxyType.GetField(fieldName,
            BindingFlags.DeclaredOnly | BindingFlags.Instance | 
            BindingFlags.NonPublic | BindingFlags.Public);

          // Fetch the value param just for use with aspects.
          // Aspects has to get the value objectValue from the network message directly.
          //
          // If you need the actual value, pass the valueParm variable with 
          // the call to TriggerSetAspectEvent
          ParameterInfo valueParm = methodInfo.GetParameters()[2];

          // field setter
          if (realFieldInfo != null)
          {
            foreach(object attr in realFieldInfo.GetCustomAttributes(
              typeof(IAspectServerContextEnter),true))
            {
              Type attrType = attr.GetType();

              if (typeof(IAspectServerContextEnter).IsAssignableFrom(attrType))
              {
                IAspectServerContextEnter serverAspect = (IAspectServerContextEnter)attr;
                serverAspect.OnServerContextEnter(transparentProxy, message, 
                  memberInfo, valueParm);
              }
            }
          }
        }

        // Register local class variable [in xxx] aspects
        ParameterInfo [] parameters = methodInfo.GetParameters();
        // Only parameters the caller supplies are checked here; out parameters are checked on
        // leave.
        for(int i=0;i<parameters.Length;i++ ) 
        {
          if (parameters[i].IsOut)
            continue;

          ParameterInfo parameter = parameters[i];
          foreach(object attr in parameter.GetCustomAttributes(typeof(IAspectServerContextEnter),true))
          {
            Type attrType = attr.GetType();
            
            if (typeof(IAspectServerContextEnter).IsAssignableFrom(attrType))
            {
              IAspectServerContextEnter serverAspect = (IAspectServerContextEnter)attr;

              serverAspect.OnServerContextEnter(transparentProxy, message, 
              memberInfo, parameter);
            }
          }
        }            
      }
    }

    /// <summary>
    /// Mirrors the enter pass: class, method, return value, property getter, field getter, then out
    /// parameters. The object has already run when these checks execute.
    /// </summary>
    public static void TriggerServerContextLeaveAspects(Type classType, object transparentProxy, IMessage message, MemberInfo memberInfo)
    {
      // the target types
      foreach(object attr in classType.GetCustomAttributes(typeof(IAspectServerContextLeave),true))
      {
        Type attrType = attr.GetType();

        if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
        {
          IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
          // With ReturnValue false and no parameter, ConstraintAttribute does nothing for a
          // class-level leave aspect.
          serverAspect.OnServerContextLeave(transparentProxy, message, 
            null, null, false);
        }
        else if (typeof(System.Runtime.Remoting.Contexts.IContributeServerContextSink).IsAssignableFrom(attrType))
        {
          System.Runtime.Remoting.Contexts.IContributeServerContextSink conSrvCtSnk = attr as System.Runtime.Remoting.Contexts.IContributeServerContextSink;
          IMessageSink nextSink = conSrvCtSnk.GetServerContextSink(null);
          nextSink.SyncProcessMessage(message);
        }
      }
      
      // the target members
      foreach(object attr in memberInfo.GetCustomAttributes(typeof(IAspectServerContextLeave),true))
      {
        Type attrType = attr.GetType();
        
        if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
        {
          IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
          // The same applies here, so a constraint on the method itself is only checked on entry.
          serverAspect.OnServerContextLeave(transparentProxy, message, 
            memberInfo, null, false);
        }
      }

      // aspect on the return parameter of methods
      if (memberInfo.MemberType == MemberTypes.Method)
      {
        MethodInfo methodInfo = (MethodInfo)memberInfo;
        // Attributes placed with the "return:" target are read through ReturnTypeCustomAttributes,
        // not from the method.
        foreach(object attr in methodInfo.ReturnTypeCustomAttributes.GetCustomAttributes(typeof(IAspectServerContextLeave),true))
        {
          Type attrType = attr.GetType();
          
          if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
          {
            IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
            // ReturnValue true makes the constraint check the message's "__Return" value.
            serverAspect.OnServerContextLeave(transparentProxy, message,
              memberInfo, null, true);
          }
        }
      }

      // FieldGetter
      //
      // in contrast to the above scenarios where the regular infos are available,
      // we have to use a couple of hacks for the field getter, since it is
      // generated at runtime and not covered by .NET reflection
      if (memberInfo.MemberType == MemberTypes.Method)
      {
        MethodInfo methodInfo = (MethodInfo)memberInfo;
        if (methodInfo.IsSpecialName)
        {
          String memberName = memberInfo.Name;

          // property getter
          if(memberName.StartsWith("get_"))
          {
            // "get_Name" becomes property "Name"; the getter's result is the call's return value,
            // so it is checked with ReturnValue true.
            PropertyInfo propInfo = classType.GetProperty(memberName.Substring(4),
              BindingFlags.DeclaredOnly | BindingFlags.Instance | 
              BindingFlags.NonPublic | BindingFlags.Public);

            if(propInfo != null)
            {
              foreach(object attr in propInfo.GetCustomAttributes(typeof(IAspectServerContextLeave),true))
              {
                Type attrType = attr.GetType();
                
                if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
                {
                  IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
                  serverAspect.OnServerContextLeave(transparentProxy, message, 
                    memberInfo, null, true);
                }
              }
            }
          }
        }
          // FieldGetter - still not tested
        else if (methodInfo.DeclaringType == typeof(object) &&
          (memberInfo.Name.CompareTo("FieldGetter")==0))
        {
          // Takes the field name from index 1 of the call's "__Args", as the setter does; the
          // reply's "__OutArgs" holds only the field's value.
          object [] args = (object []) message.Properties["__Args"];
          String fieldName = (String) args[1];

          // Get the Field info 
          Type transparentProxyType = transparentProxy.GetType();
          FieldInfo realFieldInfo = transparentProxyType.GetField(fieldName,
            BindingFlags.DeclaredOnly | BindingFlags.Instance | 
            BindingFlags.NonPublic | BindingFlags.Public);

          // Fetch the value param just for use with aspects.
          // Aspects has to get the value objectValue from the network message directly.
          //
          // If you need the actual value, pass the valueParm variable with 
          // the call to aspect calls
          ParameterInfo valueParm = methodInfo.GetParameters()[2];

          // field getter
          if (realFieldInfo != null)
          {
            foreach(object attr in realFieldInfo.GetCustomAttributes(
              typeof(IAspectServerContextLeave),true))
            {
              Type attrType = attr.GetType();
              
              if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
              {
                IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
                // ReturnValue false with valueParm makes the constraint read "__OutArgs" at
                // valueParm's index among the by-ref parameters.
                serverAspect.OnServerContextLeave(transparentProxy, message, 
                  memberInfo, valueParm, false);
              }
            }
          }
        }

        // [out] ByRef parameters
        ParameterInfo [] parameters = methodInfo.GetParameters();
        for(int i=0;i<parameters.Length;i++ ) 
        {
          // Only out parameters have a value worth checking after the call; inputs were already
          // checked on entry.
          if (!parameters[i].IsOut)
            continue;

          ParameterInfo parameter = parameters[i];
          foreach(object attr in parameter.GetCustomAttributes(typeof(IAspectServerContextLeave),true))
          {
            Type attrType = attr.GetType();
            
            if (typeof(IAspectServerContextLeave).IsAssignableFrom(attrType))
            {
              IAspectServerContextLeave serverAspect = (IAspectServerContextLeave)attr;
              // The out value is looked up at its index among the by-ref parameters in
              // "__OutArgs"; if the array is too short the check is skipped.
              serverAspect.OnServerContextLeave(transparentProxy, message, 
                memberInfo, parameter, false);
            }
          }
        }
      }
    }
	}
}
