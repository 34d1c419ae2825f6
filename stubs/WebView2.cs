// Stand-in for the WebView2 control and the Edge WebView2 runtime, which exist only on Windows.
// It renders no HTML: Navigate fetches the page and shows its text, ExecuteScriptAsync runs the script
// with Node.js against that page, and CapturePreviewAsync draws the control into an image.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2() { ResizeRedraw = true; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() { return "stand-in"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        // Runs in Node.js before the page's script: location, a fetch relative to it and chrome.webview.postMessage.
        private const string Prelude = @"const page = new URL(process.env.AKAPEN_PAGE), send = item => process.stdout.write(JSON.stringify(item) + '\n'), get = fetch;
Object.assign(globalThis, { location: page, fetch: (input, init) => get(new URL(input, page), init), chrome: { webview: { postMessage: message => send({ message }) } } });
let source = ''; process.stdin.on('data', data => source += data).on('end', () => send({ result: JSON.stringify(require('vm').runInThisContext(source)) ?? 'null' }));";
        private readonly WebView2 view;
        private string page;

        internal CoreWebView2(WebView2 view) { this.view = view; }

        // The stand-in's pages open no windows.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            page = uri;
            CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs();
            using (HttpClientHandler handler = new HttpClientHandler { UseProxy = false })
            using (HttpClient client = new HttpClient(handler))
            {
                try
                {
                    HttpResponseMessage response = await client.GetAsync(uri);
                    view.Text = await response.Content.ReadAsStringAsync();
                    completed.IsSuccess = response.IsSuccessStatusCode;
                    completed.WebErrorStatus = response.StatusCode.ToString();
                }
                catch (HttpRequestException error) { completed.WebErrorStatus = error.Message; }
            }
            if (NavigationCompleted != null) NavigationCompleted(this, completed);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("node", "-e \"" + Prelude + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["AKAPEN_PAGE"] = page;
            Process node = Process.Start(startInfo);
            node.StandardInput.Write(script);
            node.StandardInput.Close();
            TaskCompletionSource<string> result = new TaskCompletionSource<string>();
            ReadMessages(node, result);
            return result.Task;
        }

        // Each line from Node.js is the script's result or a posted message, raised here on the UI thread.
        private async void ReadMessages(Process node, TaskCompletionSource<string> result)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            using (node)
            {
                string line;
                while ((line = await node.StandardOutput.ReadLineAsync()) != null)
                {
                    Dictionary<string, object> item = serializer.Deserialize<Dictionary<string, object>>(line);
                    object value;
                    if (item.TryGetValue("result", out value)) result.TrySetResult((string)value);
                    else if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs((string)item["message"]));
                }
            }
            result.TrySetResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using (Bitmap bitmap = new Bitmap(view.Width, view.Height))
            {
                view.DrawToBitmap(bitmap, new Rectangle(Point.Empty, view.Size));
                bitmap.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            }
            return Task.FromResult(0);
        }
    }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public string WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class WebView2RuntimeNotFoundException : Exception { }
}
