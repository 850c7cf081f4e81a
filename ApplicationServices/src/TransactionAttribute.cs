/*
 * Sets the transaction option for an application component class; TransactionSink reads it,
 * including from base classes, and the parameterless form's Disabled means calls are not wrapped
 * in a transaction.
 */
using System;

namespace ApplicationServices
{
	/// <summary>
	/// TransactionAttribute class
	/// </summary>
	[AttributeUsage( AttributeTargets.Class)]
	[Serializable]
	public class TransactionAttribute : Attribute
	{
		private TransactionOption  _transactionOption;

		public TransactionAttribute() : this(TransactionOption.Disabled)
		{
		}
		public TransactionAttribute(TransactionOption transactionOption)
		{
			_transactionOption = transactionOption;
		}

		public TransactionOption TransactionOption
		{
			get{return _transactionOption;}
		}
	}
}
