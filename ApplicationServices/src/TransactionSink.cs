/*
 * Intercepts each call to an application component and decides whether it runs inside the COM
 * transactional context. The constructor creates an ApplicationContextTx only when the class or a
 * base class carries a TransactionAttribute other than Disabled.
 */
using System;
using System.EnterpriseServices;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;
using System.Security;

namespace ApplicationServices
{
	/// <summary>
	/// TransactionSink class
	/// </summary>
	internal class TransactionSink : IMessageSink
	{
		private IMessageSink        _nextSink;
		private ApplicationContextTx    _txContext;
		public TransactionSink(ContextBoundObject instance, IMessageSink nextSink)
		{
			_nextSink = nextSink;
			// A null instance throws InvalidCastException, the same exception a failed cast gives.
			if(instance == null)
				throw new InvalidCastException();
			TransactionAttribute transactionAttribute = Attribute.GetCustomAttribute( instance.GetType(), typeof(TransactionAttribute), true ) as TransactionAttribute;
			if( transactionAttribute != null && transactionAttribute.TransactionOption != TransactionOption.Disabled )
				_txContext = new ApplicationContextTx( instance, transactionAttribute.TransactionOption );
		}
		public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink) 
		{
			// Runs the call synchronously and hands the result to replySink if one is given; null
			// is returned as there is no pending call to control.
			IMessage returnMessage =_nextSink.SyncProcessMessage(msg);
			if(replySink != null) {
				replySink.SyncProcessMessage(returnMessage);
			}
			return null;
		}
		private bool IsDispose(IMessage msg)
		{
			MethodBase methodBase = RemotingServices.GetMethodBaseFromMethodMessage((IMethodMessage)msg);
			return methodBase.DeclaringType == typeof(IDisposable) || methodBase == typeof(ApplicationComponent).GetMethod("Dispose", Type.EmptyTypes);
		}
		public IMessage SyncProcessMessage(IMessage msg) 
		{
			// Calls pass straight through with no context, when the current COM context already
			// matches the attached one, or for Dispose, so disposal is not run through the context
			// it releases.
			if(_txContext == null || _txContext.DoContextMatch() || IsDispose(msg)) 
				return _nextSink.SyncProcessMessage(msg);
			return _txContext.TransactProcessMessage(_nextSink, (IMethodCallMessage)msg);
		}
		public IMessageSink NextSink
		{
			get{return _nextSink;}
		}
	}
}
