using System;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// Keys of the envelope's context and name of the thread's data slot; filters outside this
	/// assembly read the context under the same strings.
	/// </summary>
	internal class ContextKeys
	{
		internal const string MethodInfo = "WSEExtension.ProcessMessage.MethodInfo";
		internal const string Attribute = "WSEExtension.ProcessMessage.Attribute";

		public ContextKeys()
		{}
	}
}
