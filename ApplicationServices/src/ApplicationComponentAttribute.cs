using System;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;

namespace ApplicationServices
{
	/// <summary>
	/// ApplicationComponentAttribute - Context Attribute used for all application components
	/// </summary>
	[ AttributeUsage( AttributeTargets.Class ) ]
	[ Serializable() ]
	public class ApplicationComponentAttribute : ContextAttribute, IContributeObjectSink
	{
		public ApplicationComponentAttribute() : base("ApplicationComponent")
		{
		}
		/// <summary>
		/// Returning false always forces a new context, so every instance gets its own sink chain
		/// and transaction context.
		/// </summary>
		public override bool IsContextOK( Context ctx, IConstructionCallMessage ctorMsg )
		{
			// we always want to be in a new context - so force a context switch
			return false;
		}
		/// <summary>
		/// Installs the per-object sink that routes calls through the transaction context; the
		/// object must be a ContextBoundObject or the cast throws.
		/// </summary>
		public IMessageSink GetObjectSink( System.MarshalByRefObject obj, IMessageSink nextSink )
		{
			return new TransactionSink( (ContextBoundObject)obj, nextSink );
		}
	}
}
