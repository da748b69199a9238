/*
 * Verifies the signature on a file given on the command line and records who signed it. The
 * constructor logs the arguments, loads the file named by the third argument into the hidden
 * textBox1, runs SprawdzCertyfikat and then ZapiszDane. SprawdzCertyfikat builds a PemHeart
 * context from a PKCS#12 profile under the directory in the second argument, installs two trust
 * lists and calls SignAndVerifyXmlEnveloped. That method verifies textBox1's text, shows each
 * signer's certificate, writes the signer's CN and validity dates next to the input file and shows
 * a summary in textBox2. SignAndVerify and SignAndVerifyXmlEnveloping sign and re-verify fixed
 * paths and write their results to the console.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using PemHeartCSharp;

namespace WindowsFormsApplication1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Base directory taken from the second command-line argument. It stays null when fewer
        /// than three arguments are given, and string concatenation then treats it as empty.
        /// </summary>
        public String sciezka;
        /// <summary>
        /// Path of the signed input file. Its extension is replaced with "txt" to name the output
        /// file for the signer's details.
        /// </summary>
        public String plik;
        /// <summary>
        /// Opened in append mode with AutoFlush, so each write reaches bledy.txt at once. It is
        /// opened when the class is first used.
        /// </summary>
        public static StreamWriter bledy = new StreamWriter("bledy.txt", true) { AutoFlush = true };
        [DllImport("user32.dll")] 
        public static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, string lParam);
        [DllImport("user32.dll")] 
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("User32.dll")] 
        public static extern Int32 FindWindow(String lpClassName, String lpWindowName);  

        private const int WM_SETTEXT=0x000C;
        private const int WM_USER110=0x0000046e;

        /// <summary>
        /// The order matters: textBox1 must hold the file text before SprawdzCertyfikat runs,
        /// because SignAndVerifyXmlEnveloped reads its input from that box.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            String[] args = Environment.GetCommandLineArgs();
            // except.log is overwritten on each start and gets one argument per line; element 0 is
            // the program path.
            System.IO.StreamWriter file2 = 
                new System.IO.StreamWriter("except.log");
            foreach(string arg in args)
            {
                file2.WriteLine(arg);
            }
            file2.Close();
            // Three arguments are needed, since indexes 1 and 2 are both read. With fewer, the
            // check still runs, on an empty textBox1.
            if (args.Length > 2) {
                sciezka = args[1];
                plik = args[2];
                System.IO.StreamReader file =
                    new System.IO.StreamReader(plik);
                textBox1.Clear();
                textBox1.Text = file.ReadToEnd();
                file.Close();
            }
            this.textBox2.Text = "Proszę czekać. Sprawdzanie certyfikatu";

            this.SprawdzCertyfikat();
            this.ZapiszDane();
        }

        public static PemHeart InitPkcs12(string profileName, string passwd)
        {
            PemProfile profile =PemProfile.pemGetProfileByName(profileName,0);
            if (profile == null) return null;
            PemHeart pem = profile.pemInitEx();

            pem.pemStorePIN(PemConstants.PinType.PEMPIN_UNI,passwd);
            pem.pemAuthenticateEx();

            return pem;
        }

        public static void SignAndVerify(PemHeart pem)
        {
            // Signing writes to this path and verification reads it back, so both steps depend on
            // the same constant.
            String outputPath="c:\\test\\result\\test.txt.sig"; //output path
            String dataPath="c:\\test\\data\\test.txt";       //data to sign path

            //sign with attached signature, and verify whole thing (sign-then-verify)
            try { 
                // Produces a signed message with a timestamp and no encryption. If this throws,
                // the outer catch logs it and verification is skipped.
                pem.pemProtectMessageFile(
                    false, /* don’t do encryption */
                    false, /* don’t add dsig */
                    true, /* add a timestamp too, creating TFR pkcs # 7 message */
                    dataPath, /* sign this */
                    outputPath/* result */);  


                MsgInfo msgInfo =null;
                String resultPath="c:\\test\\result\\test.txt";

                // The inner try lets the finally free msgInfo even when verification or
                // certificate reading fails partway through.
                try 
                { 
                    msgInfo = pem.pemUnprotectMessageFile(outputPath,resultPath);
                    int sigCount=msgInfo.pemGetMessageSignatureCount();

                    for(int i=0; i<sigCount; i++)
                    {
                        SigInfo sigInfo = msgInfo.pemGetMessageSignature(i);
                        PemConstants.VerifyStatus signatureStatus;
                        PemConstants.QualInfo signQual;
                        PemConstants.VerifyFailReason signError;

                        sigInfo.pemSignatureStatus(out signatureStatus, out signQual, out signError);


                        SignedCertificate senderCert=sigInfo.pemGetSenderCertificate();

                        X509Certificate certificate = SignedCertificate.getX509Certificate(senderCert);
                        Console.WriteLine("Issuer: "+certificate.Issuer);
                        Console.WriteLine("Subject: " + certificate.Subject);
                        Console.WriteLine("Signature " + i + ": " + signatureStatus + ", "+ signQual+", "+signError); 
                    }

                } catch(Exception ex) {
                    Console.WriteLine("Exception: "+ex.ToString()); 
                } finally {
                    if(msgInfo!=null) msgInfo.pemDeleteMsgInfo();
                } 
                    
            } catch (Exception ex)
            {
                Console.WriteLine("Exception: "+ex.ToString());
            } 
        }

        /// <summary>
        /// Signs the whole input file as an XML enveloping signature, saves it, then verifies the
        /// saved file the same way SignAndVerify does.
        /// </summary>
        public static void SignAndVerifyXmlEnveloping(PemHeart pem)
        {
            MsgInfo msgInfo = null;
            PemXmlCtx dsigCtx = null;
            try
            {

                dsigCtx = PemXmlCtx.phXmlCreateCtx(pem);

                //load and setup xml
                String xmlInputPath = "c:\\test\\data\\test.txt";
                String xmlOutputPath = "c:\\test\\result\\test.txt.xml";

                PemXmlDoc xmlDoc = dsigCtx.phXmlLoadDocFile(xmlInputPath, PemConstants.XmlDocType.AutoObject);

                //added enveloping reference
                dsigCtx.phXmlAddEnvelopingRef(xmlDoc, null);

                //sign

                dsigCtx.phXmlSign(null,null, 0);

                //save
                dsigCtx.phXmlSaveFile(xmlOutputPath);

                String resultPath = "c:\\test\\result\\test.txt";

                msgInfo = pem.pemUnprotectMessageFile(xmlOutputPath, resultPath);

                int sigCount = msgInfo.pemGetMessageSignatureCount();

                for (int i = 0; i < sigCount; i++)
                {
                    SigInfo sigInfo = msgInfo.pemGetMessageSignature(i);
                    PemConstants.VerifyStatus signatureStatus;
                    PemConstants.QualInfo signQual;
                    PemConstants.VerifyFailReason signError;

                    sigInfo.pemSignatureStatus(out signatureStatus, out signQual, out signError);
                    SignedCertificate senderCert = sigInfo.pemGetSenderCertificate();

                    X509Certificate certificate = SignedCertificate.getX509Certificate(senderCert);

                    Console.WriteLine("Issuer: " + certificate.Issuer);
                    Console.WriteLine("Subject: " + certificate.Subject);
                    Console.WriteLine("Signature " + i + ": " + signatureStatus + ", " + signQual + ", " + signError);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.ToString());

            }
            finally
            {
                // The message info is freed before the XML context, and each only if it was
                // created.
                if (msgInfo != null) msgInfo.pemDeleteMsgInfo();
                if (dsigCtx != null) dsigCtx.phXmlFreeCtx();
            }
        }


        /// <summary>
        /// Verifies the text in textBox1 and, for each signature, shows the certificate, saves the
        /// signer details and updates textBox2. Any exception is shown in textBox2 instead of being
        /// passed to the caller.
        /// </summary>
        public void SignAndVerifyXmlEnveloped(PemHeart pem)
        {
            String xmlString = "<n:a xmlns:n='http://enigma.com.pl/test'>\r\n" +
            "                                <n:b>123</n:b>\r\n" +
            "                                <n:c>456</n:c>\r\n" +
            "                                <n:d></n:d>\r\n" +
            "                            </n:a>";

            byte[] xml = System.Text.Encoding.UTF8.GetBytes(xmlString);

            MsgInfo msgInfo = null;
            PemXmlCtx dsigCtx = null;
            StreamWriter file = new StreamWriter("error.txt");
            try
            {
                dsigCtx = PemXmlCtx.phXmlCreateCtx(pem);
                PemXmlDoc xmlDoc = dsigCtx.phXmlLoadDocMem(xml, null, PemConstants.XmlDocType.AutoObject);

                String dokument = textBox1.Text;
                byte[] bytes = Encoding.UTF8.GetBytes(dokument);

                file.WriteLine(dokument);
                // The text is turned back into UTF-8 bytes and verified in memory; msgInfo is set
                // through the out parameter so the finally can free it.
                pem.pemUnprotectMessageMem(bytes, out msgInfo);
                int sigCount = msgInfo.pemGetMessageSignatureCount();
                file.WriteLine(sigCount);
                if (sigCount > 0)
                {

                    for (int i = 0; i < sigCount; i++)
                    {
                        SigInfo sigInfo = msgInfo.pemGetMessageSignature(i);
                        PemConstants.VerifyStatus signatureStatus;
                        PemConstants.QualInfo signQual;
                        PemConstants.VerifyFailReason signError;

                        sigInfo.pemSignatureStatus(out signatureStatus, out signQual, out signError);
                        SignedCertificate senderCert = sigInfo.pemGetSenderCertificate();

                        X509Certificate certificate = SignedCertificate.getX509Certificate(senderCert);
                        X509Certificate2 certificate2 = new X509Certificate2(certificate);


                        // Opens a modal certificate dialog for each signature, so the check waits
                        // until the user closes it.
                        X509Certificate2UI.DisplayCertificate(certificate2);
                        String s = certificate.Subject;
                        // The subject is split on commas, then each part on '='. For "CN=Test
                        // User, C=PL" the parts are "CN=Test User" and " C=PL"; the key is
                        // trimmed, so "CN" matches and nazwa becomes "Test User".
                        String[] details = s.Split(new char[] { ',' });

                        String nazwa = string.Empty;

                        foreach (String d in details)
                        {
                            String[] d2 = d.Split(new char[] { '=' });
                            if (d2[0].Trim() == "CN")
                            {
                                nazwa = d2[1];
                                // The output file is overwritten (append false) in Windows-1250,
                                // with three lines: the CN, NotBefore and NotAfter as yyyy-MM-dd.
                                // If several CN parts match, the last one is what remains in the
                                // file.
                                StreamWriter file2 = 
                                    new StreamWriter(Path.ChangeExtension(plik, "txt"),false,Encoding.GetEncoding("Windows-1250"));
                                file2.Write(nazwa + Environment.NewLine);
                                file2.Write(certificate2.NotBefore.ToString("yyyy-MM-dd")+Environment.NewLine);
                                file2.Write(certificate2.NotAfter.ToString("yyyy-MM-dd") + Environment.NewLine);
                                file2.Close();

                            }
                        }

                        // Clearing here means that with several signatures only the last one's
                        // details stay visible.
                        textBox2.Clear();
                        textBox2.Text=textBox2.Text + nazwa + Environment.NewLine;
                        textBox2.Text += certificate.Issuer;
                        textBox2.Text = textBox2.Text + "Signature " + i + ": " + signatureStatus + ", " + signQual + ", " + signError;

                        DistinguishedName dn = sigInfo.pemGetSenderDN();



                    }
                }
            }
            catch (Exception ex)
            {
                textBox2.Text = "Exception: " + ex.Message;

            }
            finally
            {
                file.Close();
                if (msgInfo != null) msgInfo.pemDeleteMsgInfo();
                if (dsigCtx != null) dsigCtx.phXmlFreeCtx();
                // Resets the wait cursor that SprawdzCertyfikat set, whether or not verification
                // succeeded.
                Application.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Creates a new disk profile from a database directory and a PKCS#12 file and registers a
        /// timestamping server. Unlike the static overload, it neither stores a PIN nor
        /// authenticates before returning the context.
        /// </summary>
        public PemHeart InitPkcs12(string dbDir, string pkcs12file, string passwd)
        {

            PemProfile profile = PemProfile.pemCreateProfile(PemConstants.ProfileType.PEMPROFILE_DISK);
            profile.pemSetProfileAttr(PemConstants.ProfileAttr.PEMPROFILE_ATTR_NAME, "pkcs12_profile");
            profile.pemSetProfileAttr(PemConstants.ProfileAttr.PEMPROFILE_ATTR_DB_DIR, dbDir);
            profile.pemSetProfileAttr(PemConstants.ProfileAttr.PEMPROFILE_ATTR_PKCS12_FILE, pkcs12file);
            String srvURL="http://tsp2.cencert.pl/ecdsa";
            /*
            * add timestamping server
            */
            profile.pemAddSrv(PemConstants.ServerUsage.DAT_SERVER,null,"Serwer TSA",srvURL,null, null);
            PemHeart pem = profile.pemInitEx();

            return pem;
        }
        /// <summary>
        /// Builds a fresh context on each run and frees it in the finally, so the constructor and
        /// button2 can both call this repeatedly.
        /// </summary>
        private void SprawdzCertyfikat()
        {
            PemHeart pem=null;
            StreamWriter file3 = new StreamWriter("errorq.txt");
            try
            {
                Application.UseWaitCursor = true; 
                PemHeart.phXmlInit();
                file3.WriteLine("InitPkcs12");
                file3.WriteLine(sciezka + "\\rsa_2048_user_01\\db");
                // With sciezka set to "D:\x", this uses "D:\x\rsa_2048_user_01\db" and
                // "D:\x\rsa_2048_user_01.pfx".
                pem = this.InitPkcs12(sciezka + "\\rsa_2048_user_01\\db", sciezka + "\\rsa_2048_user_01.pfx", "");
                file3.WriteLine(pem);
                // Returning inside the try still runs the finally, so errorq.txt is closed and the
                // cursor reset.
                if (pem == null) return;
                file3.WriteLine(sciezka);
                String unijnaTsl=sciezka + "\\rsa_2048_user_01\\EU.xml";
                String polskaTsl=sciezka + "\\rsa_2048_user_01\\PL.xml";
                file3.WriteLine(unijnaTsl);
                // Both lists are installed before any message is verified, so
                // SignAndVerifyXmlEnveloped runs with them loaded.
                pem.pemInstallTsl(unijnaTsl);
                pem.pemInstallTsl(polskaTsl);
                file3.WriteLine("pemInstallTsl");
                for (int i = 0; i < 1; i++)
                {
                    SignAndVerifyXmlEnveloped(pem);
                    Console.WriteLine(i);

                    Console.WriteLine();
                    Console.WriteLine();

                }
            }
            catch (Exception ex)
            {
                file3.WriteLine(ex.ToString());
                textBox2.Text = "Exception: " + ex.Message;
            }
            finally
            {
                file3.Close();
                // Deinitialised only after SignAndVerifyXmlEnveloped has freed its message info
                // and XML context, which were created from this context.
                if (pem != null) pem.pemDeinit();
                Application.UseWaitCursor = false;
            
            }

        }

        private void button2_Click(object sender, EventArgs e)
        {
            SprawdzCertyfikat();
        }

        public delegate int Callback(int hWnd, int lParam);

        /// <summary>
        /// Matches the Callback signature for use with EnumChildWindows. It reads up to 256
        /// characters of a window's text, shows them, and returns 1 so enumeration continues.
        /// </summary>
        public int EnumChildGetValue(int hWnd, int lParam)
        {
            StringBuilder sb = new StringBuilder(256);
            int result;
            String strResult = "";
            result = GetWindowText(hWnd, sb, 256);
            strResult = sb.ToString().Trim();
            MessageBox.Show("Contains text of contro:" + strResult);
            return 1;
        }

        [DllImport("User32.dll")] 
        public static extern bool EnumChildWindows(Int32 hWndParent, Delegate lpEnumFunc, Int32 lParam);
        [DllImport("User32.dll")] 
        public static extern Int32 GetWindowText(Int32 hWnd, StringBuilder s, Int32 nMaxCount);  
        
        /// <summary>
        /// Looks up a top-level window by class name alone (a null title matches any title) and
        /// sends it a custom message with a string in lParam. It runs right after the check in the
        /// constructor and again from the hidden button1.
        /// </summary>
        private void ZapiszDane()
        {
            IntPtr hWnd = (IntPtr)FindWindow("Lanvilia JBPlus", null);
            SendMessage(hWnd, WM_USER110, 0, "This is the new Text!!!");
        }

        private void button1_Click(object sender, EventArgs e)
        {
            ZapiszDane();
        }
    }
}
