using System;
using System.Runtime.Remoting;

namespace dalrabex.Aspects
{
	/// <summary>
	/// Context bound base class that handles aspects.
	/// </summary>
	[HandlesAspects(false)]
  [System.Runtime.InteropServices.ComVisible(false)]
	public class AspectObject : ContextBoundObject
	{
		/// <summary>
		/// Deriving from this class gives an object the aspect sink through the
		/// HandlesAspects(false) attribute, with a context of its own per instance.
		/// </summary>
		public AspectObject()
		{
		}
	}
}
