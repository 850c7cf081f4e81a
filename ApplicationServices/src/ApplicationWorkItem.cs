/*
 * Carries one intercepted call into the COM context: SynchronousCall invokes OnCall, which
 * forwards the message to the next sink and, for methods marked AutoComplete, votes from the
 * outcome. ReturnMessage stays null until OnCall has run.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.Remoting.Messaging;
using System.Security;

namespace ApplicationServices
{
	/// <summary>
	/// ApplicationWorkItem class
	/// </summary>
	internal class ApplicationWorkItem : IObjectActivityTx
	{
		private IMessageSink       _sink;
		private IMessage           _msg;
		private IMethodReturnMessage _retMsg;

		public ApplicationWorkItem(IMessageSink sink, IMessage msg)
		{
			_sink         = sink;
			_msg          = msg;
		}
		public void OnCall()
		{
			_retMsg = (IMethodReturnMessage)_sink.SyncProcessMessage(_msg);
			// An exception in the return message votes abort; any other result votes complete.
			if(Attribute.GetCustomAttribute(((IMethodCallMessage)_msg).MethodBase,typeof(AutoCompleteAttribute)) != null)
			{
				if(_retMsg.Exception != null)
					ContextUtil.SetAbort();
				else
					ContextUtil.SetComplete();
			}
		}
		public IMethodReturnMessage ReturnMessage
		{
			get{ return _retMsg;	}
		}
	}
}
