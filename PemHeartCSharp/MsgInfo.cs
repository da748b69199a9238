/*
 * Wraps the native result of unprotecting or verifying a message, exposing the signature count and
 * each signature by index as a SigInfo. The class has no finalizer, so the native object is freed
 * only by pemDeleteMsgInfo. Because the pointer is zeroed after a successful delete, a second call
 * does nothing.
 */
using System;

namespace PemHeartCSharp
{
	public class MsgInfo
	{
		private IntPtr msgInfoPtr;
		internal IntPtr MsgInfoPtr
		{
		    get { return msgInfoPtr; }
		}

		internal MsgInfo(IntPtr ptr)
		{
			msgInfoPtr=ptr;
		}
		public void pemDeleteMsgInfo()
		{
			if(msgInfoPtr==IntPtr.Zero)
				return;
			int statusCode=PemImports.pemDeleteObject(msgInfoPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemDeleteMsgInfo");
			msgInfoPtr=IntPtr.Zero;
			
		}

		public int pemGetMessageSignatureCount()
		{
			int numSigs=0;
			int statusCode=PemImports.pemGetMessageSignatureCount( msgInfoPtr, out numSigs);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemGetMessageSignatureCount");
			return numSigs;
		}
		public SigInfo pemGetMessageSignature(int idx)
		{
			IntPtr sigPtr=IntPtr.Zero;
			int statusCode=PemImports.pemGetMessageSignature( msgInfoPtr, idx, out sigPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemGetMessageSignature");
			return new SigInfo(sigPtr);
		}
	}
}
