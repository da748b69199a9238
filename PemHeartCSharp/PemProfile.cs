namespace PemHeartCSharp;

using System;
using System.Text;

/// <summary>
/// Profil z iktualnymi danymi na temat lokalnego serwera certyfikatów
/// </summary>
public class PemProfile
{
    /// <summary>
    /// Native profile handle. IntPtr.Zero means none, or already released by pemDeleteProfile.
    /// </summary>
    private IntPtr pemProfilePtr;

    internal IntPtr PemProfilePtr
    {
        get { return pemProfilePtr; }
    }

    /// <summary> 
    ///pemCreateProfile  - Alokacja obiektu opisującego konfigurację
    ///usługi PEMheart
    /// </summary>
    ///<returns>
    /// Obiekt reprezentujący -- Profile object
    /// </returns>
    /// <param name="profType"> typ profilu pem2::ph::ml::ProfileType &lt; Private Pem profile with user certificates or public Pem profile without user keys &gt;--  typ profilu POFILE_PEM lub PROFILE_PEM_PUB.
    /// </param>
    public static PemProfile pemCreateProfile(PemConstants.ProfileType profType)
    {
        // The native call returns a pointer, not a status, so a null handle is the only failure
        // signal. EPEM_API_INV_PAR is passed to PemException here.
        IntPtr ptr = PemImports.pemCreateProfile((int) profType);
        if (ptr == IntPtr.Zero)
        {
            throw new PemException((int)PemConstants.PemError.EPEM_API_INV_PAR, "pemCreateProfile");
        }

        return new PemProfile(ptr);
    }


    /* PEMHEART_API void * PEMAPI
      pemGetProfileByName(
                           char       *profileName,
                           int        commonProfile
                         );
    */
    /// <summary>
    /// pemGetProfileByName - zwraca profil zarejestowany w manadżerze na podstawie nazwy
    /// </summary>
    /// <param name="name"> nazwa profilu (sekcja w konfiguracji systemu operacyjnego</param>
    /// <param name="commonProfile">1 - Profil PKI w bazie danych manadżera profili manageru,
    ///   0 - lokalny profil PKI, -1 - oba typy profilu, 
    ///  gdy typ PemConstants.COMMON_PROFILE ma wartość 1
    /// </param>
    /// <returns>
    /// NULL - nie znaleziono profilu
    ///  wskaźnik na profil PKI
    /// <returns>
    public static PemProfile pemGetProfileByName(string name, int commonProfile)
    {
        // Not found is reported as null rather than an exception, so callers must check the
        // result.
        IntPtr ptr = PemImports.pemGetProfileByName(name, commonProfile);
        if (ptr == IntPtr.Zero)
        {
            return null;
        }
        return new PemProfile(ptr);
    }

    /// <summary>
    /// pemGetProfileCount - Funkcja zwraca liczbę wszystkich zarejestrowanych profili w systemie operacyjnym 
    /// </summary>
    /// <param name="commonProfile"> 1 - Profil PKI w bazie danych manadżera profili manageru,
    ///   0 - lokalny profil PKI, -1 - oba typy profilu, 
    /// </param>
    /// <returns>
    /// Liczba profiili 
    ///<returns>
    public static  int pemGetProfileCount(int commonProfile)
    {
        return PemImports.pemGetProfileCount(commonProfile);
    }

    internal PemProfile(IntPtr ptr)
    {
        this.pemProfilePtr = ptr;
    }

    public void pemDeleteProfile()
    {
        // Repeated calls are no-ops once the handle has been cleared.
        if (this.pemProfilePtr == IntPtr.Zero)
        {
            return;
        }

        int status = PemImports.pemDeleteObject(this.pemProfilePtr);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemDeleteProfile");
        }
        // The handle is cleared only after a successful delete. If the delete throws, the pointer
        // is kept and a later call retries it.
        this.pemProfilePtr = IntPtr.Zero;
    }

    /// <summary>
    /// pemInitEx - Inicjalizacja systemu PEMHEART
    /// </summary>
    /// <returns>Bezpośrednia inicjalizacja inicjalizacja - wykonuje funkcja pemInit
    /// </returns>
    public PemHeart pemInitEx()
    {
        IntPtr  ptr = IntPtr.Zero;
        // On success the new session does not take ownership of this profile, and pemDeleteProfile
        // is still a separate call.
        int status = PemImports.pemInitEx(out ptr, pemProfilePtr);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemInitEx");
        }
        return new PemHeart(ptr);
    }

    /// <summary>
    /// Ustawia pole w profilu
    /// </summary>
    /// <param name="type">Identyfikator pola </param>
    /// <param name="value">Wartość</param>
    public void pemSetProfileAttr(PemConstants.ProfileAttr type, string value)
    {
        // The string is sent as UTF-8 bytes with an explicit length, so no terminating zero is
        // appended. A null value throws from Encoding.GetBytes before any native call.
        byte[] valueBuff = Encoding.UTF8.GetBytes(value);
        int status = PemImports.pemSetProfileAttr(this.pemProfilePtr, (int) type, valueBuff, valueBuff.Length);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemSetProfileAttr");
        }
    }

    /// <summary>
    /// Ustawia pole w profilu
    /// </summary>
    /// <param name="type">Identyfikator pola </param>
    public void pemSetProfileAttr(PemConstants.ProfileAttr type)
    {
        // Passes a null buffer with length 0 to set the attribute without a value.
        int status = PemImports.pemSetProfileAttr(this.pemProfilePtr, (int) type, null, 0);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemSetProfileAttr");
        }
    }

    /// <summary>
    /// Ustawia pole w profilu
    /// </summary>
    /// <param name="type">Identyfikator pola </param>
    /// <param name="value">Wartość</param>
    public void pemSetProfileAttr(PemConstants.ProfileAttr type, byte[] value)
    {
        int status = 0;
        // A null array is sent as a null buffer with length 0, the same as the value-less
        // overload.
        if (value == null)
        {
            status = PemImports.pemSetProfileAttr(this.pemProfilePtr, (int) type, null, 0);
        }
        else
        {
            status = PemImports.pemSetProfileAttr(this.pemProfilePtr, (int) type, value, value.Length);
        }

        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemSetProfileAttr");
        }
    }

    /// <summary>
    /// Dodaje LDAP w profilu
    /// </summary>
    /// <param name="srvUsage">Korzystanie z serwera CRL (PEM_LDAP_SR), archiwum certyfikatów (PEM_LDAP_AR) </param>
    /// <param name="caCrt">Cerrtyfikat urzędu certyfikującego (null - wszystkie) </param>
    /// <param name="srvName">Nazwa serwera</param>
    /// <param name="srvUrl">URL serwera</param>
    /// <param name="srvUser">Login w serwerze</param>
    /// <param name="srvPass">Hasło w serwerze</param>
    public void pemAddSrv(PemConstants.ServerUsage srvUsage,  SignedCertificate caCrt, string srvName, string srvUrl, string srvUser, string srvPass)
    {
        IntPtr cdnPtr = IntPtr.Zero;
        int status = 0;
        // With no CA certificate, cdnPtr stays IntPtr.Zero and the server is added for all CAs.
        if (caCrt != null)
        {
            cdnPtr = DistinguishedName.getDistinguishedName(SignedCertificate.getX509Certificate(caCrt).SubjectName).DnPtr;
        }

        status = PemImports.pemAddServer(this.pemProfilePtr, (int) srvUsage, cdnPtr, srvName, srvUrl, srvUser, srvPass);
        if (caCrt != null)
        {
            // The CA's DN copy is released whether or not pemAddServer succeeded. The release
            // status is ignored, so the pemAddServer status below is what gets reported.
            PemImports.pemDeleteObject(cdnPtr);
        }
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "pemAddServer");
        }

    }
}
