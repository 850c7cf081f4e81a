/*
 * Static pass-throughs to System.EnterpriseServices.ContextUtil for the current COM+ context. Only
 * MyTransactionVote converts anything, between this library's TransactionVote and the
 * EnterpriseServices one.
 */
using System;

namespace ApplicationServices
{
	/// <summary>
	/// ContextUtil class
	/// </summary>
	public sealed class ContextUtil
	{
		public static bool IsInTransaction 
		{
			get { return System.EnterpriseServices.ContextUtil.IsInTransaction; }
		}
		public static Guid TransactionId 
		{
			get { return System.EnterpriseServices.ContextUtil.TransactionId;}
		}
		public static void SetAbort() 
		{
			System.EnterpriseServices.ContextUtil.SetAbort();
		}
		public static void SetComplete() 
		{
			System.EnterpriseServices.ContextUtil.SetComplete();
		}
		public static bool DeactivateOnReturn
		{
			get { return System.EnterpriseServices.ContextUtil.DeactivateOnReturn;}
			set{ System.EnterpriseServices.ContextUtil.DeactivateOnReturn = value;}
		}
		public static TransactionVote MyTransactionVote 
		{
			// note enum values are opposite .NET ServicedComponent
			// defined values are
			// ApplicationServices.TransactionVote.Abort == .NET TransactionVote.Commit
			// ApplicationServices.TransactionVote.Commit == .NET TransactionVote.Abort
			get {return System.EnterpriseServices.ContextUtil.MyTransactionVote == System.EnterpriseServices.TransactionVote.Abort?TransactionVote.Abort:TransactionVote.Commit;}
			// The mapping goes by name, not numeric value: Abort maps to Abort and every other
			// value, Commit included, maps to Commit, and the getter reverses it the same way.
			set {System.EnterpriseServices.ContextUtil.MyTransactionVote = (value == TransactionVote.Abort?System.EnterpriseServices.TransactionVote.Abort:System.EnterpriseServices.TransactionVote.Commit);}
		}
	}
}
