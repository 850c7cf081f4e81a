/*
 * Creates the COM object that gives a component its transactional context, and reads the current
 * COM context token. CreateInstance picks one of four class IDs by TransactionOption and asks
 * ole32 for the IObjectContextTx interface on it. ApplicationContextTx attaches itself to the
 * result and later compares GetContextToken with the token from that attach to tell whether a call
 * is already inside the context.
 */
using System;
using System.Runtime.InteropServices;

namespace ApplicationServices
{
	/// <summary>
	/// AppUtility class
	/// </summary>
	internal sealed class AppUtility
	{
		/// <summary>
		/// Bit flags combined with | when calling CoCreateInstance; only the in-process and local
		/// server values are used here.
		/// </summary>
		private enum CLSCTX 
		{
			CLSCTX_INPROC_SERVER		=  0x1,
			CLSCTX_INPROC_HANDLER		=  0x2,
			CLSCTX_LOCAL_SERVER			=  0x4,
			CLSCTX_INPROC_SERVER16		=  0x8,
			CLSCTX_REMOTE_SERVER		=  0x10,
			CLSCTX_INPROC_HANDLER16		=  0x20,
			CLSCTX_RESERVED1			=  0x40,
			CLSCTX_RESERVED2			=  0x80,
			CLSCTX_RESERVED3			=  0x100,
			CLSCTX_RESERVED4			=  0x200,
			CLSCTX_NO_CODE_DOWNLOAD		=  0x400,
			CLSCTX_RESERVED5			=  0x800,
			CLSCTX_NO_CUSTOM_MARSHAL	=  0x1000,
			CLSCTX_ENABLE_CODE_DOWNLOAD =  0x2000,
			CLSCTX_NO_FAILURE_LOG		=  0x4000,
			CLSCTX_DISABLE_AAA			=  0x8000,		
			CLSCTX_ENABLE_AAA			=  0x10000,		
			CLSCTX_FROM_DEFAULT_CONTEXT =  0x20000,	
		}
		/// <summary>
		/// With PreserveSig=false a failing HRESULT is thrown as an exception instead of being
		/// returned, so neither import reports a status.
		/// </summary>
		[DllImport("ole32.dll", PreserveSig=false)]
		private static extern void CoCreateInstance(ref Guid clsid
						,[MarshalAs(UnmanagedType.IUnknown)]object outer
						,CLSCTX clsctx
						,ref Guid riid
						,[MarshalAs(UnmanagedType.IUnknown)]out object o);
		[DllImport("ole32.dll", PreserveSig=false)]
		private static extern void CoGetContextToken( ref int pToken );
		private static readonly Guid CLSID_ObjectContextTxSupported   = new Guid("9E2DE1D2-C460-42c9-8C5D-BE5A6F395A9B");
		private static readonly Guid CLSID_ObjectContextTxNotSupported= new Guid("9E2DE1D3-C460-42c9-8C5D-BE5A6F395A9B");
		private static readonly Guid CLSID_ObjectContextTxRequired    = new Guid("9E2DE1D4-C460-42c9-8C5D-BE5A6F395A9B");
		private static readonly Guid CLSID_ObjectContextTxRequiresNew = new Guid("9E2DE1D5-C460-42c9-8C5D-BE5A6F395A9B");
		private static readonly Guid IID_IObjectContextTx             = new Guid("A04995AF-5058-4A6B-87A7-0A06E1B628B7");

		/// <summary>
		/// Private, so the class is used only through its static members.
		/// </summary>
		private AppUtility()
		{
		}
		public static int GetContextToken()
		{
			int contextToken = 0;
			CoGetContextToken( ref contextToken );
			return contextToken;
		}
		/// <summary>
		/// Disabled and any value outside the four handled options return null without creating
		/// anything, so callers must not pass Disabled.
		/// </summary>
		public static IObjectContextTx CreateInstance(TransactionOption transactionOption)
		{
			object oTxCtx;
			Guid iid = IID_IObjectContextTx;
			Guid clsid;
			switch(transactionOption)
			{
			case TransactionOption.NotSupported:
				clsid = CLSID_ObjectContextTxNotSupported;
				break;
			case TransactionOption.Required:
				clsid = CLSID_ObjectContextTxRequired;
				break;
			case TransactionOption.RequiresNew:
				clsid = CLSID_ObjectContextTxRequiresNew;
				break;
			case TransactionOption.Supported:
				clsid = CLSID_ObjectContextTxSupported;
				break;
			default:
				return null;
			}
			CoCreateInstance(ref clsid, null, CLSCTX.CLSCTX_INPROC_SERVER | CLSCTX.CLSCTX_LOCAL_SERVER, ref iid, out oTxCtx);

			return (IObjectContextTx)oTxCtx;
		}
	}
}
