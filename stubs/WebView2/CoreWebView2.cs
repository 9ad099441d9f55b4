// Stand-in for the WebView2 engine objects (Microsoft.Web.WebView2.Core): the real engine is Windows-only. No page is loaded;
// PostWebMessageFromPage stands for the page's window.chrome.webview.postMessage(obj). Only the members the add-in uses.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>The engine's environment; nothing to configure here.</summary>
    public class CoreWebView2Environment { }

    public class CoreWebView2
    {
        readonly Action<string> navigated;

        internal CoreWebView2(Action<string> navigated) => this.navigated = navigated;

        /// <summary>Raised by <see cref="PostWebMessageFromPage"/>.</summary>
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>The current page's address ("about:blank" before any navigation).</summary>
        public string Source { get; private set; } = "about:blank";

        /// <summary>Records the address (also as the control's Source); no page is fetched.</summary>
        public void Navigate(string uri)
        {
            Source = new Uri(uri).AbsoluteUri;
            navigated?.Invoke(Source);
        }

        /// <summary>No script engine: completes with "null".</summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        /// <summary>Stands for the page calling window.chrome.webview.postMessage(obj): raises WebMessageReceived with obj's JSON.</summary>
        public void PostWebMessageFromPage(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson));
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source; WebMessageAsJson = webMessageAsJson;
        }

        /// <summary>Address of the page that posted the message.</summary>
        public string Source { get; }
        public string WebMessageAsJson { get; }

        /// <summary>The message when the page posted a string; otherwise throws ArgumentException, as WebView2 does.</summary>
        public string TryGetWebMessageAsString()
        {
            JToken token;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(WebMessageAsJson ?? "")) { DateParseHandling = DateParseHandling.None })
                    token = JToken.ReadFrom(reader);
            }
            catch (JsonException) { token = null; }
            if (token?.Type != JTokenType.String) throw new ArgumentException("The message posted is not a string.");
            return (string)token;
        }
    }
}
