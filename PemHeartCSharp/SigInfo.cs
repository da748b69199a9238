/*
 * Wraps a native signature-info handle and reads a signature's status, the signer's name, the
 * signer's certificate and its time-stamp count. Each method makes one native call with the handle
 * and throws PemException when the returned code exceeds PEM_LAST_WARN. Otherwise it converts the
 * out values into managed types. The certificate it returns is marked as not owned, so deleting it
 * only clears the wrapper's pointer and leaves the native object in place.
 */
using System;
namespace PemHeartCSharp
{
    /// <summary>
    /// Informacja związana z podpisanym komunikatem
    /// </summary>
    public class SigInfo
    {
        private IntPtr sigInfoPtr;

        internal IntPtr SigInfoPtr
        {
            get { return sigInfoPtr; }
        }

        internal SigInfo(IntPtr ptr)
        {
            this.sigInfoPtr = ptr;
        }


        /// <summary>
        /// Zwraca informację na temat ważnosci podpisu elektronicznego
        /// </summary>
        /// <param name="status">Stan podpisu</param>
        /// <param name="qual">Kwalifolowany podpis lub nie</param>
        /// <param name="reason">Przyczyna nie kwalifikowania</param>
        /// 
        public void pemSignatureStatus(out PemConstants.VerifyStatus status, out PemConstants.QualInfo qual, out PemConstants.VerifyFailReason reason)
        {
            int sta = 0, que = 0, res = 0;
            int retCode = PemImports.pemSignatureStatus(sigInfoPtr, out sta, out que, out res);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemSignatureStatus");
            }
            // The raw integers are cast to the enums with no range check, so an unknown code
            // becomes an unnamed enum value rather than an error. The out parameters are assigned
            // only after the native call reports success.
            status = (PemConstants.VerifyStatus) sta;
            qual = (PemConstants.QualInfo)que;
            reason = (PemConstants.VerifyFailReason) res;
        }
        /// <summary>
        /// Zwraca wyróżniacz (atrybuty) podmiotu, który wstawił podpis.
        /// </summary>
        public DistinguishedName pemGetSenderDN()
        {
            IntPtr ptrOutDn;
            int retCode = PemImports.pemGetSenderDN(sigInfoPtr, out ptrOutDn);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemGetSenderDN");
            }
            return new DistinguishedName(ptrOutDn, false);
        }

        /// <summary>
        /// Podpisujący certyfikat
        /// </summary>
        public SignedCertificate pemGetSenderCertificate()
        {
            IntPtr ptrOutCrt;
            int retCode = PemImports.pemGetSenderCertificate(sigInfoPtr, out ptrOutCrt);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemGetSenderCertificate");
            }
            // Passing false marks the certificate as borrowed, so its pemDeleteCertificate just
            // forgets the pointer instead of handing it to pemDeleteObject.
            return new SignedCertificate(ptrOutCrt, false);
        }
        /// <summary>
        /// Liczba sygnatur czasowy utrwalonych podczas podpisywania
        /// </summary>
        public int pemGetSignatureTimeStampCount()
        {
            int count = 0;
            int retCode = PemImports.pemGetSignatureTimeStampCount(sigInfoPtr, out count);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemGetSignatureTimeStampCount");
            }
            return count;
        }
    }
}
