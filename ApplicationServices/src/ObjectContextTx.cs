/*
 * Declares the three COM interfaces shared with the transactional context object: IObjectContextTx
 * is called from .NET, while IObjectActivityTx and IObjectControlTx are implemented in .NET and
 * called back.
 */
using System;
using System.EnterpriseServices;
using System.Runtime.InteropServices;
using System.Security;

namespace ApplicationServices
{
	/// <summary>
	/// IObjectContextTx
	/// </summary>
	[ComImport, 
	Guid("A04995AF-5058-4A6B-87A7-0A06E1B628B7"), 
	InterfaceType(ComInterfaceType.InterfaceIsDual)]
	internal interface IObjectContextTx 
	{
		/// <summary>
		/// For ComImport interfaces the declared method order is the vtable order, so these must
		/// not be reordered.
		/// </summary>
		int AttachObject(IObjectControlTx pObjControl);
		void SynchronousCall(IObjectActivityTx pActivity);
		int GetContextToken();
	}
	/// <summary>
	/// IObjectActivityTx
	/// </summary>
	[ComImport, 
	Guid("B8A53454-4186-41ee-8BCF-6D8E9E5F02AA"), 
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IObjectActivityTx 
	{
		void OnCall();
	}
	/// <summary>
	/// IObjectControlTx
	/// </summary>
	[ComImport, 
	Guid("EE1EA35D-C237-4d5e-8AFC-31B071A97D96"), 
	InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IObjectControlTx 
	{
		void OnActivate();
		void OnDeactivate();
	}
}
