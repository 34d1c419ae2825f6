/*
 * Runs a local Node server and shows it in an embedded WebView2 window. When the form is first
 * shown, StartAsync finds node.exe and starts server.mjs, passing a fresh instance id, the port
 * and its own pid in the environment, and sends the server's output to a log file. It then polls
 * api/status until the server reports that same id, and only then creates the browser and opens
 * the local address. MonitorServer then checks once a second whether the server has exited.
 * StopServer sets the stopping flag and cancels the lifetime token, so Fail, closing the form and
 * any pending waits all end in one shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class Launcher : Form
{
    private readonly string root;
    /// <summary>
    /// This is a random id for each launch. WaitForServer accepts only a status reply that echoes
    /// it, so a different server already on the port is rejected instead of shown.
    /// </summary>
    private readonly string instance;
    private readonly string address;
    private readonly WebView2 web;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// This lock guards log, because output lines arrive on reader threads while StopServer may
    /// dispose the writer.
    /// </summary>
    private readonly object logLock;
    private Process server;
    private StreamWriter log;
    private ChildJob job;
    /// <summary>
    /// StopServer sets this once. StartAsync checks it after each await, so a window closed during
    /// startup does not go on to build the browser.
    /// </summary>
    private bool stopping;

    internal Launcher()
    {
        root = Path.GetFullPath(Path.Combine(Program.Bin, ".."));
        instance = Guid.NewGuid().ToString();
        // Only smoke tests may override the port through AKAPEN_PORT. A non-numeric value makes
        // int.Parse throw here, in the constructor.
        int port = Program.SmokeTest ? int.Parse(Environment.GetEnvironmentVariable("AKAPEN_PORT") ?? "8768") : 8768;
        address = "http://127.0.0.1:" + port + "/";
        web = new WebView2();
        lifetime = new CancellationTokenSource();
        logLock = new object();
        Text = "AKAPEN";
        ClientSize = new System.Drawing.Size(1360, 860);
        MinimumSize = new System.Drawing.Size(850, 620);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // Startup runs after the form is visible so that failures can be shown over it.
        // Cancellation caused by shutdown is swallowed, and any other error goes to Fail.
        Shown += async delegate
        {
            try { await StartAsync(port); }
            catch (OperationCanceledException) { }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { Fail(new Exception("Microsoft Edge WebView2 Runtimeが必要です。https://developer.microsoft.com/microsoft-edge/webview2/ からインストールしてください。")); }
            catch (Exception ex) { Fail(ex); }
        };
        FormClosed += delegate { StopServer(); };
    }

    private string FindNode()
    {
        // A bundled runtime is used first. Otherwise each PATH entry is tried in order, with
        // surrounding quotes stripped and entries that are not valid paths skipped.
        string bundled = Path.Combine(Program.Bin, "runtime", "node.exe");
        if (File.Exists(bundled)) return bundled;
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            try { string candidate = Path.Combine(directory.Trim(new[] { '\"' }), "node.exe"); if (File.Exists(candidate)) return candidate; }
            catch (ArgumentException) { }
        }
        throw new FileNotFoundException("Node.jsが見つかりません。windows\\build.ps1を実行するか、Node.jsをインストールしてください。");
    }
    private void WriteLog(string line) { if (line == null) return; lock (logLock) { if (log != null) log.WriteLine(line); } }
    private async Task StartAsync(int port)
    {
        if (!File.Exists(Path.Combine(root, "server.mjs"))) throw new FileNotFoundException("共通ファイルが見つかりません。windowsフォルダをserver.mjsと一緒に移動してください。");
        // This call is made for its exception: with no runtime installed it throws the
        // runtime-not-found error that the Shown handler catches, before any server is started.
        CoreWebView2Environment.GetAvailableBrowserVersionString();
        // The log is overwritten on each launch, and AutoFlush keeps it current if the process
        // dies.
        log = new StreamWriter(Path.Combine(root, Program.SmokeTest ? "windows/.smoke-server.log" : ".akapen-server.log"), false, Encoding.UTF8) { AutoFlush = true };
        job = new ChildJob();
        ProcessStartInfo startInfo = new ProcessStartInfo(FindNode(), "\"" + Path.Combine(root, "server.mjs") + "\"");
        startInfo.WorkingDirectory = root;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardInput = true;
        startInfo.EnvironmentVariables["AKAPEN_INSTANCE_ID"] = instance;
        startInfo.EnvironmentVariables["AKAPEN_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString();
        startInfo.EnvironmentVariables["AKAPEN_PORT"] = port.ToString();
        server = new Process { StartInfo = startInfo };
        server.OutputDataReceived += (sender, args) => WriteLog(args.Data);
        server.ErrorDataReceived += (sender, args) => WriteLog(args.Data);
        server.Start();
        job.Assign(server);
        server.StandardInput.Close();
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        await WaitForServer();
        if (stopping) return;
        string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AKAPEN", "WebView2");
        if (Program.SmokeTest) userData = Path.Combine(Program.Bin, ".smoke-profile");
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
        if (stopping) return;
        await web.EnsureCoreWebView2Async(environment);
        if (stopping) return;
        // Popups are suppressed and any navigation outside the server address is cancelled, so the
        // view stays on the local app.
        web.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
        web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
        { if (!args.Uri.StartsWith(address, StringComparison.OrdinalIgnoreCase)) args.Cancel = true; };
        if (Program.SmokeTest)
        {
            web.CoreWebView2.WebMessageReceived += async delegate(object sender, CoreWebView2WebMessageReceivedEventArgs args)
            {
                string message = args.TryGetWebMessageAsString();
                // Only messages starting with AKAPEN_TEST: count. Its 12 characters are cut off
                // and the rest is saved as the result, then a screenshot is taken and the form
                // closes.
                if (!message.StartsWith("AKAPEN_TEST:")) return;
                File.WriteAllText(Path.Combine(Program.Bin, ".smoke-result.json"), message.Substring(12), Encoding.UTF8);
                using (FileStream screenshot = File.Create(Path.Combine(Program.Bin, ".smoke-ui.png"))) await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, screenshot);
                Close();
            };
            web.CoreWebView2.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs args)
            {
                // In hold mode a successful load only writes a ready marker. Otherwise the smoke
                // script is injected after each successful navigation.
                if (args.IsSuccess && Program.HoldTest) { File.WriteAllText(Path.Combine(Program.Bin, ".smoke-ready.txt"), "ready"); return; }
                if (!args.IsSuccess) { Fail(new Exception("WebView2 navigation failed: " + args.WebErrorStatus)); return; }
                await web.CoreWebView2.ExecuteScriptAsync(File.ReadAllText(Path.Combine(Program.Bin, "smoke-ui.js")));
            };
        }
        web.CoreWebView2.Navigate(address);
        MonitorServer();
    }

    private async Task WaitForServer()
    {
        // The proxy is bypassed so the loopback request goes direct. The one-second timeout
        // surfaces as TaskCanceledException, which, like a refused connection, counts as not ready
        // yet.
        using (HttpClientHandler handler = new HttpClientHandler()) { handler.UseProxy = false; using (HttpClient client = new HttpClient(handler)) { client.Timeout = TimeSpan.FromSeconds(1);
        // There are at most 60 tries, each up to a one-second request plus a 250 ms pause, so
        // about 75 seconds pass before the timeout below.
        for (int index = 0; index < 60; index++)
        {
            lifetime.Token.ThrowIfCancellationRequested();
            if (server.HasExited) throw new Exception("サーバーが停止しました。ポート8768の重複や.akapen-server.logを確認してください。");
            try
            {
                string json = await client.GetStringAsync(address + "api/status");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                object parsed;
                var info = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);
                    if (info.TryGetValue("instanceId", out parsed) && (string)parsed == instance) return;
                // A reply without the matching id means another server holds the port. The catch
                // filters below do not match this exception, so it ends startup at once.
                throw new InvalidOperationException("このポートは別のAKAPENサーバーが使用中です。先にそのサーバーを終了してください。");
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            await Task.Delay(250, lifetime.Token);
        }
        }
        }
        throw new TimeoutException("サーバーの起動を確認できませんでした。");
    }

    /// <summary>
    /// This method is async void and started without being awaited. It ends when stopping is set,
    /// when the server exits, or when the lifetime token cancels the delay.
    /// </summary>
    private async void MonitorServer()
    {
        try
        {
            while (!stopping)
            {
                await Task.Delay(1000, lifetime.Token);
                if (server.HasExited) { Fail(new Exception("サーバーが停止しました。.akapen-server.logを確認してください。")); break; }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Fail(Exception error)
    {
        // Only the first failure is reported. Once stopping is set, later errors, including those
        // raised during shutdown, are ignored.
        if (stopping) return;
        StopServer();
        // Exit code 1 marks the failure for whatever launched the process. Smoke runs write the
        // full exception to a file instead of showing a dialog.
        Environment.ExitCode = 1;
        if (Program.SmokeTest) File.WriteAllText(Path.Combine(Program.Bin, ".smoke-error.txt"), error.ToString());
        else MessageBox.Show(this, error.Message, "AKAPENを起動できませんでした", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    private void StopServer()
    {
        // Fail and the FormClosed handler both call this, and the guard makes the shutdown run
        // only once.
        if (stopping) return;
        stopping = true;
        // Cancelling first wakes WaitForServer and MonitorServer from their delays before the
        // process is killed.
        lifetime.Cancel();
        if (job != null) job.Dispose();
        // Kill can race with the process exiting on its own. The resulting
        // InvalidOperationException is ignored, and the wait for exit is capped at three seconds.
        if (server != null) { try { if (!server.HasExited) server.Kill(); server.WaitForExit(3000); } catch (InvalidOperationException) { } finally { server.Dispose(); } }
        // Setting log to null under the lock makes late output lines from the reader threads drop
        // silently instead of writing to a closed stream.
        lock (logLock) { if (log != null) { log.Dispose(); log = null; } }
        web.Dispose();
    }
}
