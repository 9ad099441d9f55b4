/*
 * Toggles a web browser panel between a company explorer page and the data point explorer page on
 * the logged-in API host. Each navigation posts the stored credentials as a URL-encoded form body,
 * while the link's Tag records which page is showing and the task pane is widened or restored to
 * match.
 */
using System;
using System.Windows.Forms;
using ExcelDna.Integration.CustomUI;
using System.Text;
using System.Web;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace SyneDex
{
    /// <summary>
    /// Handles "Exploring Companies" tasks in the explore data points window.
    /// </summary>
    static class ExploreCompaniesWindow
    {
        /// <summary>
        /// This  handles clicks to the  "Click here to explore available companies"" link in the "Data Point Explorer" .
        /// </summary>

        public static void linkClicked(object sender, LinkLabelLinkClickedEventArgs e, LinkLabel link, BuildFormulaControl control, WebBrowser box, CustomTaskPane ctp)
        {
            // Tag holds the toggle state; an unset Tag converts to false, so the first click opens
            // the company explorer.
            if (Conversions.ToBoolean(link.Tag) == false)
            {
                link.Tag = true;
                var URL = "https://" + MiveviaAPIClient.GetLoggedInClient(false).Host + "/benchmark/" + "exploreCompanies";
                var authInfo = "uname=" + HttpUtility.UrlEncode(APICredentials.StoredUserName) + "&pass=" + HttpUtility.UrlEncode(APICredentials.storedPassword);
                var authBytes = Encoding.ASCII.GetBytes(authInfo);
                // Both the control and the pane widen to 1200 so the companies page fits; the else
                // branch restores the pane's initial width.
                control.Size = new System.Drawing.Size(1200, control.Size.Height);
                ctp.Width = 1200;
                // Passing post data makes Navigate send a POST, and the header marks the body as
                // form-encoded.
                box.Navigate(URL, null, authBytes, "Content-Type: application/x-www-form-urlencoded");
            }
            else
            {
                link.Tag = false;
                NavigateToDataPointExplorer(box);
                ctp.Width = Ribbon.InitialCTPWidth;
            }

        }

        public static void NavigateToDataPointExplorer(WebBrowser box)
        {
            var client = MiveviaAPIClient.GetLoggedInClient(false);
            var authInfo = "uname=" + HttpUtility.UrlEncode(APICredentials.StoredUserName) + "&pass=" + HttpUtility.UrlEncode(APICredentials.storedPassword);
            // Without a logged-in client nothing is loaded, and the browser keeps its current
            // page.
            if (!Information.IsNothing(client))
            {
                var url = string.Format("https://{0}/benchmark/exploredatapoints?counts=true", client.Host);

                box.Navigate(url, null, Encoding.ASCII.GetBytes(authInfo), "Content-Type: application/x-www-form-urlencoded");
            }
        }
    }
}
