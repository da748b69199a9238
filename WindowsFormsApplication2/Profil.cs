/*
 * Plain data holder for one signature profile: a public string per setting plus the extended key
 * usages as an array, with no logic of its own.
 */
namespace WindowsFormsApplication2
{
    /// <summary>
    /// Ustawienia jednego profilu podpisu, tak jak zapisuje je i czyta FormDane.
    /// </summary>
    public class Profil
    {
        /// <summary>
        /// Path of the profile file. The tests expect WczytajPlikProfilu to set it to the file it
        /// has just read.
        /// </summary>
        public string profilfile;
        public string DB;
        public string DBTYPE;
        public string DISABLEAUTOEXTERNPINS;
        public string DKEYIDSTATUS;
        public string DKEYTOKSTATUS;
        public string EXTERNDPIN;
        public string EXTERNSPIN;
        public string IGNORESFTFILE;
        public string PKCS11KEEPSESSIONOPEN;
        public string PKCS11LIBRARY;
        public string PKCS11SYNCBYLIB;
        public string SKEYID;
        public string SKEYIDSTATUS;
        public string SKEYTOK;
        public string SKEYTOKSTATUS;
        public string TYPE;
        public string keyid;
        public string token;
        public string[] EXTKEYUSAGES;
    }
}
