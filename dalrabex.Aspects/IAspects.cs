using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;

namespace dalrabex.Aspects
{
	/// <summary>
	/// Aspect that AspectDispatcher runs on the server before a call reaches the object.
	/// </summary>
	public interface IAspectServerContextEnter
	{
		void OnServerContextEnter(object targetObject, IMessage message, MemberInfo member, ParameterInfo parameter);
	}

	/// <summary>
	/// Aspect that AspectDispatcher runs on the server after the object has returned.
	/// </summary>
	public interface IAspectServerContextLeave
	{
		void OnServerContextLeave(object targetObject, IMessage message, MemberInfo member, ParameterInfo parameter, bool ReturnValue);
	}

	/// <summary>
	/// Aspect run on the client before a call is sent.
	/// </summary>
	public interface IAspectClientContextEnter
	{
		void OnClientContextEnter(object targetObject, IMessage message, MemberInfo member, ParameterInfo parameter);
	}

	/// <summary>
	/// Aspect run on the client after the reply has come back.
	/// </summary>
	public interface IAspectClientContextLeave
	{
		void OnClientContextLeave(object targetObject, IMessage message, MemberInfo member, ParameterInfo parameter, bool ReturnValue);
	}

	/// <summary>
	/// Marks an aspect as usable with enterprise services.
	/// </summary>
	public interface IEnterpriseServicesAspect
	{
	}
}
