/*
 * End-to-end tests of the PemHeartCSharp wrapper and Form1's helpers on the certificates Pki
 * makes. They cover signed and encrypted messages, PKCS#12 and card profiles, detached and PDF
 * signatures, root, trust-list and CRL rules, and certificate and name conversions. Most tests
 * take a logged-in session from Pki.Session, which by default also installs the test CA as root.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PemHeartCSharp;
using WindowsFormsApplication1;
using WindowsFormsApplication2;
using Xunit;
using static PemHeartCSharp.PemConstants;

namespace Weryfikacja.Tests
{
    public class PkcsSevenTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("Dane do podpisu: zażółć\n");

        [Fact]
        public void SignedMessageReadsBackWithItsSigner()
        {
            using (PemHeart pem = Pki.Session("signer"))
            {
                // As other tests here use it, the first flag encrypts for the address list and the
                // second asks for a time stamp. With all flags false the result is a plain signed
                // message.
                byte[] message = pem.pemProtectMessageMem(false, false, false, Data);
                byte[] content = pem.pemUnprotectMessageMem(message, out MsgInfo info);
                Assert.Equal(Data, content);
                Assert.Equal(1, info.pemGetMessageSignatureCount());
                // With the test CA as root and no trust list, the expected status is valid and not
                // qualified, with failure reason 0.
                Assert.Equal((VerifyStatus.SGN_OK, QualInfo.SGN_NOT_QUALIFIED, (VerifyFailReason)0), Pki.Status(info));
                SigInfo sig = info.pemGetMessageSignature(0);
                var made = new X509Certificate2(Pki.File("signer.pem"));
                Assert.Equal(made.RawData, SignedCertificate.getX509Certificate(sig.pemGetSenderCertificate()).RawData);
                Assert.Equal(made.SubjectName.RawData, DistinguishedName.getX500DistinguishedName(sig.pemGetSenderDN()).RawData);
                Assert.Equal(0, sig.pemGetSignatureTimeStampCount());
                // Only one signature exists, so index 1 is expected to throw.
                Assert.Throws<PemException>(() => info.pemGetMessageSignature(1));
                // The MsgInfo is released explicitly through the wrapper.
                info.pemDeleteMsgInfo();
            }
        }

        [Fact]
        public void SignAndVerifyPrintsTheSignature()
        {
            using (var folder = new Folder())
            using (PemHeart pem = Pki.Session("signer"))
            {
                // SignAndVerify works on c:/test/data/test.txt and writes c:/test/result/test.txt,
                // and both paths resolve inside the folder.
                folder.WriteTestData(Data);
                string output = Folder.Output(() => Form1.SignAndVerify(pem));
                Assert.Contains("Subject: " + new X509Certificate2(Pki.File("signer.pem")).Subject, output);
                Assert.Contains("Signature 0: SGN_OK", output);
                Assert.Equal(Data, File.ReadAllBytes("c:/test/result/test.txt"));
            }
        }

        [Fact]
        public void RegisteredProfileOpensWithItsPassword()
        {
            using (var folder = new Folder())
            {
                Directory.CreateDirectory("profiles");
                // A profile file for profile moj with a TYPE and the PKCS#12 path. The library
                // finds its directory through PEMHEART_PROFILES.
                File.WriteAllText("profiles/moj.ini", "\\moj\\TYPE[l] = 1\r\n\\moj\\PKCS12FILE[s] = \"" + Pki.File("signer.p12") + "\"\r\n");
                Environment.SetEnvironmentVariable("PEMHEART_PROFILES", folder["profiles"]);
                try
                {
                    // Exactly one profile is expected to be found in the directory.
                    Assert.Equal(1, PemProfile.pemGetProfileCount(0));
                    // An unknown profile name gives null instead of throwing.
                    Assert.Null(Form1.InitPkcs12("inny", Pki.Password));
                    using (PemHeart pem = Form1.InitPkcs12("moj", Pki.Password))
                        Assert.NotEmpty(pem.pemProtectMessageMem(false, false, false, Data));
                    // A wrong password throws error 102 with "Niepoprawny PIN" in the message.
                    var wrong = Assert.Throws<PemException>(() => Form1.InitPkcs12("moj", "złe"));
                    Assert.Equal(102, wrong.m_errCode);
                    Assert.Contains("Niepoprawny PIN", wrong.Message);
                }
                finally
                {
                    // Cleared in finally so later tests do not see this folder's profiles.
                    Environment.SetEnvironmentVariable("PEMHEART_PROFILES", null);
                }
            }
        }

        [Fact]
        public void CardProfileWrittenByFormDaneSignsWithTheCard()
        {
            // Creates a SoftHSM token holding the signer's key and certificate under id 4B6C7563,
            // with PIN 1234.
            Pki.Card("Karta testowa", "1234", "4B6C7563");
            using (var folder = new Folder())
            {
                Directory.CreateDirectory("profiles");
                Environment.SetEnvironmentVariable("PEMHEART_PROFILES", folder["profiles"]);
                try
                {
                    DataTable keys = new DataTable();
                    keys.Columns.Add("Id_User");
                    keys.Columns.Add("Token");
                    keys.Rows.Add("4B6C7563", "Karta testowa");
                    string file = folder["profiles/karta.ini"];
                    // FormDane writes the card profile from the module path and a key row with the
                    // same id and token label as the token. InitPkcs12 then opens it below as
                    // profile karta.
                    Assert.True(FormDane.ZapiszPlikProfilu(FormDane.StworzPlikProfilu(Pki.CardModule, keys.Rows[0], file), file));
                    using (PemHeart pem = Form1.InitPkcs12("karta", "1234"))
                    {
                        // This session does not come from Pki.Session, so the CA root is installed
                        // here.
                        pem.pemInstallRoot(Pki.File("ca.pem"));
                        pem.pemUnprotectMessageMem(pem.pemProtectMessageMem(false, false, false, Data), out MsgInfo info);
                        Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(info).Item1);
                        // The signing certificate must be the DER copy that Card wrote onto the
                        // token.
                        Assert.Equal(File.ReadAllBytes(Pki.File("signer.der")),
                            SignedCertificate.getX509Certificate(info.pemGetMessageSignature(0).pemGetSenderCertificate()).RawData);
                        folder.WriteTestData(Data);
                        Assert.Contains("Signature 0: SGN_OK", Folder.Output(() => Form1.SignAndVerifyXmlEnveloping(pem)));
                    }
                    // A wrong card PIN gives the same error 102 as a wrong PKCS#12 password.
                    Assert.Equal(102, Assert.Throws<PemException>(() => Form1.InitPkcs12("karta", "4321")).m_errCode);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PEMHEART_PROFILES", null);
                }
            }
        }

        [Fact]
        public void EncryptedMessageOpensOnlyForItsRecipients()
        {
            using (PemHeart signer = Pki.Session("signer"))
            using (PemHeart recipient = Pki.Session("recipient"))
            {
                // The address list is reset and gets only the recipient's certificate, so the
                // message is encrypted for that recipient alone.
                signer.initAddrList();
                signer.addCertToAddrList(Pki.File("recipient.pem"));
                byte[] message = signer.pemProtectMessageMem(true, false, false, Data);
                Assert.Equal(Data, recipient.pemUnprotectMessageMem(message, out MsgInfo info));
                Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(info).Item1);
                // The signer is not on the list, so it cannot open its own message and gets error
                // 106.
                Assert.Equal(106, Assert.Throws<PemException>(() => signer.pemUnprotectMessageMem(message, out info)).m_errCode);
            }
        }

        [Fact]
        public void DetachedSignatureFailsOnChangedData()
        {
            using (PemHeart pem = Pki.Session("signer"))
            {
                byte[] signature = pem.pemDetachedSignMessageMem(Data);
                Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(pem.pemVerifyDetachedSignatureMem(signature, Data)).Item1);
                byte[] changed = (byte[])Data.Clone();
                // Flipping the low bit of the first byte turns 'D' (0x44) into 'E' (0x45). That
                // one-bit change must make the signature invalid.
                changed[0] ^= 1;
                Assert.Equal(VerifyStatus.SGN_INV, Pki.Status(pem.pemVerifyDetachedSignatureMem(signature, changed)).Item1);
            }
        }

        [Fact]
        public void VerificationRules()
        {
            byte[] message, revoked;
            using (PemHeart pem = Pki.Session("signer")) message = pem.pemProtectMessageMem(false, false, false, Data);
            using (PemHeart pem = Pki.Session("revoked")) revoked = pem.pemProtectMessageMem(false, false, false, Data);
            // The verifier gets no CA root, so trust rests only on what is installed below.
            using (PemHeart verifier = Pki.Session("recipient", false))
            {
                verifier.pemUnprotectMessageMem(message, out MsgInfo info);
                // With no root and no trust list, the signature is only partly valid and its
                // qualification unknown.
                Assert.Equal((VerifyStatus.SGN_PART_OK, QualInfo.SGN_QUALIFIED_UNKNOWN, VerifyFailReason.NWE_B_C), Pki.Status(info));

                // The trust list names the test CA, so the same message now verifies as valid and
                // qualified.
                verifier.pemInstallTsl(Pki.File("tsl.xml"));
                verifier.pemUnprotectMessageMem(message, out info);
                Assert.Equal((VerifyStatus.SGN_OK, QualInfo.SGN_QUALIFIED, (VerifyFailReason)0), Pki.Status(info));

                // The CRL lists the revoked certificate (serial 4), so its message fails with
                // NPO_C_UN while the signer's message still verifies.
                verifier.pemInstallMemCrl(File.ReadAllBytes(Pki.File("crl.der")));
                verifier.pemUnprotectMessageMem(revoked, out info);
                Assert.Equal((VerifyStatus.SGN_INV, VerifyFailReason.NPO_C_UN), (Pki.Status(info).Item1, Pki.Status(info).Item3));
                verifier.pemUnprotectMessageMem(message, out info);
                Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(info).Item1);

                // Plain data that is not a message is expected to throw error 89.
                Assert.Equal(89, Assert.Throws<PemException>(() => verifier.pemUnprotectMessageMem(Data, out info)).m_errCode);
            }
        }

        [Fact]
        public void PdfSignatureFollowsTheDocumentAndVerifies()
        {
            // A minimal PDF body, enough for pemProtectPdfMem.
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");
            using (PemHeart pem = Pki.Session("signer"))
            {
                byte[] signed = pem.pemProtectPdfMem(false, pdf);
                // The signed output must start with the original bytes unchanged, with the
                // signature block appended after them.
                Assert.Equal(pdf, new ArraySegment<byte>(signed, 0, pdf.Length));
                string block = Encoding.ASCII.GetString(signed, pdf.Length, signed.Length - pdf.Length);
                var base64 = new StringBuilder();
                // Lines starting with '%' and holding no space are taken as pieces of base64, with
                // the '%' dropped. Lines with spaces are skipped. The joined text decodes to a
                // detached signature over the original PDF bytes.
                foreach (string line in block.Split('\n'))
                    if (line.StartsWith("%") && !line.Contains(" ")) base64.Append(line.Substring(1));
                MsgInfo info = pem.pemVerifyDetachedSignatureMem(Convert.FromBase64String(base64.ToString()), pdf);
                Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(info).Item1);
            }
        }

        [Fact]
        public void CertificateAndNameConvertBothWays()
        {
            var made = new X509Certificate2(Pki.File("signer.pem"));
            SignedCertificate cert = SignedCertificate.getSignedCertificate(made);
            Assert.Equal(made.RawData, SignedCertificate.getX509Certificate(cert).RawData);
            DistinguishedName dn = DistinguishedName.getDistinguishedName(made.SubjectName);
            Assert.Equal(made.SubjectName.RawData, DistinguishedName.getX500DistinguishedName(dn).RawData);
            // The native name and certificate objects are released explicitly.
            dn.pemDeleteDN();
            cert.pemDeleteCertificate();
        }
    }
}
