/*
 * Tests that sign XML through the PemHeart XML context and check how the signatures verify.
 * SignEnveloped is the shared signing path: it creates a context, loads the XML from UTF-8 bytes,
 * adds an enveloped reference, signs, saves to memory and frees the context. The first test lays
 * out a folder with a .pfx, two TSL files and a signed XML, runs the program, and compares
 * error.txt and dane.txt with the signer certificate's details. The other tests run Form1's
 * enveloping routine and then walk through the verification statuses for TSL, tampering and
 * detached references.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PemHeartCSharp;
using WindowsFormsApplication1;
using Xunit;
using static PemHeartCSharp.PemConstants;

namespace Weryfikacja.Tests
{
    public class XmlTests
    {
        private const string Document = "<n:a xmlns:n='http://enigma.com.pl/test'><n:b>123</n:b><n:c>żółw</n:c></n:a>";

        /// <summary>
        /// Uses a new context for each call, and the finally block frees it even when loading or
        /// signing throws; addTimeStamp is passed unchanged to phXmlSign.
        /// </summary>
        public static byte[] SignEnveloped(PemHeart pem, string xml, int addTimeStamp = 0)
        {
            PemXmlCtx ctx = PemXmlCtx.phXmlCreateCtx(pem);
            try
            {
                PemXmlDoc doc = ctx.phXmlLoadDocMem(Encoding.UTF8.GetBytes(xml), null, XmlDocType.XmlObject);
                ctx.phXmlAddEnvelopedRef(doc, null);
                ctx.phXmlSign(null, null, addTimeStamp);
                return ctx.phXmlSaveMem();
            }
            finally
            {
                ctx.phXmlFreeCtx();
            }
        }

        [Fact]
        public void ProgramChecksTheSignedFileAndWritesTheSigner()
        {
            using (var folder = new Folder())
            using (PemHeart pem = Pki.Session("signer"))
            {
                Directory.CreateDirectory(folder["dir/rsa_2048_user_01/db"]);
                File.Copy(Pki.File("signer.p12"), folder["dir/rsa_2048_user_01.pfx"]);
                File.Copy(Pki.File("tsl.xml"), folder["dir/rsa_2048_user_01/EU.xml"]);
                File.Copy(Pki.File("empty-tsl.xml"), folder["dir/rsa_2048_user_01/PL.xml"]);
                Directory.CreateDirectory(folder["xml"]);
                // The signed bytes are decoded as UTF-8 so they can be written as text and later
                // compared with error.txt exactly.
                string signed = Encoding.UTF8.GetString(SignEnveloped(pem, Document.Replace("</n:b>", "</n:b>\n")));
                File.WriteAllText(folder["xml/dane.xml"], signed);

                Assert.True(folder.RunProgram("dir xml/dane.xml", () => File.Exists(folder["error.txt"]) && File.ReadAllText(folder["error.txt"]).EndsWith("\n1\n")));
                Assert.Equal(signed + "\n1\n", File.ReadAllText(folder["error.txt"]));
                var signer = new X509Certificate2(Pki.File("signer.pem"));
                // The expected report has three lines, each ending with Environment.NewLine: the
                // signer CN, NotBefore and NotAfter, with both dates formatted yyyy-MM-dd.
                string expected = Pki.SignerCN + Environment.NewLine + signer.NotBefore.ToString("yyyy-MM-dd") + Environment.NewLine
                    + signer.NotAfter.ToString("yyyy-MM-dd") + Environment.NewLine;
                Assert.Equal(expected, File.ReadAllText(folder["xml/dane.txt"], Encoding.GetEncoding("Windows-1250")));
            }
        }

        [Fact]
        public void EnvelopingSignatureOfAFileReadsBack()
        {
            using (var folder = new Folder())
            using (PemHeart pem = Pki.Session("signer"))
            {
                byte[] data = Encoding.UTF8.GetBytes("Dane do podpisu: zażółć\n");
                folder.WriteTestData(data);
                Assert.Contains("Signature 0: SGN_OK", Folder.Output(() => Form1.SignAndVerifyXmlEnveloping(pem)));
                // The result is read from a fixed absolute path and must match the data from
                // WriteTestData byte for byte.
                Assert.Equal(data, File.ReadAllBytes("c:/test/result/test.txt"));
            }
        }

        [Fact]
        public void VerificationRules()
        {
            using (var folder = new Folder())
            using (PemHeart pem = Pki.Session("signer", false))
            {
                byte[] signed = SignEnveloped(pem, Document);
                pem.pemUnprotectMessageMem(signed, out MsgInfo info);
                // Without a TSL the result is SGN_PART_OK with an unknown qualification and reason
                // NWE_B_C; after tsl.xml is installed, the same bytes give SGN_OK, qualified, with
                // no reason.
                Assert.Equal((VerifyStatus.SGN_PART_OK, QualInfo.SGN_QUALIFIED_UNKNOWN, VerifyFailReason.NWE_B_C), Pki.Status(info));
                pem.pemInstallTsl(Pki.File("tsl.xml"));
                pem.pemUnprotectMessageMem(signed, out info);
                Assert.Equal((VerifyStatus.SGN_OK, QualInfo.SGN_QUALIFIED, (VerifyFailReason)0), Pki.Status(info));

                byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("123", "124"));
                pem.pemUnprotectMessageMem(changed, out info);
                Assert.Equal(VerifyStatus.SGN_INV, Pki.Status(info).Item1);
                string text = Encoding.UTF8.GetString(signed);
                // 13 is the length of "<DigestValue>", so digest points at the first character of
                // the value; swapping A and B makes that character always differ from the
                // original.
                int digest = text.IndexOf("<DigestValue>") + 13;
                changed = Encoding.UTF8.GetBytes(text.Substring(0, digest) + (text[digest] == 'A' ? 'B' : 'A') + text.Substring(digest + 1));
                pem.pemUnprotectMessageMem(changed, out info);
                Assert.Equal((VerifyStatus.SGN_INV, VerifyFailReason.NPO_MAT), (Pki.Status(info).Item1, Pki.Status(info).Item3));

                File.WriteAllText("zalacznik.txt", "załącznik");
                PemXmlCtx ctx = PemXmlCtx.phXmlCreateCtx(pem);
                // Saving from a context with nothing signed throws PemException with code 20.
                Assert.Equal(20, Assert.Throws<PemException>(() => ctx.phXmlSaveMem()).m_errCode);
                ctx.phXmlAddDetachedRef(ctx.phXmlLoadDocFile("zalacznik.txt", XmlDocType.AutoObject), null);
                ctx.phXmlSign(null, null, 0);
                byte[] detached = ctx.phXmlSaveMem();
                ctx.phXmlFreeCtx();
                pem.pemUnprotectMessageMem(detached, out info);
                Assert.Equal(VerifyStatus.SGN_OK, Pki.Status(info).Item1);
                // The test expects the detached file to be read again during verification, so
                // rewriting it after signing gives SGN_INV with NPO_DIG.
                File.WriteAllText("zalacznik.txt", "zmieniony");
                pem.pemUnprotectMessageMem(detached, out info);
                Assert.Equal((VerifyStatus.SGN_INV, VerifyFailReason.NPO_DIG), (Pki.Status(info).Item1, Pki.Status(info).Item3));
            }
        }
    }
}
