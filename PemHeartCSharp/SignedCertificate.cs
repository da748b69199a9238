/*
 * Wraps a native certificate handle and converts between it and the .NET X509Certificate2 type.
 * Certificates built from bytes here are marked as owned, so pemDeleteCertificate frees them
 * through pemDeleteObject. Wrappers made with the internal constructor and false are only detached
 * when deleted. Reading the encoded bytes goes through pemGetCrtMem, which copies a native buffer
 * into a managed array and then releases that buffer.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace PemHeartCSharp
{
    /// <summary>
    /// Certyfikat
    /// </summary>
    public class SignedCertificate
    {

        /// <summary>
        /// This is true only when this object must release the native certificate itself.
        /// </summary>
        private Boolean freeCert = false;
        private IntPtr crtPtr;

        internal IntPtr CrtPtr
        {
            get { return crtPtr; }
        }

        public static X509Certificate2 getX509Certificate(SignedCertificate sc) {
            return new X509Certificate2(sc.pemGetCrtMem()); 
        }

        public static SignedCertificate getSignedCertificate(X509Certificate2 crt) {
            // GetRawCertData supplies the encoded certificate bytes, which pemAllocateCertFromMem
            // parses into a new native object owned by the returned wrapper.
            byte[] rawCertData = crt.GetRawCertData();
            IntPtr ptrCrt = IntPtr.Zero;
            int retCode = PemImports.pemAllocateCertFromMem(rawCertData, rawCertData.Length, out ptrCrt);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemAllocateCertFromMem");
            }
            else return new SignedCertificate(ptrCrt, true);
        }

        internal SignedCertificate(IntPtr ptr, Boolean free)
        {
            this.crtPtr = ptr;
            this.freeCert = free;
        }

        ///<summary>
        ///<param name="crtMem">Certyfikat w pamieci - tablica bajtów.</param>
        ///</summary>

        public SignedCertificate(byte[] crtMem)
        {
            // The native call writes the handle straight into the field. If it fails, the
            // constructor throws and freeCert keeps its false default.
            int retCode = PemImports.pemAllocateCertFromMem(crtMem, crtMem.Length, out this.crtPtr);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemAllocateCertFromMem");
            }
            this.freeCert = true;
        }



        /// <summary>
        ///pemFreeCertificate - Zwalnia pamięć zajmowaną przez obiekt typu pem2::ph::ml::PemCert
        /// Jeżeli obiekt jest używany przez ten obiekt to jest zwalniany później w funkcji pemDeinit.
        /// 
        /// </summary>
        public void pemDeleteCertificate()
        {
            if (this.crtPtr == IntPtr.Zero)
            {
                return;
            }
            // A borrowed handle belongs to another native object, so it is only cleared here and
            // never deleted.
            if (!this.freeCert)
            {
                this.crtPtr = IntPtr.Zero;
                return;
            }
            int retCode = PemImports.pemDeleteObject(this.crtPtr);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemDeleteCertificate");
            }
            // Clearing the pointer makes a second call return early instead of deleting the object
            // twice.
            this.crtPtr = IntPtr.Zero;
        }

        /// <summary>
        /// Zwraca certyfikat, które zostało wpisane na listę odwołań
        /// <returns>
        /// Certyfikat
        /// </returns>
        /// </summary>
        public byte[] pemGetCrtMem()
        {
            IntPtr ptrOutMem;
            int outMemLen;
            int retCode = PemImports.pemGetCrtMem(crtPtr, out ptrOutMem, out outMemLen);
            if (retCode > (int)PemConstants.PemError.PEM_LAST_WARN)
            {
                throw new PemException(retCode, "pemGetCrtMem");
            }
            byte[] bytes = new byte[outMemLen];
            Marshal.Copy(ptrOutMem, bytes, 0, outMemLen);
            // The copy must finish before the native buffer is released, because Marshal.Copy
            // reads from that buffer.
            PemUtil.pemDeleteBuffer(ptrOutMem, outMemLen);

            return bytes;
        }

    }
}
