using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FentaNor.Tests;

// Runs window code on one UI thread for all tests. Message boxes are read into Messages and
// closed; any other modal dialog goes once to Dialog.
internal sealed class Ui
{
    internal readonly List<string> Messages = new();
    internal Action<Form>? Dialog;
    private static Ui? current;
    private static readonly SynchronizationContext Context = StartThread();

    private static SynchronizationContext StartThread()
    {
        // WinForms objects must be used on the thread that made them. So one STA thread with one
        // message loop serves every test, and the first use of Context starts it.
        using var ready = new ManualResetEventSlim();
        SynchronizationContext? context = null;
        var thread = new Thread(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // A modal box runs its own nested loop, and this timer still ticks inside it. That is
            // how boxes get closed while the test body waits on the same thread.
            timer.Tick += (_, _) => current?.Answer();
            timer.Start();
            // The context is set before ready is signalled, so StartThread never returns null.
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }

    internal static void Run(Func<Ui, Task> body)
    {
        // Tests run one at a time, as the assembly attribute requires, so a single current
        // instance is enough.
        var ui = current = new Ui();
        var done = new TaskCompletionSource<bool>();
        Context.Post(async _ =>
        {
            try { await body(ui); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
            // Forms are closed after a pass or a failure alike, so the next test starts with none
            // open.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close();
        }, null);
        Assert.True(((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(3)), "the window test did not end");
        // Rethrows the body's exception on the test thread.
        done.Task.GetAwaiter().GetResult();
    }

    private void Answer()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
        {
            // Forms carrying a private msgbox_text field are taken as message boxes. They are
            // recorded as "title: text".
            if (form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) is string text)
            {
                Messages.Add(form.Text + ": " + text);
                form.Close();
            }
            else if (Dialog is { } dialog)
            {
                // Cleared before the call, so a handler answers one dialog only.
                Dialog = null;
                dialog(form);
            }
        }
    }

    internal static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // The condition is checked before each 100 ms wait. With seconds = 2 it is checked 21
        // times, and it fails at waited = 2000.
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < seconds * 1000, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Depth first, each control before its children.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// A missing field ends in an exception instead of a default value.
    /// </summary>
    internal static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
}

internal static class Programs
{
    // The temporary home that the test script makes, with the test certificate in it.
    internal static readonly string Home = Environment.GetEnvironmentVariable("HOME")!;
    /// <summary>
    /// The folder four levels above the test binaries' directory.
    /// </summary>
    internal static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out"));
    internal static string Saved => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "nas-url.txt");

    internal static Process Start(string exe, string arguments, string? folder = null, string? home = null)
    {
        // The arguments are appended as given, so callers quote them themselves.
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(folder ?? Out, exe)}\" {arguments}") { UseShellExecute = false, WorkingDirectory = folder ?? Out };
        if (home != null) info.EnvironmentVariables["HOME"] = home;
        return Process.Start(info)!;
    }

    internal static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Sh(string command)
    {
        // Inner double quotes are escaped, but sh still expands $ and backticks. Only standard
        // output is returned.
        using var shell = Process.Start(new ProcessStartInfo("sh", $"-c \"{command.Replace("\"", "\\\"")}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = shell.StandardOutput.ReadToEnd();
        shell.WaitForExit();
        return output;
    }
}

// A small web server on 127.0.0.1, https with the test certificate unless plain. It keeps each
// request's path and User-Agent, and answers Answer(path).
internal sealed class Server : IDisposable
{
    private readonly TcpListener listener;
    internal readonly ConcurrentQueue<string> Requests = new();
    internal Func<string, (int Status, string Body)> Answer = path => (200, path.StartsWith("/apps/version.json") ? "{\"version\": \"1.8.22\"}" : "<html>FentaNor NAS</html>");

    internal Server(int port = 0, bool plain = false)
    {
        // Port 0 lets the system pick a free port, and Url reads back the one chosen.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                // Each connection is served on its own task, so a slow client never holds up the
                // accept loop.
                _ = Task.Run(() => Serve(client, plain));
            }
        });
    }

    internal string Url => $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

    private async Task Serve(TcpClient client, bool plain)
    {
        using (client)
        {
            Stream stream = client.GetStream();
            if (!plain)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(new X509Certificate2(Path.Combine(Programs.Home, "cert.pfx"), ""));
                stream = ssl;
            }
            var reader = new StreamReader(stream, Encoding.ASCII);
            // A request line like "GET /apps/version.json HTTP/1.1" gives "/apps/version.json".
            var path = (await reader.ReadLineAsync())!.Split(' ')[1];
            string? line, agent = null;
            while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                if (line!.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase)) agent = line.Substring(11).Trim();
            Requests.Enqueue(path + " " + agent);
            var (status, body) = Answer(path);
            // Content-Length counts UTF-8 bytes, not characters. With Connection: close the client
            // expects one response per connection.
            var bytes = Encoding.UTF8.GetBytes($"HTTP/1.1 {status} Answer\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }
    }

    public void Dispose() => listener.Stop();
}
