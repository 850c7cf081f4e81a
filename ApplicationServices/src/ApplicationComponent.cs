/*
 * Base for objects whose calls pass through TransactionSink. The sink's ApplicationContextTx
 * registers itself here once, and disposing the component disposes that context. Activate and
 * Deactivate are hooks run when the context activates or deactivates the object.
 */
using System;
using System.Runtime.Remoting.Contexts;
using System.Security;

namespace ApplicationServices
{
	/// <summary>
	/// ApplicationComponent class - base, abstract class for all transactional objects.
	/// </summary>
	[ApplicationComponent]
	public class ApplicationComponent : ContextBoundObject, IDisposable
	{
		private ApplicationContextTx _txContext;

		internal ApplicationContextTx TxContext
		{
			get {return _txContext;}
		}
		internal void SetTxContext(ApplicationContextTx txContext)
		{
			// Can be set only once, and only with a non-null value; a second call or null throws.
			if(_txContext != null || txContext == null)
				throw new InvalidOperationException();
			
			_txContext = txContext;
		}
		public ApplicationComponent()
		{
		}
		protected internal virtual void Activate(){}
		protected internal virtual void Deactivate(){}
		protected virtual void Dispose(bool disposing)
		{
			if(_txContext != null)
			{
				_txContext.Dispose();
				_txContext = null;
			}
		}
	    public virtual void Dispose()
		{
			Dispose(true);
		}
	}
}
