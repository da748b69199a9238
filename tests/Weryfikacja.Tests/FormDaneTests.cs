/*
 * Tests of FormDane's podpis.ini table, ini lookup, profile-file and key-choice helpers. Each file
 * test runs in a fresh Folder, so names FormDane writes relative to the current directory land
 * there.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using WindowsFormsApplication2;
using Xunit;

namespace Weryfikacja.Tests
{
    public class FormDaneTests
    {
        [Fact]
        public void ProfileTableOfPodpisIniIsWrittenAndReadBack()
        {
            using (var folder = new Folder())
            {
                DataTable table = FormDane.PrzygotujTabeleIni();
                // Columns are the id and three texts. The Polish letters check the code page, and
                // ids 0 and 2 check that a gap in ids survives the round trip.
                table.Rows.Add(0, "Profil główny", "Podpisujący", "Żółć");
                table.Rows.Add(2, "Drugi", "Zatwierdzający", "Ęą");

                string ini = FormDane.ZapiszIni(table);
                // The expected path joins the folder and the file name with a backslash, as
                // FormDane builds it, not with Path.Combine.
                Assert.Equal(folder.Path + "\\podpis.ini", ini);
                // The file is read as Windows-1250, so this passes only if "Żółć" was written in
                // that code page.
                Assert.Contains("Nazwa=Żółć", File.ReadAllText(ini, Encoding.GetEncoding("Windows-1250")));

                DataTable read = FormDane.WczytajIni(ini);
                Assert.Equal(2, read.Rows.Count);
                // ItemArray compares a boxed int and strings, so the id must come back as the same
                // type, not as text.
                Assert.Equal(new object[] { 0, "Profil główny", "Podpisujący", "Żółć" }, read.Rows[0].ItemArray);
                Assert.Equal(new object[] { 2, "Drugi", "Zatwierdzający", "Ęą" }, read.Rows[1].ItemArray);
            }
        }

        [Fact]
        public void PodpisIniIsFoundThroughWinIniOrInTheCurrentFolder()
        {
            using (var folder = new Folder())
            {
                // With no win.ini entry yet, the file is expected in the current folder.
                Assert.Equal(folder.Path + "\\podpis.ini", FormDane.ZnajdzIni());

                // On Unix this backslashed path is a single file name relative to the current
                // directory, so it is created inside the folder.
                File.WriteAllText(@"c:\Windows\win.ini", "[lanvilia]\r\nJSTPlus = " + folder["jst.ini"] + "\r\n");
                // PathMain appears in two sections. Only the one under [ConfigJSTPlus] may be
                // used, and "zla" in [Inne] must be ignored.
                File.WriteAllText(folder["jst.ini"], "[Inne]\r\nPathMain=zla\r\n[ConfigJSTPlus]\r\nPathMain=" + folder["jst"] + "\r\n");
                Assert.Equal(folder["jst"] + "\\podpis.ini", FormDane.ZnajdzIni());
            }
        }

        [Fact]
        public void ProfileFileKeepsEveryField()
        {
            using (var folder = new Folder())
            {
                DataTable keys = new DataTable();
                keys.Columns.Add("Id_User");
                keys.Columns.Add("Token");
                keys.Rows.Add("4B6C7563", "Karta 1");
                string file = folder["profil1.ini"];

                // Builds a profile from the PKCS#11 module path and a key row with Id_User and
                // Token, for the given target file.
                Profil made = FormDane.StworzPlikProfilu("/usr/lib/pkcs11.so", keys.Rows[0], file);
                made.EXTKEYUSAGES = new[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4" };
                Assert.True(Directory.Exists(folder.Path + "\\bazadanych"));
                Assert.True(FormDane.ZapiszPlikProfilu(made, file));

                Profil read = FormDane.WczytajPlikProfilu(file);
                // Saving the profile that was read back shows that a read profile can be written
                // again.
                Assert.True(FormDane.ZapiszPlikProfilu(read, file));
                Assert.Equal(file, read.profilfile);
                Assert.Equal("Kluc", read.keyid);
                Assert.Equal("Karta 1", read.token);
                Assert.Equal("4B617274612031", read.SKEYTOK);
                Assert.Equal(made.EXTKEYUSAGES, read.EXTKEYUSAGES);
                // Every string field of Profil is compared by reflection, so a field added later
                // is covered without editing the test. profilfile and keyid are checked against
                // fixed values above instead.
                foreach (var field in typeof(Profil).GetFields())
                    if (field.FieldType == typeof(string) && field.Name != "profilfile" && field.Name != "keyid")
                        Assert.True(Equals(field.GetValue(made), field.GetValue(read)), field.Name);
            }
        }

        [Fact]
        public void KeyChoiceTakesTheShownKeyValidToday()
        {
            DataTable certs = new DataTable();
            certs.Columns.Add("Pokaz", typeof(bool));
            certs.Columns.Add("NotBefore", typeof(DateTime));
            certs.Columns.Add("NotAfter", typeof(DateTime));
            DateTime now = DateTime.Now;
            using (var form = new FormDane())
            {
                // An empty table gives null.
                Assert.Null(form.WybierzKlucz(certs));
                // The rows are expired, valid, hidden (Pokaz false) and not yet valid. Only the
                // second is both shown and valid now, so it must be returned as the same DataRow
                // object.
                certs.Rows.Add(true, now.AddDays(-2), now.AddDays(-1));
                DataRow valid = certs.Rows.Add(true, now.AddDays(-1), now.AddDays(1));
                certs.Rows.Add(false, now.AddDays(-1), now.AddDays(1));
                certs.Rows.Add(true, now.AddDays(1), now.AddDays(2));
                Assert.Same(valid, form.WybierzKlucz(certs));
            }
        }
    }
}
