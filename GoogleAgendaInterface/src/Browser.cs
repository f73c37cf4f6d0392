using System.Windows.Forms;

namespace GoogleAgendaInterface
{
    /* ******************************
     * Browser.cs
     * Fenetre de connexion Google : remplit le formulaire
     * et se ferme sur la page d'approbation
     * ******************************/
    public class Browser : Form
    {
        public WebBrowser webBrowser1;
        public bool Success;           // true quand la page d'approbation est atteinte

        private string Email;
        private string Password;

        public Browser(string email, string password)
        {
            Email = email;
            Password = password;
            Text = "Google";
            webBrowser1 = new WebBrowser { Dock = DockStyle.Fill };
            webBrowser1.DocumentCompleted += DocumentCompleted;
            Controls.Add(webBrowser1);
        }

        private void DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // La page d'approbation contient le code : on ferme
            if (webBrowser1.Url.OriginalString.Contains("https://accounts.google.com/o/oauth2/approval"))
            {
                Success = true;
                Close();
                return;
            }
            // Sinon on remplit le formulaire de connexion
            HtmlElement email = webBrowser1.Document.GetElementById("Email");
            HtmlElement password = webBrowser1.Document.GetElementById("Passwd");
            if (email != null)
                email.SetAttribute("value", Email);
            if (password != null)
                password.SetAttribute("value", Password);
        }
    }
}
