namespace dalrabex.Aspects
{
  using System;
  using System.Reflection;
  using System.Runtime.Remoting.Messaging;
  using System.Runtime.Remoting.Contexts;
  using System.Runtime.Remoting.Activation;

  /// <summary>
  /// Marks a remote class to be aspect aware and handle
  /// method entry and leave aspects on the server
  /// </summary>
  [AttributeUsage(AttributeTargets.Class)]
  public class HandlesAspects : ContextAttribute, IContextProperty, IContextAttribute, IContributeObjectSink
  {
    /// <summary>
    /// Only consulted by IsContextOK; when false every new object gets a fresh context.
    /// </summary>
    bool shareContext = false;
    
    /// <summary>
    /// Constructor that marks a remote class 
    /// to be aspect aware and handle method entry and leave aspects on the server
    /// </summary>
    /// <param name="ShareContext">Determines whether the aspect context should be shared to improve performance</param>
    public HandlesAspects(bool ShareContext) : base(typeof(HandlesAspects).FullName)
    {
      this.shareContext = ShareContext;
    }

    /// <remarks>
    /// Freeze this context
    /// </remarks>
    public void Freeze()
    {
    }

    /// <remarks>
    /// GetPropertiesForNewContext
    /// </remarks>
    public override void GetPropertiesForNewContext(IConstructionCallMessage ccm)
    {
      // Registers this attribute as a property of the new context, so IsContextOK can later find
      // it there when deciding whether the context can be shared.
      ccm.ContextProperties.Add(this);
    }

    /// <remarks>
    /// Ask context if it's OK for the proposed context
    /// </remarks>
    public override bool IsNewContextOK(Context ctx)
    {
      // Any proposed context is accepted; the decision to reuse or create a context is made in
      // IsContextOK.
      return true;
    }

    /// <remarks>
    /// Checks if the context is fine
    /// </remarks>
    /// <param name="ctx">Context</param>
    /// <param name="ccm">Construction call message</param>
    /// <returns>True if the context is shared and already handles aspects</returns>
    public override bool IsContextOK(Context ctx, IConstructionCallMessage ccm)
    {
      // Without sharing, a new context is always requested, so each object gets its own aspect
      // sink chain.
      if (shareContext)
      {
        // Reuse the caller's context only if it already carries a HandlesAspects property, because
        // that property is what installs the aspect sink.
        foreach (object o in ctx.ContextProperties)
          if (o is HandlesAspects)
            return true;
      }
      return false;
    }
    
    /// <summary>
    /// Called once per object in this context; each object gets its own sink bound to that object.
    /// </summary>
    IMessageSink IContributeObjectSink.GetObjectSink(MarshalByRefObject obj, IMessageSink nextSink)
    {
      return new AspectObjectSink(obj, nextSink);
    }

    /// <summary>
    /// Object sink that runs enter aspects before a call reaches the object and leave aspects after
    /// it returns.
    /// </summary>
    internal class AspectObjectSink : IMessageSink
    {
      IMessageSink nextSink;
      MarshalByRefObject obj;
      
      internal AspectObjectSink(MarshalByRefObject obj, IMessageSink nextSink)
      {
		  this.nextSink = nextSink;
          this.obj = obj;
      }
      
      IMessageCtrl IMessageSink.AsyncProcessMessage(IMessage msg, IMessageSink replySink)
      {
        // Enter aspects run synchronously before the call is passed on, so a constraint exception
        // stops the call before it reaches the object.
        BeforeCall(msg);
        // The reply has not arrived when this returns, so the leave aspects run in the reply sink.
        IMessageCtrl ctrl = nextSink.AsyncProcessMessage(msg, new AspectReplySink(this, msg, replySink));
        return ctrl;
      }
      
      IMessage IMessageSink.SyncProcessMessage(IMessage msg)
      {
        BeforeCall(msg);
		// Exceptions thrown by enter aspects propagate out of this method rather than being turned
		// into a return message.
		IMessage response = nextSink.SyncProcessMessage(msg);
        AfterCall(msg, response);
        return response;
      }
      
      IMessageSink IMessageSink.NextSink
      {
        get 
        {
          return nextSink;
        }
      }
      
      void BeforeCall(IMessage msg)
      {
        if(msg is IMethodCallMessage) 
        {
          IMethodCallMessage mcm = msg as IMethodCallMessage;

          // The type is resolved from the message's type name; Type.GetType returns null if that
          // name cannot be resolved from here.
          AspectDispatcher.TriggerServerContextEnterAspects(Type.GetType(mcm.TypeName), obj, msg, mcm.MethodBase);
        }
      }
      internal void AfterCall(IMessage call, IMessage msg)
      {
        if(msg is IMethodReturnMessage) 
        {
          IMethodReturnMessage monitoringCall = 
            msg as IMethodReturnMessage;
          // The reply holds only the by-ref values; the call's arguments, such as a field getter's
          // field name, are handed on under "__Args".
          msg.Properties["__Args"] = ((IMethodCallMessage)call).Args;

          // Leave aspects can throw after the object has already run, so the object's side effects
          // stand even when the result is rejected.
          AspectDispatcher.TriggerServerContextLeaveAspects(Type.GetType(monitoringCall.TypeName), obj, msg, monitoringCall.MethodBase);
        }
      }
    }

    /// <summary>
    /// Reply sink of an asynchronous call: runs the leave aspects on the reply before handing it
    /// on; a violation is handed on as the call's exception, as on a synchronous call.
    /// </summary>
    internal class AspectReplySink : IMessageSink
    {
      AspectObjectSink sink;
      IMessage call;
      IMessageSink nextSink;

      internal AspectReplySink(AspectObjectSink sink, IMessage call, IMessageSink nextSink)
      {
        this.sink = sink;
        this.call = call;
        this.nextSink = nextSink;
      }

      IMessage IMessageSink.SyncProcessMessage(IMessage msg)
      {
        try
        {
          sink.AfterCall(call, msg);
        }
        catch(Exception e)
        {
          msg = new ReturnMessage(e, (IMethodCallMessage)call);
        }
        return nextSink.SyncProcessMessage(msg);
      }

      IMessageCtrl IMessageSink.AsyncProcessMessage(IMessage msg, IMessageSink replySink)
      {
        return nextSink.AsyncProcessMessage(msg, replySink);
      }

      IMessageSink IMessageSink.NextSink
      {
        get
        {
          return nextSink;
        }
      }
    }
  }
}
