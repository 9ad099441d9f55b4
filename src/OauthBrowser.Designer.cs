using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyneDex
{
    [ComVisible(true)]
    [DesignerGenerated()]
    public class OauthBrowser : UserControl
    {
        private static ExcelDna.Integration.CustomUI.CustomTaskPane customtaskpane;
        // Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;
        private WebBrowser _box;
        private ToolTip _ToolTip1;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._box = new WebBrowser();
            this._ToolTip1 = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // box
            // 
            this._box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._box.Location = new Point(3, 0);
            this._box.MinimumSize = new Size(20, 20);
            this._box.Name = "box";
            this._box.Size = new Size(683, 639);
            this._box.TabIndex = 7;
            this._box.WebBrowserShortcutsEnabled = false;
            // 
            // oauthBrowser
            // 
            this.AutoScaleDimensions = new SizeF(6.0F, 13.0F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this._box);
            this.Name = "oauthBrowser";
            this.Size = new Size(691, 661);
            this.ResumeLayout(false);
        }

        
        public event EventHandler tokenReceived;

        public OauthBrowser()
        {
            InitializeComponent();
            
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_PARENTNOTIFY = 0x210;
            if (m.Msg == WM_PARENTNOTIFY && !this.Focused)
                this.Focus();

            base.WndProc(ref m);
        }

        public void LinkedInToken(ref ExcelDna.Integration.CustomUI.CustomTaskPane oauthPane, string host)
        {
            customtaskpane = oauthPane;
            var Url = string.Format("https://{0}/linkedin2/startOauthLogin", host);
            box.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(box_TokenDocumentCompleted);
            box.Navigate(Url);
        }

        private void box_TokenDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            string[] parsedContent = Strings.Split(Strings.Trim(box.Document.Body.InnerText), "cbtoken::");
            if (parsedContent.Length > 1)
            {
                string token = parsedContent[1];
                if (customtaskpane is object)
                    customtaskpane.Delete();
                tokenReceived?.Invoke(token, EventArgs.Empty);
            }
        }

        public void GoogleToken(ref ExcelDna.Integration.CustomUI.CustomTaskPane oauthPane, string host)
        {
            customtaskpane = oauthPane;
            var Url = string.Format("https://{0}/google/start", host);
            box.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(box_TokenDocumentCompleted);
            box.Navigate(Url);
        }

        internal WebBrowser box
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _box;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _box = value;
            }
        }

        internal ToolTip ToolTip1
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _ToolTip1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ToolTip1 = value;
            }
        }
    }
}
