/*
 * Hosts a WebBrowser that fills the pane. FillByURL loads a page through CBWebView.Navigate, which
 * posts the stored credentials. After each completed document, the list of DocumentIFrameManager
 * objects is rebuilt, one for each frame of the page.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyneDex
{
    /// <summary>
    /// Task pane showing a trace page; clicks in its frames insert formulas and extract tables.
    /// </summary>
    public class TraceWindow : UserControl
    {
        protected readonly WebBrowser box = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
        private readonly List<DocumentIFrameManager> frameManagers = new List<DocumentIFrameManager>();

        public TraceWindow()
        {
            Controls.Add(box);
            box.DocumentCompleted += (sender, e) =>
            {
                // Cleared first so that managers of the previous page do not remain.
                frameManagers.Clear();
                foreach (HtmlWindow frame in box.Document.Window.Frames)
                    frameManagers.Add(new DocumentIFrameManager(frame, box, true));
            };
        }

        public void FillByURL(string url)
        {
            CBWebView.Navigate(box, url);
        }
    }
}
