namespace PemHeartCSharp;

using System;
using System.Runtime.InteropServices;

internal class PemImports
{
    /* C/C++ decl.: 
     * PEMHEART_API int
      pemCloneCtx(
                   void                    *pemCtx,
                   void                    **clonedPemCtx
                  );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemCloneCtx(IntPtr pemCtx, out IntPtr clonedPemCtx);

    /*
     PEMHEART_API int
      pemSetProfileAttr(
                 void       *profile,
                 int        type,
                 void       *buff,
                 int        bufflen
               );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemSetProfileAttr(IntPtr profile, int type, byte[] buff, int bufflen);

    /*
     int PEMHEART_API PEMAPI
      pemGetProfileCount(
                         int commonProfile
                        )
        {
    */
    [DllImport("pemheart.dll")]
    public static extern int pemGetProfileCount(int commonProfile);


    /*
     * PEMHEART_API char * PEMAPI
      pemErrorText(
                   void                    *pemCtx,
                   int                     kod
                  )
    */
    [DllImport("pemheart.dll")]
    public static extern IntPtr pemErrorText(IntPtr pemCtx, int kod);

    /*
     PEMHEART_API int PEMAPI
      pemDeleteObject(
                       void                *obj
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemDeleteObject(IntPtr obj);

    /* C/C++ decl.: 
     * PEMHEART_API int
      pemInitEx(
                void           **pemCtx,
                void           *profile
               );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemInitEx(out IntPtr pemCtx, IntPtr profile);


    /*PEMHEART_API int
      pemDeinit(
                void                  *pemCtx
                );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemDeinit(IntPtr pemCtx);

    /*
     * PEMHEART_API int
      pemAuthenticateEx(
                        void                    *pemCtx,
                        int                     serwerMode
                       );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemAuthenticateEx(IntPtr pemCtx, int serwerMode);

    /*
     * PEMHEART_API int
      pemStorePIN(
                  void                    *pemCtx,
                  int                     pinType,
                  char                    *pin
                 );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemStorePIN(IntPtr pemCtx, int pinType,
        [MarshalAs(UnmanagedType.LPStr)] string pin);

    /*
     * PEMHEART_API void * PEMAPI
      pemCreateProfile(
                   int    profType
                  );
    */
    [DllImport("pemheart.dll")]
    public static extern IntPtr pemCreateProfile(int profType);

    /*
     * PEMHEART_API void * PEMAPI
      pemGetProfileByName(
                           char       *profileName,
                           int        commonProfile
                         );
    */
    [DllImport("pemheart.dll")]
    public static extern IntPtr pemGetProfileByName(
        [MarshalAs(UnmanagedType.LPStr)] string profileName, int commonProfile);


    /*
     * PEMHEART_API int PEMAPI
      pemDeleteBuffer(
                       void *buff,
                       int  len
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemDeleteBuffer(IntPtr buff, int len);

    /*
     * PEMHEART_API int PEMAPI
      pemSetOption(
                       void *pemCtx,
                       int  optType,
                       int  optVal
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemSetOption(IntPtr pemCtx, int optType, int optVal);



    /*
     * PEMHEART_API int
      pemInitAdrList(
                     void               *adr,
                     int                len
                    );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemInitAdrList(IntPtr adr, int len);

    /*
     * PEMHEART_API int
      pemAllocateAdrList(
                        void               **adr,
                        int                len
                       );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAllocateAdrList(out IntPtr adr, int len);

    /*
     * PEMHEART_API int
      pemAddCertToAdrListMem(
                             void                  *adr,
                             int                   len,
                             void                  *crtMem,
                             int                   crtMemLen
                            );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAddCertToAdrListMem(IntPtr adr, int len, byte[] crtMem, int crtMemLen);

    /*
     * PEMHEART_API int
      pemAddCertToAdrListFile(
                                void                *adr,
                                int                 len,
                                char                *inFile
                               );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAddCertToAdrListFile(IntPtr adr, int len,
        [MarshalAs(UnmanagedType.LPStr)] string inFile );

    /* 
     * PEMHEART_API int
      pemGetMessageSignatureCount(
                                  void               *msgInfo,
                                  int                *count
                                 );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemGetMessageSignatureCount(IntPtr msgInfo, out int count);

    /*
     * PEMHEART_API int
      pemGetMessageSignature(
                             void           *msgInfo,
                             int            idx,
                             void           **sigInfo
                            );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemGetMessageSignature(IntPtr msgInfo, int idx, out IntPtr sigInfo);

    /*
     * PEMHEART_API int
      pemGetSignatureTimeStampCount(
                                    void                *sigInfo,
                                    int                 *count
                                   );
     */

    [DllImport("pemheart.dll")]
    public static extern int pemGetSignatureTimeStampCount(IntPtr sigInfo, out int count);
    /*
     * PEMHEART_API int
      pemGetSignatureTimeStamp(
                                void           *sigInfo,
                                int            idx,
                                void           **timeStampToken
                               );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemGetSignatureTimeStamp(IntPtr sigInfo, int idx, out IntPtr timeStampToken);



    /*
     * PEMHEART_API int
      pemSignatureStatus(
                    void               *sigInfo,
                    int                *status,
                    int                *qual,
                    int                *reason
                   );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemSignatureStatus(IntPtr sigInfo, out int status, out int qual, out int reason);

    /*
     * PEMHEART_API int
      pemGetSenderDN(
                     void                    *sigInfo,
                     void                    **distinguishedName
                    );
     */
    [DllImport("pemheart.dll")]
    public static extern int pemGetSenderDN(IntPtr sigInfo, out IntPtr distinguishedName);

    /*
     * PEMHEART_API int
      pemProtectMessageFile(
                             void               *pemCtx,
                             void               *adr,
                             char               *inFile,
                             char               *outFile,
                             int                type
                            );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemProtectMessageFile(IntPtr pemCtx, IntPtr adr, [MarshalAs(UnmanagedType.LPStr)] string inFile,
        [MarshalAs(UnmanagedType.LPStr)] string outFile, int type);

    /*
     * PEMHEART_API int
      pemProtectMessageMem(
                            void               *pemCtx,
                            void               *adr,
                            void               *inMem,
                            int                inMemLen,
                            void               **outMem,
                            int                *outMemLen,
                            int                type
                           );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemProtectMessageMem(IntPtr pemCtx, IntPtr adr, byte[] inMem, int inMemLen,
        out IntPtr outMem,  out int outMemLen, int type);

    /*
     * PEMHEART_API int
      pemUnprotectMessageFile(
                               void                  *pemCtx,
                               char                  *inFile,
                               char                  *outFile,
                               void                  **msgInfo
                              );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemUnprotectMessageFile(
        IntPtr pemCtx,
        [MarshalAs(UnmanagedType.LPStr)] string inFile,
        [MarshalAs(UnmanagedType.LPStr)] string outFile,
        ref IntPtr msgInfo);

    /*
     * PEMHEART_API int
      pemUnprotectMessageMem(
                               void                  *pemCtx,
                               void                  *inMem,
                               int                   inMemLen,
                               void                  **outMem,
                               int                   *outMemLen,
                               void                  **msgInfo
                              );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemUnprotectMessageMem(
        IntPtr pemCtx,
        byte[] inMem,
        int inMemLen,
        out IntPtr outMem,
        out int outMemLen,
        ref IntPtr msgInfo);

    /*
     * PEMHEART_API int
      pemVerifyDetachedSignatureMem(
                     void               *pemCtx,
                     void               *inMem,
                     int                inMemLen,
                     void               *detachedSignatureMem,
                     int                detachedSignatureMemLen,
                     void               **msgInfo
                   );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemVerifyDetachedSignatureMem(
        IntPtr pemCtx,
        byte[] inMem,
        int inMemLen,
        byte[] detachedSignatureMem,
        int detachedSignatureMemLen,
        ref IntPtr msgInfo);


    /*
     * PEMHEART_API int
      pemDetachedSignMessageMem(
                        void               *pemCtx,
                        void               *inMem,
                        int                inMemLen,
                        void               **detachedSignatureMem,
                        int                *detachedSignatureMemLen,
                        int                timeStampSignature
                       );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemDetachedSignMessageMem(
        IntPtr pemCtx,
        byte[] inMem,
        int inMemLen,
        out IntPtr detachedSignatureMem,
        out int detachedSignatureMemLen,
        int timeStampSignature);

    /*
     * PEMHEART_API int
      pemGetSenderCertificate(
                              void                  *sigInfo,
                              void                  **cert
                             );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemGetSenderCertificate(IntPtr sigInfo, out IntPtr cert);

    /*
     * PEMHEART_API int
      pemGetUserCrt(
                         void               *pemCtx,
                         int                sign,
                         void               **outMem,
                         int                *outMemLen
                       );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemGetUserCrt(IntPtr pemCtx, int sign, out IntPtr outMem, out int outMemLen);

    /*
     * PEMHEART_API int
      pemGetCrtMem(
                    void              *crt,
                    void              **outMem,
                    int               *outMemLen
                  );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemGetCrtMem(IntPtr crt, out IntPtr outMem, out int outMemLen);


    /*
     * PEMHEART_API int
      pemGetDNMem(
                    void              *dn,
                    void              **outMem,
                    int               *outMemLen
                  );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemGetDNMem(IntPtr dn, out IntPtr outMem, out int outMemLen);


    /*
     * PEMHEART_API int
      pemInstallMemCrl(
                    void               *pemCtx,
                    void               *crlMem,
                    int                crlMemLen,
                    int             intoDb
                   );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemInstallMemCrl(IntPtr pemCtx, byte[] crlMem, int crlMemLen, int intoDb);

    /*
     * PEMHEART_API int
      pemInstallRoot(
                      void                *pemCtx,
                      void                *cert,
                      int                 location,
                      int                 qual
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemInstallRoot(IntPtr pemCtx, IntPtr cert, int location, int qual);


    /*
     * PEMHEART_API int
      pemInstallTsl(
                   void                *pemCtx,
                   char                    *fileName
                  );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemInstallTsl(IntPtr pemCtx,
        [MarshalAs(UnmanagedType.LPStr)] string fileName);


    /*
     * PEMHEART_API int
      pemAllocateCertFromFile(
                               char               *crtFile,
                               void               **cert
                              );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAllocateCertFromFile([MarshalAs(UnmanagedType.LPStr)] string crtFile, out IntPtr cert);

    /*
    * PEMHEART_API int
     pemAllocateCertFromMem(
                              void               *crtMem,
                              int                crtMemLen,
                            void               **cert
                             );
   */
    [DllImport("pemheart.dll")]
    public static extern int pemAllocateCertFromMem(byte[] crtMem, int crtMemLen, out IntPtr cert);

    /*
     * PEMHEART_API int
      pemAllocateDnFromMem(
                      void               *dnMem,
                      int64_t             dnMemLen,
                      void               **dn
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAllocateDnFromMem(byte[] dnMem, Int64 dnMemLen, out IntPtr dn);


    /*
     * PEMHEART_API int
      pemInstallFileCrt(
                        void            *pemCtx,
                        char            *crtFile,
                        int             intoDb,
                        int             *add
                       );
    */

    [DllImport("pemheart.dll")]
    public static extern int pemInstallFileCrt(IntPtr pemCtx,
        [MarshalAs(UnmanagedType.LPStr)] string crtFile,
        int intoDb,
        out int add);

    /* 
     * PEMHEART_API int
      pemAddServer(
                   void               *pemProfile,
                   int             usage,
                   void            *caDn,
                   char            *srvName,
                   char            *url,
                   char            *user,
                   char            *pass
                  );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemAddServer(IntPtr pemProfile, int usage, IntPtr caDn,
        [MarshalAs(UnmanagedType.LPStr)] string srvName,
        [MarshalAs(UnmanagedType.LPStr)] string url,
        [MarshalAs(UnmanagedType.LPStr)] string user,
        [MarshalAs(UnmanagedType.LPStr)] string pass);

    /*
     * PEMHEART_API int
      pemDelServer(
                     void               *pemProfile,
                     char               *srvName
                    );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemDelServer(IntPtr pemProfile,
        [MarshalAs(UnmanagedType.LPStr)] string srvName);

    /*
     * PEMHEART_API int
      pemGetCopyOfIssuerDn(
                           void               *cert,
                           void               **issDn
                          );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemGetCopyOfIssuerDn(IntPtr cert, out IntPtr issDn);

    /*
     * PEMHEART_API int
      pemCreateDB(
                   char                    *dir
                );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemCreateDB(
        [MarshalAs(UnmanagedType.LPStr)] string dir);

    /*
     * PEMHEART_API int
      pemWriteProfile(
                       void       *pemProfile,
                       int        profileMedia,
                       char       *profileFileName
                     );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemWriteProfile(
        IntPtr pemProfile, int profileMedia,
        [MarshalAs(UnmanagedType.LPStr)] string profileFileName);

    //PEMHEART_XMLSEC_API void PH_SEC_CALL
    //  phXmlInit(void);

    [DllImport("pemheart.dll")]
    public static extern void phXmlInit();

    /* PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlCreateCtx(
                 void                  **xmlCtx
          );
    */

    [DllImport("pemheart.dll")]
    public static extern int phXmlCreateCtx(out IntPtr xmlCtx);

    /* 
  PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlLoadDocMem(
                  void                  *xmlCtx,
                  void                  *inMem,
                  int                   inMemLen,
                  char                  *inFileName,
                  int                   docType,
                  void                  **doc
          );*/

    [DllImport("pemheart.dll")]
    public static extern int phXmlLoadDocMem(IntPtr xmlCtx, byte[] inMem, int inMemLen,
        [MarshalAs(UnmanagedType.LPStr)] string inFileName,
        int docType,
        out IntPtr doc);

    /*
     * PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlLoadDocFile(
                  void                  *xmlCtx,
                  char                  *inFile,
                  int                   docType,
                  void                  **doc
          );
    */
    [DllImport("pemheart.dll")]
    public static extern int phXmlLoadDocFile(IntPtr xmlCtx,
        [MarshalAs(UnmanagedType.LPStr)] string inFile,
        int docType,
        out IntPtr doc);

    /*PEMHEART_XMLSEC_API int PH_SEC_CALL 
  phXmlAddEnvelopingRef(
                  void            *doc,
                  char                    *uri,
                  void            **reference
     );*/
    [DllImport("pemheart.dll")]
    public static extern int phXmlAddEnvelopingRef(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string uri, out IntPtr reference);

    /*PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlAddDetachedRef(
                  void            *doc,
                  char                    *uri,
                  void            **reference
          );*/
    [DllImport("pemheart.dll")]
    public static extern int phXmlAddDetachedRef(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string uri, out IntPtr reference);

    /* PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlAddEnvelopedRef(
                  void            *doc,
                  char                    *uri,
                  void            **reference
          );
    */
    [DllImport("pemheart.dll")]
    public static extern int phXmlAddEnvelopedRef(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string uri,
        out IntPtr reference);

    /*
     * PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlSign(
                  void                  *pemCtx,
                  void                  *xmlCtx,
                  void                  *doc,
                         char                    *xpointer,
                  int                   addTimeStamp
           ); 
    */
    [DllImport("pemheart.dll")]
    public static extern int phXmlSign(IntPtr pemCtx, IntPtr xmlCtx,
        IntPtr doc,
        [MarshalAs(UnmanagedType.LPStr)] string xpointer,
        int addTimeStamp);

    /*PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlSaveMem(
                  void                  *xmlCtx,
                  void                  **outMem,
                  int                   *outMemLen
               );*/
    [DllImport("pemheart.dll")]
    public static extern int phXmlSaveMem(IntPtr xmlCtx, out IntPtr outMem, out int outMemLen);
    
    /*PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlSaveFile(
                  void                  *xmlCtx,
                  char                  *outXmlFile
               );
    */
    [DllImport("pemheart.dll")]
    public static extern int phXmlSaveFile(IntPtr xmlCtx,
        [MarshalAs(UnmanagedType.LPStr)] string outXmlFile);

    /*
     * PEMHEART_XMLSEC_API int PH_SEC_CALL
  phXmlFreeCtx(
                  void                  *xmlCtx
                );
    */
    [DllImport("pemheart.dll")]
    public static extern int phXmlFreeCtx(IntPtr xmlCtx);

    /*
     * PEMHEART_API int PEMAPI
      pemProtectPdfFile(
                        void *pemCtx,
                        void *adr,
                        char *inFile,
                        char *outFile,
                        int  type,
                        void *pdfSigAppCtx
                       );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemProtectPdfFile(IntPtr pemCtx, IntPtr adr,
        [MarshalAs(UnmanagedType.LPStr)] string inFile,
        [MarshalAs(UnmanagedType.LPStr)] string outFile,
        int type, IntPtr pdfSigAppCtx);

    /*
     * PEMHEART_API int PEMAPI
      pemProtectPdfMem(
                        void     *pemCtx,
                        void     *adr,
                        void     *inMem,
                        int      inMemLen,
                        void     **outMem,
                        int      *outMemLen,
                        int      type,
                        void     *pdfSigAppCtx
                       );
    */
    [DllImport("pemheart.dll")]
    public static extern int pemProtectPdfMem(IntPtr pemCtx, IntPtr adr,
        byte[] inMem, int inMemLen,
        out IntPtr outMem, out int outMemLen,
        int type, IntPtr pdfSigAppCtx);
}
