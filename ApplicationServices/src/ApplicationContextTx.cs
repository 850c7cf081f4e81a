/*
 * Binds one ContextBoundObject to a COM transactional context and runs its intercepted calls
 * inside it. The constructor registers itself on the component, creates the context object for the
 * option and attaches itself, keeping the returned token. TransactProcessMessage wraps each call
 * in an ApplicationWorkItem for SynchronousCall, while the context calls OnActivate and
 * OnDeactivate back.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;
using System.Security;

namespace ApplicationServices
{
	/// <summary>
	/// ApplicationContextTx - component implements IObjectControlTx
	/// </summary>
	internal class ApplicationContextTx : IObjectControlTx, IDisposable
	{
	    private ContextBoundObject _object;
		private IObjectContextTx _objectContext;
	    private bool _activated;
		private int _contextToken;

		public ApplicationContextTx(ContextBoundObject instance,TransactionOption transactionOption) 
		{
			_object = instance;
			_activated = false;
			ApplicationComponent applicationComponent = _object as ApplicationComponent;
			if(applicationComponent != null)
				applicationComponent.SetTxContext(this);
			// transactionOption must not be Disabled, since CreateInstance returns null for it and
			// the next line would then fail.
			_objectContext = AppUtility.CreateInstance(transactionOption);
			_contextToken = _objectContext.AttachObject(this);
		}
		~ApplicationContextTx()
		{
			Dispose(false);
		}
		void IObjectControlTx.OnDeactivate()
		{
			_activated = false;
			ApplicationComponent applicationComponent = _object as ApplicationComponent;
			if(applicationComponent != null)
				applicationComponent.Deactivate();
		}
		void IObjectControlTx.OnActivate()
		{
			// Starting each activation with an Abort vote means the transaction aborts unless a
			// call votes otherwise, for example through AutoComplete.
			if(ContextUtil.IsInTransaction)
				ContextUtil.MyTransactionVote = TransactionVote.Abort;
			_activated = true;
			ApplicationComponent applicationComponent = _object as ApplicationComponent;
			if(applicationComponent != null)
				applicationComponent.Activate();
		}
		private void AttachToContext() 
		{
			// After OnDeactivate clears _activated, the next call attaches again before it runs.
			if(!_activated )
				_objectContext.AttachObject(this);
		}
		public bool DoContextMatch() 
		{
		    return (_contextToken == AppUtility.GetContextToken());
		}
	    public IMethodReturnMessage TransactProcessMessage(IMessageSink sink, IMethodCallMessage mcm) 
		{
			// Dispose sets the token to -1, so calls after disposal are refused.
			if(_contextToken == -1)
				throw new ObjectDisposedException("_objectContext");
			AttachToContext();
			ApplicationWorkItem applicationWorkItem = new ApplicationWorkItem(sink, mcm);
			_objectContext.SynchronousCall(applicationWorkItem);
			return applicationWorkItem.ReturnMessage;
		}
		protected void Dispose(bool disposing)
		{
			if(_objectContext != null)
			{
				Marshal.ReleaseComObject(_objectContext);
				_contextToken = -1;
				_objectContext = null;
				_object = null;
			}
			if(disposing)
				GC.SuppressFinalize(this);
		}
		public void Dispose()
		{
			Dispose(true);
		}
	}
}
