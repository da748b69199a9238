/*
 * Static helpers over the native library that turn an error code into readable text, release
 * buffers handed out by native calls, and create a local database, raising any status above
 * PEM_LAST_WARN as a PemException.
 */
namespace PemHeartCSharp;

using System;
using System.Runtime.InteropServices;

public class PemUtil
{
    internal static string pemErrorText(IntPtr pemCtx, int errCode)
    {
        IntPtr ptrMsg = PemImports.pemErrorText(pemCtx, errCode);
        // A null pointer means the library has no text for this code, so a fixed fallback message
        // is returned instead of reading memory.
        if (ptrMsg == IntPtr.Zero)
        {
            return "Nieznany kod błędu";
        }
        return Marshal.PtrToStringAnsi(ptrMsg);
    }

    internal static void pemDeleteBuffer(IntPtr buff, int len)
    {
        int status = PemImports.pemDeleteBuffer(buff, len);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemDeleteBuffer");
        }
    }

    /// <summary>
    /// pemCreateDB - utwórz bazę danych w podkatalogu 
    /// procedura PemCreateLocalDatabase z PEMheart.
    /// </summary>
    /// <param name="dir"> nazwa podkatalogu do utworzenia bazy danych</param>
    public static void pemCreateDB(string dir)
    {
        int status = PemImports.pemCreateDB(dir);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemCreateDB");
        }
    }
}
