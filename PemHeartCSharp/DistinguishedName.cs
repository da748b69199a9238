/*
 * Wraps a native distinguished-name handle and converts between it and .NET X500DistinguishedName
 * by way of the encoded DN bytes. pemDeleteDN releases the handle only when the instance owns it.
 * getDistinguishedName always creates an owned handle, while the internal constructor lets the
 * caller choose.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PemHeartCSharp
{
	public class DistinguishedName
	{
		/// <summary>
		/// When false, pemDeleteDN only forgets the pointer and leaves the native object alive for
		/// whoever owns it.
		/// </summary>
		private bool freeDn=false;
		private IntPtr dnPtr;
		internal IntPtr DnPtr
		{
		    get { return dnPtr; }
		}

		internal DistinguishedName( IntPtr ptr, bool free )
		{
			dnPtr=ptr; freeDn=free;
		}
		static public X500DistinguishedName getX500DistinguishedName( DistinguishedName dn )
		{
			return new X500DistinguishedName(dn.pemGetDNMem());
		}
		
		static public DistinguishedName getDistinguishedName(X500DistinguishedName dn)
		{
			byte[] dnMem=dn.RawData;
			IntPtr dnPtr=IntPtr.Zero;
			int statusCode=PemImports.pemAllocateDnFromMem(dnMem, dnMem.Length, out dnPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemAllocateDnFromMem");
			return new DistinguishedName(dnPtr, true);
		}
		public void pemDeleteDN()
		{
			if(dnPtr==IntPtr.Zero)
				return;
			if(!freeDn)
			{
				dnPtr=IntPtr.Zero;
				return;
			}
			int statusCode=PemImports.pemDeleteObject(dnPtr);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemDeleteDN");
			dnPtr=IntPtr.Zero;
		}
		/// <summary>
		/// Copies the native encoded DN into a managed array and frees the native buffer right
		/// away, so the returned bytes stay valid after the handle is deleted.
		/// </summary>
		public byte[] pemGetDNMem()
		{
			IntPtr memPtr=IntPtr.Zero;
			int memLen=0;
			int statusCode=PemImports.pemGetDNMem( dnPtr, out memPtr, out memLen);
			if(statusCode>(int)PemConstants.PemError.PEM_LAST_WARN)
				throw new PemException(statusCode, "pemGetDNMem");
			byte[] retVal=new byte[memLen];
			Marshal.Copy(memPtr, retVal, 0, memLen);
			PemUtil.pemDeleteBuffer(memPtr, memLen);
			return retVal;

		}

	}
}
