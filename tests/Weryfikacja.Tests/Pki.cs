/*
 * Builds a temporary PKI once per test run by running the openssl command line in a fresh temp
 * folder, and gives tests file paths, logged-in sessions and signature status on it. The field
 * made runs Make when Pki is first used, and field initializers run in textual order, so Dir
 * already exists when Make writes into it. Card adds a SoftHSM token through softhsm2-util and
 * pkcs11-tool. Session opens a PemHeart on one of the .p12 files Make exported.
 */
using System;
using System.Diagnostics;
using System.IO;
using PemHeartCSharp;

namespace Weryfikacja.Tests
{
    /// <summary>Test certificates, made once with the openssl command: a CA, a signer with a Polish CN,
    /// a second recipient, a revoked signer with the CA's CRL, a time-stamping certificate and a TSL.</summary>
    public static class Pki
    {
        /// <summary>
        /// The password holds a space and a non-ASCII letter, which is why it is quoted in the
        /// openssl -passout argument.
        /// </summary>
        public const string Password = "tajne hasło";
        public const string SignerCN = "Zażółć Gęślą Jaźń";
        /// <summary>
        /// Fixed library path that both the card profile and pkcs11-tool use, so SoftHSM must be
        /// installed there.
        /// </summary>
        public const string CardModule = "/usr/lib/softhsm/libsofthsm2.so";
        public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "weryfikacja-pki-" + Guid.NewGuid().ToString("N"))).FullName;
        private static readonly bool made = Make();

        public static string File(string name) => Path.Combine(Dir, name);

        private static void OpenSsl(string args) => Run("openssl", args);

        /// <summary>
        /// Tools run in Dir, so every file name passed to them is relative to Dir.
        /// </summary>
        private static void Run(string program, string args)
        {
            var start = new ProcessStartInfo(program, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                // Stderr is read to the end before WaitForExit, so a full pipe cannot block the
                // child. A nonzero exit throws with that text.
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(program + " " + args + ": " + error);
            }
        }

        /// <summary>
        /// Makes name.key and name.csr, signs the request with the CA under the given serial, and
        /// exports name.p12 with the CA in its chain, protected by Password. The serials 2 to 5
        /// keep the issued certificates apart in the CRL.
        /// </summary>
        private static void Issue(string name, string subject, int serial, string extensions = null)
        {
            OpenSsl("req -new -newkey rsa:2048 -nodes -utf8 -keyout " + name + ".key -subj \"" + subject + "\" -out " + name + ".csr");
            OpenSsl("x509 -req -in " + name + ".csr -CA ca.pem -CAkey ca.key -set_serial " + serial + " -days 3650 -out " + name + ".pem"
                + (extensions == null ? "" : " -extfile " + extensions));
            OpenSsl("pkcs12 -export -in " + name + ".pem -inkey " + name + ".key -certfile ca.pem -passout \"pass:" + Password + "\" -out " + name + ".p12");
        }

        private static bool Make()
        {
            // Self-signed CA allowed to sign certificates and CRLs.
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -subj \"/CN=Test CA/O=Weryfikacja\" -days 3650 -out ca.pem"
                + " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=keyCertSign,cRLSign");
            Issue("signer", "/CN=" + SignerCN + "/O=Weryfikacja", 2);
            Issue("recipient", "/CN=Odbiorca/O=Weryfikacja", 3);
            Issue("revoked", "/CN=Odwołany/O=Weryfikacja", 4);
            // A critical timeStamping extended key usage for the time-stamp server's certificate.
            System.IO.File.WriteAllText(File("tsa.ext"), "extendedKeyUsage=critical,timeStamping\n");
            Issue("tsa", "/CN=TSA/O=Weryfikacja", 5, "tsa.ext");
            // openssl ca needs an index database, even an empty one, and a config naming it, the
            // CA files, the digest and how long the CRL lasts.
            System.IO.File.WriteAllText(File("index.txt"), "");
            System.IO.File.WriteAllText(File("ca.cnf"), "[ca]\ndefault_ca=test\n[test]\ndatabase=index.txt\ncertificate=ca.pem\n"
                + "private_key=ca.key\ndefault_md=sha256\ndefault_crl_days=3650\n");
            // Records revoked.pem in index.txt so the generated CRL lists it. The DER copy is what
            // pemInstallMemCrl reads.
            OpenSsl("ca -config ca.cnf -revoke revoked.pem");
            OpenSsl("ca -config ca.cnf -gencrl -out crl.pem");
            OpenSsl("crl -in crl.pem -outform DER -out crl.der");
            // The CA's base64 body without the PEM armour lines, in one line, as the
            // X509Certificate of the only service in the trust list.
            string ca = string.Join("", System.IO.File.ReadAllLines(File("ca.pem"))).Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            System.IO.File.WriteAllText(File("tsl.xml"), "<TrustServiceStatusList xmlns=\"http://uri.etsi.org/02231/v2#\"><TrustServiceProviderList><TrustServiceProvider>"
                + "<TSPServices><TSPService><ServiceInformation><ServiceDigitalIdentity><DigitalId><X509Certificate>" + ca
                + "</X509Certificate></DigitalId></ServiceDigitalIdentity></ServiceInformation></TSPService></TSPServices>"
                + "</TrustServiceProvider></TrustServiceProviderList></TrustServiceStatusList>");
            System.IO.File.WriteAllText(File("empty-tsl.xml"), "<TrustServiceStatusList xmlns=\"http://uri.etsi.org/02231/v2#\"/>");
            return true;
        }

        /// <summary>A SoftHSM token, the card, in this run's folder: labelled label, with the signer's key and
        /// certificate under the key id (hex). SOFTHSM2_CONF names its folder from here on.</summary>
        public static void Card(string label, string pin, string keyId)
        {
            // SoftHSM keeps tokens as files in tokens, under this run's folder. SOFTHSM2_CONF must
            // be set before the tools run so that softhsm2-util, pkcs11-tool and later the module
            // all use that folder.
            Directory.CreateDirectory(File("tokens"));
            System.IO.File.WriteAllText(File("softhsm2.conf"), "directories.tokendir = " + File("tokens") + "\nobjectstore.backend = file\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", File("softhsm2.conf"));
            // --free takes the first free slot. The security officer PIN is set to the same value
            // as the user PIN.
            Run("softhsm2-util", "--init-token --free --label \"" + label + "\" --pin " + pin + " --so-pin " + pin);
            Run("softhsm2-util", "--import signer.key --token \"" + label + "\" --label podpis --id " + keyId + " --pin " + pin);
            OpenSsl("x509 -in signer.pem -outform DER -out signer.der");
            // The certificate is written under the same id and label as the imported key.
            Run("pkcs11-tool", "--module " + CardModule + " --token-label \"" + label + "\" --login --pin " + pin
                + " --write-object signer.der --type cert --id " + keyId + " --label podpis");
        }

        /// <summary>A session on a DISK profile holding name.p12, logged in, with the CA as root when asked
        /// and a time-stamp server when given.</summary>
        public static PemHeart Session(string name, bool caAsRoot = true, string timeStampServer = null)
        {
            // The profile only configures the session: after pemInitEx it is deleted while the
            // returned session goes on being used.
            PemProfile profile = PemProfile.pemCreateProfile(PemConstants.ProfileType.PEMPROFILE_DISK);
            profile.pemSetProfileAttr(PemConstants.ProfileAttr.PEMPROFILE_ATTR_PKCS12_FILE, File(name + ".p12"));
            // A time-stamp server is added only when a URL is given. Without one, asking for a
            // time stamp fails, as TimeStampTests shows.
            if (timeStampServer != null)
                profile.pemAddSrv(PemConstants.ServerUsage.DAT_SERVER, null, "TSA", timeStampServer, null, null);
            PemHeart pem = profile.pemInitEx();
            profile.pemDeleteProfile();
            // The password is stored and then used to log in, so the returned session can sign at
            // once.
            pem.pemStorePIN(PemConstants.PinType.PEMPIN_UNI, Password);
            pem.pemAuthenticateEx();
            if (caAsRoot) pem.pemInstallRoot(File("ca.pem"));
            return pem;
        }

        /// <summary>
        /// Status of the signature at index, as one tuple that tests compare whole or by item.
        /// </summary>
        public static (PemConstants.VerifyStatus, PemConstants.QualInfo, PemConstants.VerifyFailReason) Status(MsgInfo info, int index = 0)
        {
            info.pemGetMessageSignature(index).pemSignatureStatus(out var status, out var qual, out var reason);
            return (status, qual, reason);
        }
    }
}
