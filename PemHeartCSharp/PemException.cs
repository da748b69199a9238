/*
 * Carries a native status code in m_errCode, with a message built from the failing function's name
 * and the library's error text, looked up with or without a context.
 */
using System;

namespace PemHeartCSharp
{
	public class PemException : System.ApplicationException
	{
		public int m_errCode=0;
		
		internal PemException( int errCode, string funcName) : base("Błąd wywołania funkcji: "+funcName+"(): "+PemUtil.pemErrorText(IntPtr.Zero, errCode))
		{
			m_errCode=errCode;
		}

		internal PemException( IntPtr pemCtx, int errCode, string funcName) : base("Błąd wywołania funkcji: "+funcName+"(): "+PemUtil.pemErrorText(pemCtx, errCode))
		{
			m_errCode=errCode;
		}

		/// <summary>
		/// Used for checks made in managed code; m_errCode stays 0.
		/// </summary>
		internal PemException(string errTxt) : base(errTxt)
		{
		}
	}
}
