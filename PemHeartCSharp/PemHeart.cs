/*
 * Owns one native library context and an optional native recipient address list, and offers
 * signing, encryption, verification, certificate and PIN operations on them. Each call hands the
 * context pointer to PemImports and throws PemException for any status above PEM_LAST_WARN. Native
 * output buffers are copied into managed arrays and then freed. The address list must be created
 * with initAddrList and filled with addCertToAddrList before message protection can use it.
 * pemDeinit and Dispose both release the list and then the context, leaving the pointer zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PemHeartCSharp
{
	public class PemHeart: IDisposable
	{
		/// <summary>
		/// Native context. pemCloneCtx rejects a zero context, but most other operations pass it to
		/// native code as is.
		/// </summary>
		IntPtr pemCtxPtr;
		IntPtr addrList=IntPtr.Zero;
		/// <summary>
		/// Fixed size used both when allocating the address list and on each call that initializes
		/// it or adds to it.
		/// </summary>
		const int addrListLen=0x4000;
	
		internal IntPtr PemCtxPtr
		{
		    get { return pemCtxPtr; }
		}

		internal PemHeart(IntPtr ptr)
		{
			pemCtxPtr=ptr;
			addrList=IntPtr.Zero;
		}
		
		/// <summary>
		/// The finalizer runs the same release path, so a context that was never disposed is still
		/// deinitialized when the object is collected.
		/// </summary>
		~PemHeart()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not consulted, so both callers release the address list and the
		/// context the same way. pemDeinit's status is not turned into an exception here, and
		/// zeroing the pointer makes later calls skip the native deinit.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			deinitAddrList();
			if(pemCtxPtr != IntPtr.Zero)
			{
				PemImports.pemDeinit(pemCtxPtr);
			}
			pemCtxPtr=IntPtr.Zero;
		}
		
		public static void phXmlInit()
		{
			PemImports.phXmlInit();
		}

		
		/// <summary>
		/// The clone gets its own native context but starts with no address list, so initAddrList
		/// must be called on it separately, and it must be disposed on its own.
		/// </summary>
		public PemHeart pemCloneCtx()
		{
			if(pemCtxPtr == IntPtr.Zero)
			{
				throw new PemException("pemCloneCtx pemCtxPtr == null !");
			}
			IntPtr theNewPemCtxPtr;
			int statusCode=PemImports.pemCloneCtx( pemCtxPtr, out theNewPemCtxPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemCloneCtx");
			return new PemHeart(theNewPemCtxPtr);
		}
		/// <summary>
		/// Unlike Dispose, this reports a failing native deinit as PemException, and in that case
		/// the pointer stays set. The address list is already released by then.
		/// </summary>
		public void pemDeinit()
		{
			deinitAddrList();
	        if (pemCtxPtr == IntPtr.Zero) 
				return;
			int statusCode=PemImports.pemDeinit( pemCtxPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemDeinit");
			pemCtxPtr=IntPtr.Zero;
		}
		public void pemAuthenticateEx()
		{
			int statusCode=PemImports.pemAuthenticateEx(pemCtxPtr, 0);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemAuthenticateEx");
		}
		public void pemStorePIN( PemConstants.PinType pinType, string pin)
		{
			int statusCode=PemImports.pemStorePIN( pemCtxPtr, (int)pinType, pin);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemStorePIN");
		}
		
		/// <summary>
		/// Loads the CA certificate from the file into a native certificate object, then installs
		/// it as a root in this context.
		/// </summary>
		public void pemInstallRoot(string caFileName)
		{
			IntPtr caPtr=IntPtr.Zero;
			int statusCode=PemImports.pemAllocateCertFromFile(caFileName, out caPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemAllocateCertFromFile");
			statusCode=PemImports.pemInstallRoot( pemCtxPtr, caPtr, 1, 0);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInstallRoot");
		}

		public void pemInstallTsl(string tslFileName)
		{
			int statusCode=PemImports.pemInstallTsl(pemCtxPtr, tslFileName);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInstallTsl");
		}
        
		public void pemInstallRoot(SignedCertificate sc)
		{
			int statusCode=PemImports.pemInstallRoot( pemCtxPtr, sc.CrtPtr, 1, 0);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInstallRoot");
		}
		public void pemSetOption( int optType, int optVal)
		{
			int statusCode=PemImports.pemSetOption(pemCtxPtr, optType, optVal);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemSetOption");
		}
		/// <summary>
		/// The index of the installed certificate returned by the native call is discarded.
		/// </summary>
		public void pemInstallCrt(string crtFileName)
		{
			int crtIdx=0;
			int statusCode=PemImports.pemInstallFileCrt(pemCtxPtr, crtFileName, 1, out crtIdx);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInstallFileCrt");
		}
		public void pemInstallMemCrl(byte[] crlMem)
		{
			int statusCode=PemImports.pemInstallMemCrl(pemCtxPtr, crlMem, crlMem.Length, 1);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInstallMemCrl");
		}
		/// <summary>
		/// Frees any existing list first, so calling this again starts from an empty list.
		/// Allocation and initialization both use addrListLen.
		/// </summary>
		public void initAddrList()
		{
			if(addrList != IntPtr.Zero)
			{
				PemImports.pemDeleteBuffer(addrList, 0);
			}
			addrList=IntPtr.Zero;
			int statusCode=PemImports.pemAllocateAdrList(out addrList, addrListLen);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemAllocateAdrList");
			statusCode=PemImports.pemInitAdrList(addrList, addrListLen);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInitAdrList");
		}

		public void deinitAddrList()
		{
			if(addrList != IntPtr.Zero)
			{
				PemImports.pemDeleteBuffer(addrList, 0);
			}
			addrList=IntPtr.Zero;
		}
		
		/// <summary>
		/// Requires initAddrList to have run; otherwise it throws ArgumentException before any
		/// native call.
		/// </summary>
		public void addCertToAddrList(string fileName)
		{
			if(addrList==IntPtr.Zero)
				throw new System.ArgumentException("addrList == IntPtr.Zero");
			int statusCode=PemImports.pemAddCertToAdrListFile(addrList, addrListLen, fileName);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInitAdrList");
		}
		public void addCertToAddrList(SignedCertificate crt)
		{
			if(addrList==IntPtr.Zero)
				throw new System.ArgumentException("addrList == IntPtr.Zero");
			// The certificate is serialized to its encoded bytes and added from memory rather than
			// by handle.
			byte[] crtMem=crt.pemGetCrtMem();
			int statusCode=PemImports.pemAddCertToAdrListMem( addrList, addrListLen, crtMem, crtMem.Length);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemInitAdrList");
		}
		/// <summary>
		/// Signing is always requested, and timestamp and encrypt each add a flag, so both true
		/// give 0x43. The current address list is passed as is, which is zero if initAddrList was
		/// never called.
		/// </summary>
		public void pemProtectMessageFile( bool encrypt, bool timestamp, bool pkcs7only, string inFile, string outFile)
		{
			int workMode=(int)PemConstants.WorkMode.MSG_SIGN;
			if(timestamp)
				workMode|=(int)PemConstants.WorkMode.MSG_ADD_TIME_STAMP;
			if(encrypt)
				workMode|=(int)PemConstants.WorkMode.MSG_ENCRYPT;
			int statusCode=PemImports.pemProtectMessageFile( pemCtxPtr, addrList, inFile, outFile, workMode);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemProtectMessageFile");
		}
		public byte[] pemProtectMessageMem( bool encrypt, bool timestamp, bool pkcs7only, byte[] inMem)
		{
			IntPtr msgPtr=IntPtr.Zero;
			int msgLen=0;
			int workMode=(int)PemConstants.WorkMode.MSG_SIGN;
			if(timestamp)
				workMode|=(int)PemConstants.WorkMode.MSG_ADD_TIME_STAMP;
			if(encrypt)
				workMode|=(int)PemConstants.WorkMode.MSG_ENCRYPT;
			int statusCode=PemImports.pemProtectMessageMem( pemCtxPtr, addrList, inMem, inMem.Length, out msgPtr, out msgLen, workMode);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemProtectMessageMem");
			byte[] retVal=new byte[msgLen];
			Marshal.Copy(msgPtr, retVal, 0, msgLen);
			PemUtil.pemDeleteBuffer(msgPtr, msgLen);
			return retVal;
		}
		public MsgInfo pemUnprotectMessageFile( string inFile, string outFile)
		{
			IntPtr outMsgInfo=IntPtr.Zero;
			int statusCode=PemImports.pemUnprotectMessageFile( pemCtxPtr, inFile, outFile, ref outMsgInfo);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemUnprotectMessageFile");
			return new MsgInfo(outMsgInfo);
		}
		/// <summary>
		/// msgInfo is set whenever the native call succeeds, and the caller must release it with
		/// pemDeleteMsgInfo.
		/// </summary>
		public byte[] pemUnprotectMessageMem( byte[] inMem, out MsgInfo msgInfo)
		{
			IntPtr outMsgInfo=IntPtr.Zero;
			IntPtr outMemPtr=IntPtr.Zero;
			int outMemLen=0;
			int statusCode=PemImports.pemUnprotectMessageMem( pemCtxPtr, inMem, inMem.Length,
				out outMemPtr, out outMemLen, ref outMsgInfo);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemUnprotectMessageMem");
			msgInfo=new MsgInfo(outMsgInfo);
			// When the native call reports no output bytes, the caller's own input array is
			// returned rather than a copy, and no native buffer is freed.
			if(outMemLen>0)
			{
				byte [] dataOut=new byte[outMemLen];
				Marshal.Copy(outMemPtr, dataOut, 0, outMemLen);
				PemUtil.pemDeleteBuffer(outMemPtr, outMemLen);
				return dataOut;
			}
			return inMem;
		}

		public SignedCertificate pemGetUserCrt(bool sign)
		{
			IntPtr crtPtr=IntPtr.Zero;
			int crtLen=0;
			int crtType=0;
			// sign=true requests certificate type 1, otherwise type 0. The encoded bytes are
			// copied out and wrapped in a new SignedCertificate.
			if(sign)
				crtType=1;
			int statusCode=PemImports.pemGetUserCrt( pemCtxPtr, crtType, out crtPtr, out crtLen);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemGetUserCrt");
			byte[] crtMem=new byte[crtLen];
			Marshal.Copy(crtPtr, crtMem, 0, crtLen);
			PemUtil.pemDeleteBuffer(crtPtr, crtLen);
			return new SignedCertificate(crtMem);
		}
		public byte[] pemDetachedSignMessageMem( byte[] inMem)
		{
			IntPtr msgPtr=IntPtr.Zero;
			int msgLen=0;
			int statusCode=PemImports.pemDetachedSignMessageMem( pemCtxPtr, inMem, inMem.Length, out msgPtr, out msgLen, 0);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemDetachedSignMessageMem");
			byte[] retVal=new byte[msgLen];
			Marshal.Copy(msgPtr, retVal, 0, msgLen);
			PemUtil.pemDeleteBuffer(msgPtr, msgLen);
			return retVal;
		}
		public MsgInfo pemVerifyDetachedSignatureMem(byte[] signedData, byte[] dataToCompare)
		{
			IntPtr msgInfoPtr=IntPtr.Zero;
			// The native call takes the compared data before the signed data, the reverse of this
			// method's parameter order.
			int statusCode=PemImports.pemVerifyDetachedSignatureMem( pemCtxPtr, dataToCompare, dataToCompare.Length, signedData, signedData.Length, ref msgInfoPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemVerifyDetachedSignatureMem");
			return new MsgInfo(msgInfoPtr);
		}
		public void pemProtectPdfFile( bool timestamp, string inFile, string outFile)
		{
			int workMode=(int)PemConstants.WorkMode.MSG_SIGN;
			if(timestamp)
				workMode|=(int)PemConstants.WorkMode.MSG_ADD_TIME_STAMP;
			// Unlike pemProtectPdfMem, the file variant passes no address list, and neither PDF
			// call can request encryption.
			int statusCode=PemImports.pemProtectPdfFile( pemCtxPtr, IntPtr.Zero, inFile, outFile, workMode, IntPtr.Zero);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemProtectPdfFile");
		}
		public byte[] pemProtectPdfMem( bool timestamp, byte[] inMem)
		{
			IntPtr msgPtr=IntPtr.Zero;
			int msgLen=0;
			int workMode=(int)PemConstants.WorkMode.MSG_SIGN;
			if(timestamp)
				workMode|=(int)PemConstants.WorkMode.MSG_ADD_TIME_STAMP;
			// The current address list is passed here, while the last native argument is always
			// zero.
			int statusCode=PemImports.pemProtectPdfMem( pemCtxPtr, addrList, inMem, inMem.Length, out msgPtr, out msgLen, workMode, IntPtr.Zero);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(pemCtxPtr, statusCode, "pemProtectPdfMem");
			byte[] retVal=new byte[msgLen];
			Marshal.Copy(msgPtr, retVal, 0, msgLen);
			PemUtil.pemDeleteBuffer(msgPtr, msgLen);
			return retVal;
		}
	}
}
