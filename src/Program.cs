using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

// Instalador minúsculo do certificado que a SolteVik usa para assinar os apps.
//
// Pra que serve: assinar o PrintDude (e utilitários) com um certificado
// conhecido - assim o Windows mostra "SolteVik" em vez de "Editor
// desconhecido" na hora de instalar ou rodar.
//
// Segurança: instala o certificado SÓ na conta atual (StoreLocation.CurrentUser,
// não precisa de admin) nos repositórios de autoridades raiz confiáveis e de
// editores confiáveis. Pra tirar: rodar este mesmo programa de novo, que
// detecta o certificado já instalado e oferece a opção de REMOVER.
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        X509Certificate2 cert;
        // Reads the embedded resource named "cert". If that resource is absent, the stream is null
        // and the copy throws before any window appears.
        using (var s = typeof(Program).Assembly.GetManifestResourceStream("cert"))
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            cert = new X509Certificate2(ms.ToArray());
        }

        // Counts as installed only when both stores hold the certificate, so a run that left it in
        // just one store offers installing again rather than removing.
        bool ja = Tem(StoreName.Root, cert) && Tem(StoreName.TrustedPublisher, cert);
        string info = string.Format(
            "Certificado: {0}\nVálido até: {1:dd/MM/yyyy}\nImpressão digital: {2}",
            cert.GetNameInfo(X509NameType.SimpleName, false), cert.NotAfter, cert.Thumbprint);

        if (ja)
        {
            // Button2 makes "No" the default, so pressing Enter does not remove anything.
            if (MessageBox.Show(
                  "O certificado da SolteVik já está instalado neste usuário do Windows.\n\n" +
                  "Quer REMOVER?\n\n" + info,
                  "Certificado SolteVik", MessageBoxButtons.YesNo,
                  MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Removes in the reverse order of installation. Removing from Root may also raise a
            // Windows confirmation. If the user declines there, the exception lands in the catch below.
            try
            {
                Tirar(StoreName.TrustedPublisher, cert);
                Tirar(StoreName.Root, cert);
                MessageBox.Show("Certificado removido.", "Certificado SolteVik",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                // A failure after TrustedPublisher was emptied leaves the certificate in Root only,
                // and the next run then offers installing again.
                MessageBox.Show("Não foi removido (" + ex.Message + ").",
                    "Certificado SolteVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        if (MessageBox.Show(
              "Este programa instala o certificado que a SolteVik usa para assinar " +
              "os apps dela (como o PrintDude).\n\n" +
              "Depois disso, o Windows mostra \"SolteVik\" como autor do app em " +
              "vez de \"Editor desconhecido\" e confirma que o arquivo não foi " +
              "alterado.\n\n" +
              "• Instala só para o seu usuário do Windows (não precisa de administrador).\n" +
              "• Serve só para assinar programas: não vale para sites nem para emitir outros certificados.\n" +
              "• Para tirar, é só abrir este programa de novo.\n\n" +
              "O Windows vai mostrar um aviso de segurança pedindo para confirmar: " +
              "confira a impressão digital abaixo e clique em \"Sim\".\n\n" + info,
              "Instalar certificado SolteVik", MessageBoxButtons.OKCancel,
              MessageBoxIcon.Information) != DialogResult.OK)
            return;

        // Root goes first because adding to the current user's Root store triggers the Windows
        // confirmation the message above mentions. If the user declines there, the exception skips
        // TrustedPublisher and lands in the catch below.
        try
        {
            // Root: para o Windows confiar na cadeia (raiz do próprio certificado)
            Por(StoreName.Root, cert);
            // TrustedPublisher: para o editor ser confiado e o app rodar sem aviso
            Por(StoreName.TrustedPublisher, cert);
            MessageBox.Show("Pronto! O certificado da SolteVik foi instalado.",
                "Certificado SolteVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.Exception ex)
        {
            // A failure after Root succeeded leaves the certificate in Root only, and the next run
            // then offers installing again.
            MessageBox.Show("Não foi instalado (" + ex.Message + ").",
                "Certificado SolteVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    static bool Tem(StoreName n, X509Certificate2 c)
    {
        using (var s = new X509Store(n, StoreLocation.CurrentUser))
        {
            s.Open(OpenFlags.ReadOnly);
            // Matches by thumbprint with validOnly false, so an expired or untrusted copy is still
            // found and can be removed.
            return s.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, false).Count > 0;
        }
    }
    static void Por(StoreName n, X509Certificate2 c) { using (var s = new X509Store(n, StoreLocation.CurrentUser)) { s.Open(OpenFlags.ReadWrite); s.Add(c); } }
    static void Tirar(StoreName n, X509Certificate2 c) { using (var s = new X509Store(n, StoreLocation.CurrentUser)) { s.Open(OpenFlags.ReadWrite); s.Remove(c); } }
}
