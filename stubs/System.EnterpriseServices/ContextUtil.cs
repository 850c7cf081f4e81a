// Stand-in for System.EnterpriseServices, whose ContextUtil Mono ships only as NotImplementedException:
// the context's state lives in the COM+ stand-in (stubs/ole32), and each of its transactions is a
// System.Transactions one, begun, made current and ended when the native part calls back.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Transactions;

namespace System.EnterpriseServices
{
	public enum TransactionVote
	{
		Commit = 0,
		Abort = 1
	}
	public sealed class ContextUtil
	{
		private delegate IntPtr TransactionCallback(int operation, IntPtr transaction);
		private static readonly TransactionCallback _callback = OnTransaction;
		[ThreadStatic]
		private static Stack<Transaction> _previous;

		[DllImport("ole32.dll")]
		private static extern void CtxCallback(TransactionCallback callback);
		[DllImport("ole32.dll")]
		private static extern int CtxGet(int field, out int value);
		[DllImport("ole32.dll")]
		private static extern int CtxSet(int field, int value);
		/// <summary>
		/// Outside any context the native part answers CONTEXT_E_NOCONTEXT, thrown as COMException.
		/// </summary>
		private static int Get(int field)
		{
			int value;
			Marshal.ThrowExceptionForHR(CtxGet(field, out value));
			return value;
		}
		private static void Set(int field, int value)
		{
			Marshal.ThrowExceptionForHR(CtxSet(field, value));
		}

		static ContextUtil()
		{
			CtxCallback(_callback);
		}
		/// <summary>
		/// Operations as the native part numbers them: begin, enter, leave, commit, rollback.
		/// </summary>
		private static IntPtr OnTransaction(int operation, IntPtr transaction)
		{
			switch(operation)
			{
			case 0:
				return GCHandle.ToIntPtr(GCHandle.Alloc(new CommittableTransaction()));
			case 1:
				(_previous = _previous ?? new Stack<Transaction>()).Push(Transaction.Current);
				Transaction.Current = transaction == IntPtr.Zero ? null : (Transaction)GCHandle.FromIntPtr(transaction).Target;
				break;
			case 2:
				Transaction.Current = _previous.Pop();
				break;
			default:
				GCHandle handle = GCHandle.FromIntPtr(transaction);
				CommittableTransaction committable = (CommittableTransaction)handle.Target;
				handle.Free();
				if(operation == 3)
					committable.Commit();
				else
					committable.Rollback();
				break;
			}
			return IntPtr.Zero;
		}
		// Fields of the current context: 0 its transaction's number (0 for none), 1 the done bit, 2 the vote.
		public static bool IsInTransaction
		{
			get { return Get(0) != 0; }
		}
		public static Guid TransactionId
		{
			get { return new Guid(Get(0), 0, 0, new byte[8]); }
		}
		public static bool DeactivateOnReturn
		{
			get { return Get(1) != 0; }
			set { Set(1, value ? 1 : 0); }
		}
		public static TransactionVote MyTransactionVote
		{
			get { return (TransactionVote)Get(2); }
			set { Set(2, (int)value); }
		}
		public static void SetComplete()
		{
			Set(1, 1);
			Set(2, (int)TransactionVote.Commit);
		}
		public static void SetAbort()
		{
			Set(1, 1);
			Set(2, (int)TransactionVote.Abort);
		}
	}
}
