using System;
using System.Collections.Generic;
using System.Text;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using WindowsFormsApplication1;


namespace WindowsFormsApplication2
{
    /// <summary>
    /// A form that also holds static helpers for the podpis.ini profile list, the per-profile key
    /// files, and the search for PKCS#11 libraries on disk.
    /// </summary>
    public class FormDane : System.Windows.Forms.Form
    {
        private System.Data.DataSet dataSet1;
        private System.Data.DataTable dataTable1;
        private System.Data.DataColumn dataColumn1;
        private System.Data.DataColumn dataColumn2;
        private System.Data.DataColumn dataColumn3;
        private System.Data.DataColumn dataColumn4;
        private System.Data.DataColumn dataColumn5;
        private System.Data.DataColumn dataColumn6;
        private static string profilfile;
        private static string PKCS11LIBRARY;
        private static string SKEYID;
        private static string SKEYTOK;
        private System.Data.DataColumn dataColumn7;
        private System.Windows.Forms.OpenFileDialog openFileDialog2;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataSet1 = new System.Data.DataSet();
            this.dataTable1 = new System.Data.DataTable();
            this.dataColumn1 = new System.Data.DataColumn();
            this.dataColumn2 = new System.Data.DataColumn();
            this.dataColumn3 = new System.Data.DataColumn();
            this.dataColumn4 = new System.Data.DataColumn();
            this.dataColumn5 = new System.Data.DataColumn();
            this.dataColumn6 = new System.Data.DataColumn();
            this.dataColumn7 = new System.Data.DataColumn();
            this.openFileDialog2 = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.dataSet1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataSet1
            // 
            this.dataSet1.DataSetName = "NewDataSet";
            this.dataSet1.Tables.AddRange(new System.Data.DataTable[] {
            this.dataTable1});
            // 
            // dataTable1
            // 
            this.dataTable1.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn1,
            this.dataColumn2,
            this.dataColumn3,
            this.dataColumn4,
            this.dataColumn5,
            this.dataColumn6,
            this.dataColumn7});
            this.dataTable1.TableName = "Table1";
            // 
            // dataColumn1
            // 
            this.dataColumn1.ColumnName = "Column1";
            this.dataColumn1.DataType = typeof(int);
            // 
            // dataColumn2
            // 
            this.dataColumn2.ColumnName = "Column2";
            this.dataColumn2.DataType = typeof(System.DateTime);
            // 
            // dataColumn3
            // 
            this.dataColumn3.ColumnName = "Column3";
            this.dataColumn3.DataType = typeof(System.DateTime);
            // 
            // dataColumn4
            // 
            this.dataColumn4.ColumnName = "Column4";
            this.dataColumn4.DataType = typeof(bool);
            // 
            // dataColumn5
            // 
            this.dataColumn5.ColumnName = "Column5";
            // 
            // dataColumn6
            // 
            this.dataColumn6.ColumnName = "Column6";
            this.dataColumn6.DataType = typeof(byte[]);
            // 
            // dataColumn7
            // 
            this.dataColumn7.ColumnName = "Token";
            // 
            // openFileDialog2
            // 
            this.openFileDialog2.FileName = "openFileDialog2";
            // 
            // FormDane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(264, 265);
            this.Name = "FormDane";
            this.Text = "FormDane";
            ((System.ComponentModel.ISupportInitialize)(this.dataSet1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataTable1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Turns a hex string back into text, two digits per character. For example, "4A" becomes
        /// the character with code 74. The input must have an even number of valid hex digits, or
        /// Int32.Parse throws FormatException.
        /// </summary>
        private static string ConvertByteArray(string s)
        {
            string parameters = "";
            string b;
            int j;
            StringReader sr = new StringReader(s);
            while ((j = sr.Read()) != -1)
            {
                b = "";
                b = b + (char)j;
                b = b + (char)sr.Read();
                j = Int32.Parse(b, System.Globalization.NumberStyles.HexNumber);
                parameters = parameters + (char)j;
            }
            return parameters;
        }

        /// <summary>
        /// Writes each character as uppercase hex with no zero padding. For example, "AB" becomes
        /// "4142", but a code of 10 becomes just "A". ConvertByteArray only reverses this when
        /// every character code is between 0x10 and 0xFF.
        /// </summary>
        private static string ConvertString(string s)
        {
            string parameters = "";
            string b;
            int j;
            StringReader sr = new StringReader(s);
            while ((j = sr.Read()) != -1)
            {
                b = j.ToString("X");
                parameters += b;
            }
            return parameters;
        }

        /// <summary>
        /// Returns the Podpis folder that sits next to podpis.ini.
        /// </summary>
        public static string ZnajdzKatlogPodpis()
        {
            string ini = ZnajdzIni();
            string dir = System.IO.Path.GetDirectoryName(ini);
            dir += "\\Podpis";
            return dir;
        }
        /// <summary>
        /// Finds the path to podpis.ini. It first checks win.ini for the JSTPlus entry and then the
        /// JSTJB entry. From the file found, it reads PathMain from ConfigJSTPlus and then from
        /// ConfigJBPlus. If nothing is found, it uses the current directory. The result always ends
        /// in \podpis.ini.
        /// </summary>
        public static string ZnajdzIni()
        {
            string dir = "";
            string jstplus;
            IniParser iniwin;

            try
            {
                iniwin = new IniParser(@"c:\Windows\win.ini");
                jstplus = iniwin.GetSetting("Lanvilia", "JSTPlus");
                if (jstplus == "") jstplus = iniwin.GetSetting("Lanvilia", "JSTJB");
                if (jstplus != "")
                {
                    var inix = new IniParser(jstplus);
                    dir = inix.GetSetting("ConfigJSTPlus", "PathMain");
                    if (dir == "") dir = inix.GetSetting("ConfigJBPlus", "PathMain");
                }
            }
            catch (FileNotFoundException fe) { ;}
            if (dir == "")
            {
                dir = System.IO.Directory.GetCurrentDirectory();
            }
            dir += @"\podpis.ini";
            return dir;
        }
        /// <summary>
        /// The columns must stay in line with those built in WczytajIni, because rows from either
        /// table are written by ZapiszIni.
        /// </summary>
        public static System.Data.DataTable PrzygotujTabeleIni()
        {
            System.Data.DataTable table = new System.Data.DataTable();

            // Create new DataColumn, set DataType, ColumnName and add to DataTable. 
            DataColumn idColumn = table.Columns.Add("Id", typeof(System.Int32));
            idColumn.AutoIncrement = true;

            table.Columns.Add("Profil");
            table.Columns.Add("Rola");
            table.Columns.Add("Nazwa");

            return table;
        }

        public static System.Data.DataTable WczytajIni(string plikini)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            DataRow row;

            // Create new DataColumn, set DataType, ColumnName and add to DataTable. 
            DataColumn idColumn = table.Columns.Add("Id", typeof(System.Int32));
            idColumn.AutoIncrement = true;

            table.Columns.Add("Profil");
            table.Columns.Add("Rola");
            table.Columns.Add("Nazwa");

            // If the file is missing, the result is an empty table with the same columns.
            if (System.IO.File.Exists(plikini))
            {

                StreamReader f = new StreamReader(plikini, Encoding.GetEncoding("Windows-1250"));


                String s;
                // The loop has no increment part. Every branch has to read the next line itself,
                // or the loop never ends.
                for (s = f.ReadLine(); s != null; )
                {
                    // The "[Profil]" header starts with '[', so it is skipped here. Only entry
                    // lines create rows.
                    if (s.StartsWith("Profil"))
                    {

                        row = table.NewRow();

                        string profil = s.Remove(0, s.IndexOf("=") + 1);

                        row["Profil"] = profil;
                        // "Profil" is 6 characters long, so this keeps only the digits between it
                        // and "=". For example, "Profil2=abc" gives Id 2, and "Profil=abc" gives
                        // Id 0.
                        s = s.Substring(6, s.IndexOf("=") - 6);
                        row["Id"] = 0;
                        if (s.Length > 0) row["Id"] = Convert.ToInt32(s);
                        s = f.ReadLine();
                        // Nazwa is read only on the line directly after Profil, and Rola only
                        // after that. This matches the order ZapiszIni writes them in; lines in
                        // any other order are skipped.
                        if (s != null && s.StartsWith("Nazwa"))
                        {
                            string nazwa = s.Remove(0, s.IndexOf("=") + 1);
                            row["Nazwa"] = nazwa;
                            s = f.ReadLine();
                        }
                        if (s != null && s.StartsWith("Rola"))
                        {
                            string rola = s.Remove(0, s.IndexOf("=") + 1);
                            row["Rola"] = rola;
                            s = f.ReadLine();
                        }
                        
                        table.Rows.Add(row);
                    }
                    else s= f.ReadLine();
                }
                f.Close();
            }
            return table;
        }



        public static string[] ZnajdzbibliotekiCertum()
        {
           List<string> listabibliotek = new List<string>();

           DodajBiblioteke(Environment.SpecialFolder.System, "", @"*pkcs*.dll", listabibliotek);
           DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"*pkcs*.dll", listabibliotek);
           
           return listabibliotek.ToArray();
        }
        public static string[] ZnajdzbibliotekiKIR()
        {
            List<string> listabibliotek = new List<string>();

            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Cryptotech\CryptoCard64", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"CCPkiP1164.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"CCPkiP11.dll", listabibliotek);
            return listabibliotek.ToArray();
        }
        public static string[] ZnajdzbibliotekiSigillum()
        {
            List<string> listabibliotek = new List<string>();
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Cryptotech\CryptoCard", @"CCPkiP1164.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Gemalto\Clasic Client\BIN", @"gclib.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Sigillum", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, "", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Sigillum", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Gemalto\Clasic Client\BIN", @"gclib.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, "", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.System, "", @"CCPkiP1164.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"*pkcs*.dll", listabibliotek);
            return listabibliotek.ToArray();
        }
        

        public static string[] Znajdzbiblioteki()
        {
            List<string> listabibliotek = new List<string>();

            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Unizeto\proCertum SmartSign", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, @"\Sigillum", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, "", @"enigmap11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFiles, "", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Cryptotech\CryptoCard", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Unizeto\proCertum SmartSign", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, @"\Sigillum", @"CCPkiP11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, "", @"enigmap11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.ProgramFilesX86, "", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.System, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"enigmap11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.System, "", @"CCPkiP11.dll", listabibliotek);

            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"*pkcs*.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"enigmap11.dll", listabibliotek);
            DodajBiblioteke(Environment.SpecialFolder.SystemX86, "", @"CCPkiP11.dll", listabibliotek);
            return listabibliotek.ToArray();
        }

        public static string ZapiszIni(System.Data.DataTable tabela)
        {
            string dir = ZnajdzIni();
            // Uses the same Windows-1250 encoding as WczytajIni, so non-ASCII names read back
            // unchanged.
            StreamWriter f = new StreamWriter(dir, false, Encoding.GetEncoding("Windows-1250"));

            try
            {
                f.WriteLine("[Profil]");
                foreach (DataRow row in tabela.Rows)
                {
                    int id = (int)row["Id"];
                    string Id = Convert.ToString(id);
                    // Id 0 is written with no number, which WczytajIni reads back as 0.
                    if (Id == "0") Id = "";
                    f.WriteLine("Profil" + Id + "=" + row["Profil"]);
                    f.WriteLine("Nazwa" + Id + "=" + row["Nazwa"]);
                    f.WriteLine("Rola" + Id + "=" + row["Rola"]);
                } 

                f.Close();
            }
            catch (Exception e) { Form1.bledy.WriteLine(e.Message); }
            // The path is returned even if writing failed; the error goes only to Form1.bledy.
            return dir;
        }


        /// <summary>
        /// The row must hold string values in Id_User and Token, or the casts throw. SKEYID is
        /// stored as given, and the reader hex-decodes it, so Id_User must already be hex text. The
        /// token is hex-encoded here.
        /// </summary>
        public static Profil StworzPlikProfilu(string pkcslibrary, DataRow row, string filename)
        {

            Profil q = new Profil();

            string p = System.IO.Path.GetFileNameWithoutExtension(filename);

            q.DB = System.IO.Path.GetDirectoryName(filename) + @"\bazadanych";

            q.DBTYPE = "pemheart";

            q.DISABLEAUTOEXTERNPINS = "0";
            q.DKEYIDSTATUS = "0";
            q.DKEYTOKSTATUS = "0";
            q.EXTERNDPIN = "0";
            q.EXTERNSPIN = "0";
            q.SKEYTOKSTATUS = "2";
            q.IGNORESFTFILE = "0";
            q.PKCS11KEEPSESSIONOPEN = "0";
            q.SKEYIDSTATUS = "2";
            q.PKCS11LIBRARY = pkcslibrary;
            q.PKCS11SYNCBYLIB = "0";
            q.TYPE = "5";
            q.SKEYID = (string)row["Id_User"];
            q.token = (string)row["Token"];
            q.SKEYTOK = FormDane.ConvertString(q.token);

            // Does nothing if the bazadanych folder already exists.
            Directory.CreateDirectory(q.DB);
            return q;
        }

        public static Profil WczytajPlikProfilu(string filename)
        {
            Profil q = new Profil();
            List<string> lista = new List<string>();
            try
            {
                using StreamReader f = new StreamReader(filename);
                string p = System.IO.Path.GetFileNameWithoutExtension(filename);

                String s;

                q.profilfile = filename;
                for (s = f.ReadLine(); s != null; s = f.ReadLine())
                {
                    // Keys only match when they carry this file's own base name as the prefix, so
                    // a profile must be read under the same file name it was written with. Lines
                    // for any other name are ignored.
                    if (s.StartsWith(@"\" + p + @"\PKCS11LIBRARY[s] "))
                    {
                        q.PKCS11LIBRARY = s.Remove(0, s.IndexOf(" = ") + 3);
                        if (q.PKCS11LIBRARY[0] == '\"') q.PKCS11LIBRARY = q.PKCS11LIBRARY.Remove(0, 1);
                        if (q.PKCS11LIBRARY.Length > 0 && q.PKCS11LIBRARY[q.PKCS11LIBRARY.Length - 1] == '\"') q.PKCS11LIBRARY = q.PKCS11LIBRARY.Remove(q.PKCS11LIBRARY.Length - 1, 1);
                    }
                    if (s.StartsWith(@"\" + p + @"\SKEYID[b] ")) q.SKEYID = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\SKEYTOK[b] ")) q.SKEYTOK = s.Remove(0, s.IndexOf(" = ") + 3);
                    
                    if (s.StartsWith(@"\" + p + @"\IGNORESFTFILE[l] ")) q.IGNORESFTFILE = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\PKCS11KEEPSESSIONOPEN[l] ")) q.PKCS11KEEPSESSIONOPEN = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\SKEYIDSTATUS[l] ")) q.SKEYIDSTATUS = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\TYPE[l] ")) q.TYPE = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\SKEYTOKSTATUS[l] ")) q.SKEYTOKSTATUS = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\DB[s] "))
                    {
                        q.DB = s.Remove(0, s.IndexOf(" = ") + 3);
                        if (q.DB[0] == '\"') q.DB = q.DB.Remove(0, 1);
                        if (q.DB.Length > 0 && q.DB[q.DB.Length - 1] == '\"') q.DB = q.DB.Remove(q.DB.Length - 1, 1);
                    }
                    if (s.StartsWith(@"\" + p + @"\DBTYPE[s] "))
                    {
                        q.DBTYPE = s.Remove(0, s.IndexOf(" = ") + 3);
                        if (q.DBTYPE[0] == '\"') q.DBTYPE = q.DBTYPE.Remove(0, 1);
                        if (q.DBTYPE.Length > 0 && q.DBTYPE[q.DBTYPE.Length - 1] == '\"') q.DBTYPE = q.DBTYPE.Remove(q.DBTYPE.Length - 1, 1);
                    }

                    if (s.StartsWith(@"\" + p + @"\DISABLEAUTOEXTERNPINS[l] ")) q.DISABLEAUTOEXTERNPINS = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\DKEYIDSTATUS[l] ")) q.DKEYIDSTATUS = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\PKCS11SYNCBYLIB[l] ")) q.PKCS11SYNCBYLIB = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\EXTERNDPIN[l] ")) q.EXTERNDPIN = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\EXTERNSPIN[l] ")) q.EXTERNSPIN = s.Remove(0, s.IndexOf(" = ") + 3);
                    if (s.StartsWith(@"\" + p + @"\DKEYTOKSTATUS[l] ")) q.DKEYTOKSTATUS = s.Remove(0, s.IndexOf(" = ") + 3);


                    // The prefix being cut off is "\" + p + "\EXTKEYUSAGES\", which is 15 +
                    // p.Length characters (1 + p + 14). For p = "abc" the first 18 characters are
                    // removed, and the rest of the line is kept as one usage entry.
                    if (s.StartsWith(@"\" + p + @"\EXTKEYUSAGES\")) lista.Add(s.Remove(0, 15+p.Length));
                }
                // The [b] values are stored as hex, so they are decoded here once the whole file
                // has been read.
                if (q.SKEYID != null) q.keyid = FormDane.ConvertByteArray(q.SKEYID);
                if (q.SKEYTOK != null) q.token = FormDane.ConvertByteArray(q.SKEYTOK);
                q.EXTKEYUSAGES = lista.ToArray();
                return q;
            }
            catch (IOException iex)
            {
                // An empty profilfile tells the caller the file could not be read.
                q.profilfile = "";
                return q;

            }
        }
        public static bool ZapiszPlikProfilu(Profil q, string filename)
        {
            try
            {
                string p = System.IO.Path.GetFileNameWithoutExtension(filename);

                // Overwrites the whole file. [s] values are quoted so the reader can strip the
                // quotes again.
                StreamWriter f = new StreamWriter(filename, false);

                f.WriteLine(@"\" + p + @"\DB[s] = " + '"' + q.DB + '"');
                f.WriteLine(@"\" + p + @"\DBTYPE[s] = " + '"' + q.DBTYPE + '"');
                f.WriteLine(@"\" + p + @"\DISABLEAUTOEXTERNPINS[l] = " + q.DISABLEAUTOEXTERNPINS);
                f.WriteLine(@"\" + p + @"\DKEYIDSTATUS[l] = " + q.DKEYIDSTATUS);
                f.WriteLine(@"\" + p + @"\DKEYTOKSTATUS[l] = " + q.DKEYTOKSTATUS);
                f.WriteLine(@"\" + p + @"\EXTERNDPIN[l] = " + q.EXTERNDPIN);
                f.WriteLine(@"\" + p + @"\EXTERNSPIN[l] = " + q.EXTERNSPIN);
                if (q.EXTKEYUSAGES != null)
                {
                    foreach (string s in q.EXTKEYUSAGES)
                    {
                        f.WriteLine(@"\" + p + @"\EXTKEYUSAGES\" + s);
                    }
                }
                f.WriteLine(@"\" + p + @"\IGNORESFTFILE[l] = " + q.IGNORESFTFILE);
                f.WriteLine(@"\" + p + @"\PKCS11KEEPSESSIONOPEN[l] = " + q.PKCS11KEEPSESSIONOPEN);
                f.WriteLine(@"\" + p + @"\PKCS11LIBRARY[s] = " + '"' + q.PKCS11LIBRARY + '"');
                // Unlike the other keys, this one is written with two spaces before "=". The
                // reader still matches it, because it checks for "[l] " and then finds " = "
                // starting at the second space.
                f.WriteLine(@"\" + p + @"\PKCS11SYNCBYLIB[l]  = " + q.PKCS11SYNCBYLIB);
                f.WriteLine(@"\" + p + @"\SKEYID[b] = " + q.SKEYID);
                f.WriteLine(@"\" + p + @"\SKEYIDSTATUS[l] = " + q.SKEYIDSTATUS);
                f.WriteLine(@"\" + p + @"\SKEYTOK[b] = " + q.SKEYTOK);
                f.WriteLine(@"\" + p + @"\SKEYTOKSTATUS[l] = " + q.SKEYTOKSTATUS);
                f.WriteLine(@"\" + p + @"\TYPE[l] = " + q.TYPE);

                f.Close();
                return true;
            }
            catch (IOException ex)
            {
                Form1.bledy.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the files in folder katalog plus sciezka that match plik. sciezka is joined on
        /// directly, so it must be empty or start with a backslash. A path already in the list is
        /// not added twice, so the order of calls decides which copy comes first.
        /// </summary>
        private static void DodajBiblioteke(Environment.SpecialFolder katalog, string sciezka, string plik, List<string> x)
        {
            string module = Environment.GetFolderPath(katalog);
            // GetFolderPath returns an empty string when the folder does not exist on this system,
            // and such folders are skipped.
            if (module != "")
            {
                DirectoryInfo di = new DirectoryInfo(module + sciezka);
                if (di.Exists)
                {
                    FileInfo[] rgFiles;
                    if ((rgFiles = di.GetFiles(plik)) != null)
                    {
                        foreach (FileInfo fi in rgFiles)
                        {
                            if (!x.Contains(fi.FullName)) x.Add(fi.FullName);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Collects up to 10 objects from each slot that holds a token and joins them into one
        /// array. Returns null when no slot has a token or when any step throws.
        /// </summary>
        private P11Object[] PobierzObiekty(string sciezka, out string label)
        {
            label = "";
            try
            {
                Form1.bledy.WriteLine(sciezka);
                Module m = Module.GetInstance(sciezka);
                
                
                m.Initialize();
                Form1.bledy.WriteLine("m.Initialize");
                Info info = m.GetInfo();
                Form1.bledy.WriteLine("m.GetInfo");
                // With false, slots without a card are listed too, which is why IsTokenPresent is
                // checked below.
                Slot[] slotList = m.GetSlotList(false);
                Form1.bledy.WriteLine(" m.GetSlotList(false)");
                if (slotList.GetLength(0) == 0)
                {
                    MessageBox.Show(this, "Nie znaleziono wpisów na karcie. Sprawdź czy karta jest obecna i wybrano właściwą bibliotekę PKCS11", "Error");
                }
                int cnt = slotList.GetLength(0);
                Form1.bledy.WriteLine(slotList.GetLength(0).ToString());
                P11Object[] o = null;
                if (cnt > 0 && slotList[0].Token != null) label = slotList[0].Token.TokenInfo.Label;
                
                for (int j = 0; j < cnt; j++)
                {
                    if (slotList[j].Token != null) Form1.bledy.WriteLine(label);

                    if (slotList[j].SlotInfo.IsTokenPresent)
                    {
                        // for each slot get the token
                        Token token = slotList[j].Token;
                        TokenInfo ti = token.TokenInfo;

                        using Net.Sf.Pkcs11.Session session = token.OpenSession(false);

                        // A null template matches every object on the token.
                        session.FindObjectsInit(null);
                        P11Attribute[] p = new P11Attribute[1];
                        p[0] = new CharArrayAttribute(CKA.ID);

                        if (o != null && o.Length > 0)
                        {
                            List<P11Object> l = new List<P11Object>(o);
                            l.AddRange(session.FindObjects(10));
                            o = l.ToArray();
                        }
                        else
                        {

                            o = session.FindObjects(10);
                            label = slotList[j].Token.TokenInfo.Label;
                        }
                        // The search must be ended before the session is disposed at the end of
                        // this block.
                        session.FindObjectsFinal();
                    }

                }
                // Finalize_ is called only on the success path.
                m.Finalize_();
                return o;
            }
            catch (Exception e)
            {
                Form1.bledy.WriteLine(e.Message);
                MessageBox.Show(e.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the last row, not the first, that is marked Pokaz and whose validity window
        /// strictly contains the current time. Returns null if no row qualifies. The table needs
        /// the columns Pokaz, NotBefore and NotAfter.
        /// </summary>
        public System.Data.DataRow WybierzKlucz(System.Data.DataTable dataTable)
        {
            if (dataTable.Rows.Count == 0) return null;

            DateTime d = DateTime.Now;

            DataRow x = null;
            foreach (DataRow certrow in dataTable.Rows)
            {
                if (certrow["Pokaz"].Equals(true))
                {
                    // DBNull fails the "is DateTime" checks, so rows without dates are never
                    // chosen.
                    if (certrow["NotBefore"] is System.DateTime && certrow["NotAfter"] is System.DateTime && (System.DateTime)certrow["NotBefore"] < d && (System.DateTime)certrow["NotAfter"] > d)
                        x = certrow;
                }


            }
            return x;

        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public FormDane()
        {
            InitializeComponent();
        }
    }
}
