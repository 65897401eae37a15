using System;

namespace dalrabex.Web.Services
{
	/// <summary>
	/// These strings must stay equal to the literal keys used by the filters and the named slot.
	/// </summary>
	internal class ContextKeys
	{
		internal const string MethodInfo = "WSEExtension.ProcessMessage.MethodInfo";
		internal const string Attribute = "WSEExtension.ProcessMessage.Attribute";

		public ContextKeys()
		{}
	}
}
