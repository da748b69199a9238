// Stand-in for the Windows certificate dialog X509Certificate2UI (System.Security), whose Mono copy
// throws NotImplementedException: a plain window with the certificate's text, shown without waiting.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            Form okno = new Form();
            okno.Text = "Certyfikat";
            TextBox tekst = new TextBox();
            tekst.Multiline = true;
            tekst.ReadOnly = true;
            tekst.ScrollBars = ScrollBars.Both;
            tekst.Dock = DockStyle.Fill;
            tekst.Text = certificate.ToString(true).Replace("\n", Environment.NewLine);
            okno.Controls.Add(tekst);
            okno.Show();
        }
    }
}
