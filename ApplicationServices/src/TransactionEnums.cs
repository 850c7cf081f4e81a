using System;

namespace ApplicationServices
{
	/// <summary>
	/// TransactionOption enum
	/// </summary>
	[ Serializable ]
	public enum TransactionOption 
	{
		/// <summary>
		/// Disabled means no interception at all; the other values select a COM+ context class.
		/// </summary>
		Disabled	 = 0,
		NotSupported = 1,
		Required     = 2,
		RequiresNew  = 3,
		Supported    = 4
	}
	/// <summary>
	/// TransactionVote enum - note this is different from configured component vote
	/// due to differences in the meaning of the attribute (configured) vs the transactionvote.
	/// </summary>
	[ Serializable ]
	public enum TransactionVote
	{
		/// <summary>
		/// Abort is 0 so that a zeroed vote means abort.
		/// </summary>
		Abort  = 0,
		Commit = 1
	}
}
