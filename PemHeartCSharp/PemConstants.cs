/*
 * Groups the numeric codes passed to and returned by the native library as nested enums. Some are
 * bit flags meant to be combined with OR; others are plain sequential codes.
 */
namespace PemHeartCSharp
{
	public class PemConstants
	{
		public enum ProfileAttr
		{
			PEMPROFILE_ATTR_NAME=0,
			PEMPROFILE_ATTR_DB_DIR=2,
			PEMPROFILE_ATTR_PKCS11_LIB=3,
			PEMPROFILE_ATTR_SKEY_TOK_LAB=5,
			/// <summary>
			/// Equals PEMPROFILE_ATTR_SKEY_TOK_LAB (5) OR'd with 0x4000; the DEFAULT_VALUE variant
			/// uses 0x8000, and the DKEY variants follow the same pattern on 6.
			/// </summary>
			PEMPROFILE_ATTR_SKEY_TOK_LAB_NO_VALUE=0x4005,
			PEMPROFILE_ATTR_SKEY_TOK_LAB_DEFAULT_VALUE=0x8005,
			PEMPROFILE_ATTR_DKEY_TOK_LAB=6,
			PEMPROFILE_ATTR_DKEY_TOK_LAB_NO_VALUE=0x4006,
			PEMPROFILE_ATTR_DKEY_TOK_LAB_DEFAULT_VALUE=0x8006,
			PEMPROFILE_ATTR_PKCS12_FILE=9,
			PEMPROFILE_ATTR_DB_TYPE=17,
		}
		public enum PinInfo
		{
			
			/// <summary>
			/// Bit flags that can be combined, e.g. PIN_INFO_INIT|PIN_INFO_PROTECT gives 3.
			/// </summary>
			PIN_INFO_INIT=0x00000001,
			PIN_INFO_PROTECT=0x00000002,
			PIN_INFO_UNPROTECT=0x00000004
		}
		public enum QualInfo
		{
			SGN_QUALIFIED_UNKNOWN=1,
			SGN_QUALIFIED,
			SGN_NOT_QUALIFIED
		}
		public enum VerifyFailReason
		{
			NWE_B_C=1,
			NWE_B_SC,
			NPO_MAT=3,
			NPO_FMT,
			NPO_DIG,
			NPO_C_UN,
			NPO_C_PTERM,
			NPO_C_POL,
			NPE_B_CRL=9,
			NPE_P_CRL,
			NPE_A_CRL,
			NPE_B_ARL,
			NPE_P_ARL,
			NPE_A_ARL,
			NPE_CS_ZAW,
			/// <summary>
			/// Members without explicit values count up from the previous one, so NPE_CS_ZAW is 15.
			/// No member has 16, and NPO_P_VER, though listed last, is 17.
			/// </summary>
			NWE_CANNOT_GET_CRITICAL_CRL	=18,
			NWE_CANNOT_GET_CRITICAL_ARL	=19,
			NWE_VER_ARCH_T              =20,
            NWE_SGN_FMT                 =21,
			NPO_P_VER			        =17,
		}
		public enum VerifyStatus
		{
			SGN_NOT_VER=1,
			SGN_INV,
			SGN_PART_OK,
			SGN_OK
		}
	
		public enum PemError
		{
			PEM_OK=0,
			/// <summary>
			/// Every wrapper treats a status up to this value as success or warning and throws only
			/// above it, so 10 passes while 20 throws.
			/// </summary>
			PEM_LAST_WARN=10,
			EPEM_API_INV_PAR=20,
			EPEM_INV_PEM_MSG=89
		}

		public enum ServerUsage
		{
			CRT_SERVER=1,
			CRL_SERVER,
			DAT_SERVER,
			OCSP_SERVER,
			ARCH_SERVER,
		}
		public enum PinType
		{
			PEMPIN_SGN=1,
			PEMPIN_DEC=2,
			PEMPIN_UNI=4
		}
		public enum ProfileMedia
		{
		    PROF_MEDIA_CURRENT_USER=0,
		    PROF_MEDIA_LOCAL_MACHINE,
		    PROF_MEDIA_FILE
		}
		public enum ProfileType
		{
			PEMPROFILE_DISK=1,
			PEMPROFILE_PKCS11=5,
			PEMPROFILE_MEMORY=7
		}
		public enum WorkMode
		{
			/// <summary>
			/// Flags OR'd together by PemHeart: signing with a timestamp and encryption gives
			/// 2|0x40|1 = 0x43.
			/// </summary>
			MSG_ENCRYPT=1,
			MSG_SIGN=0x00000002,
			MSG_ADD_TIME_STAMP=0x00000040
		}
		public enum XmlDocType
		{
			XmlObject	=0,	/* Dokument XML ogólny - wszystko oprócz par. 6 */
			BinObject	=1, /* Dokument XML binarny - z par. 6 i bez par. 1, 2 i 3(*) */
			AutoObject	=2  /* XML obiektu okreslany automatycznie przez certygikat podpisujacego */
		}
		public PemConstants()
		{
		}
	}
}
