// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): the served control calls Win32 BeginPaint
// on every paint under Mono and its engine is Windows-only, so this plain control renders no page (it paints its Source
// address) and runs no script. Only the members the add-in uses.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Options for creating the engine; unused here.</summary>
    public class CoreWebView2CreationProperties { }

    public class WebView2 : Control, ISupportInitialize
    {
        Uri source;

        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public double ZoomFactor { get; set; } = 1;

        /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> has completed.</summary>
        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>The page's address; setting it once the engine exists also navigates there.</summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Invalidate();
                if (value != null && CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        /// <summary>Creates <see cref="CoreWebView2"/> at once (navigating to <see cref="Source"/> if set).</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(uri => { source = new Uri(uri); Invalidate(); });
                if (source != null) CoreWebView2.Navigate(source.AbsoluteUri);
            }
            return Task.CompletedTask;
        }

        /// <summary>No script engine: completes with "null" (the JSON of undefined); fails before the engine exists.</summary>
        public Task<string> ExecuteScriptAsync(string script) =>
            CoreWebView2 == null
                ? Task.FromException<string>(new InvalidOperationException("The instance of CoreWebView2 is uninitialized."))
                : CoreWebView2.ExecuteScriptAsync(script);

        public void BeginInit() { }
        public void EndInit() { }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            TextRenderer.DrawText(e.Graphics, source?.AbsoluteUri ?? "", Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
