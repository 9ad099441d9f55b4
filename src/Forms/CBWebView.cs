using System;
using System.Text;
using System.Web;
using System.Windows.Forms;

namespace SyneDex
{
    /// <summary>
    /// A window showing a page of the Mivevia site, logged in with the stored credentials.
    /// </summary>
    public class CBWebView : Form
    {
        protected readonly WebBrowser box = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };

        public CBWebView(Uri url)
        {
            Text = "Mivevia";
            Width = 1200;
            Height = 800;
            Controls.Add(box);
            Navigate(box, url.AbsoluteUri);
        }

        // Shows the page, posting the stored user name and password as the site's login form does.
        internal static void Navigate(WebBrowser browser, string url)
        {
            var authInfo = "uname=" + HttpUtility.UrlEncode(APICredentials.StoredUserName) + "&pass=" + HttpUtility.UrlEncode(APICredentials.storedPassword);
            browser.Navigate(url, null, Encoding.ASCII.GetBytes(authInfo), "Content-Type: application/x-www-form-urlencoded");
        }
    }

    /// <summary>
    /// The site's templates page.
    /// </summary>
    public class Templates : CBWebView
    {
        public Templates() : base(new Uri("https://" + MiveviaAPIClient.GetLoggedInClient(false).Host + "/excelAddIn/templates"))
        {
            Text = "Mivevia Templates";
        }
    }
}
