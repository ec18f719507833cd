/*
 * Runs a WebView2 browser window that stays on one NAS web host, with a toolbar for reloading and
 * for changing the address. The constructor builds the controls and can take a start address from
 * a "fentanor:" launch link. When the form is shown, InitializeBrowser creates the browser, wires
 * its handlers and navigates to that address, or to the one ReadStartUrl finds. The handlers keep
 * navigation on NAS hosts, fall back to StableEntryUrl and then to a LAN scan when a load fails,
 * and start an update check after a successful load. The field currentUrl is read and rewritten by
 * most methods, and chosen addresses are saved to a per-user nas-url.txt.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;

namespace FentaNor.Desktop;

internal sealed class NasWindow : Form
{
    /// <summary>
    /// Fallback address used when no https address is configured or saved, and the first recovery
    /// target after a failed load; IsNasHost always accepts its host.
    /// </summary>
    private const string StableEntryUrl = "https://storage-home.example/";
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(20, 24, 29) };
    private readonly Label state = new() { Text = "연결 준비 중", AutoSize = true, ForeColor = Color.FromArgb(151, 164, 180), Font = new Font("Segoe UI", 9F) };
    /// <summary>
    /// Empty until it is set from a launch link, ReadStartUrl or the address dialog; after a
    /// successful load it is cut to the origin. IsNasHost takes its second allowed host from this
    /// field, so changing it changes which navigations may load.
    /// </summary>
    private string currentUrl = "";
    /// <summary>
    /// Set before CheckForUpdate runs, so later NavigationCompleted events don't start a second
    /// check; CheckForUpdate clears it on decline or failure, so a later successful load checks
    /// again.
    /// </summary>
    private bool updateChecked;
    /// <summary>
    /// Set once the LAN scan has been tried and never cleared, so DiscoverTunnelUrl runs at most
    /// once per window.
    /// </summary>
    private bool recoveryAttempted;
    private readonly SplashView splash = new();
    private readonly UpdateView updateView = new();
    /// <summary>
    /// A valid launch link overrides the saved address and is saved at once, so later launches
    /// without a link reuse it.
    /// </summary>
    public NasWindow(string? launchArgument = null)
    {
        Text = "FentaNor · 개인 저장소";
        MinimumSize = new Size(900, 600);
        Size = new Size(1440, 900);
        BackColor = Color.FromArgb(20, 24, 29);
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterScreen;
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.FromArgb(13, 17, 22), Padding = new Padding(16, 0, 14, 0) };
        var logo = new PictureBox { Size = new Size(34, 34), Location = new Point(16, 11), Image = LoadLogo(), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        var title = new Label { Text = "FentaNor", AutoSize = true, Location = new Point(58, 15), ForeColor = Color.FromArgb(218, 229, 250), Font = new Font("Bahnschrift SemiCondensed", 14F, FontStyle.Regular) };
        state.Location = new Point(160, 20);
        var reload = new Button { Text = "↻", Dock = DockStyle.Right, Width = 44, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(34, 42, 52), Font = new Font("Segoe UI", 17F), Cursor = Cursors.Hand };
        reload.FlatAppearance.BorderSize = 0;
        // Reload needs the browser core, so before it exists (runtime missing or startup failed)
        // the button opens the address dialog instead.
        reload.Click += (_, _) => { if (web.CoreWebView2 != null) web.Reload(); else ChangeAddress(); };
        var address = new Button { Text = "↗", Dock = DockStyle.Right, Width = 44, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(34, 42, 52), Font = new Font("Segoe UI", 14F), Cursor = Cursors.Hand };
        address.FlatAppearance.BorderSize = 0;
        address.Click += (_, _) => ChangeAddress();
        toolbar.Controls.Add(logo);
        toolbar.Controls.Add(title);
        toolbar.Controls.Add(state);
        toolbar.Controls.Add(reload);
        toolbar.Controls.Add(address);
        // The Fill-docked browser is added before the toolbar so that it takes only the space the
        // top toolbar leaves; the splash is then brought to the front to cover both.
        Controls.Add(web);
        Controls.Add(toolbar);
        Controls.Add(splash);
        Controls.Add(updateView);
        splash.BringToFront();
        var linkedUrl = ReadLinkedUrl(launchArgument);
        if (!string.IsNullOrWhiteSpace(linkedUrl))
        {
            currentUrl = linkedUrl;
            SaveStartUrl(linkedUrl);
        }
        // Startup waits for Shown, so the window and splash are visible while the browser
        // environment is created; InitializeBrowser catches its own exceptions.
        Shown += async (_, _) => await InitializeBrowser();
    }
    private async Task InitializeBrowser()
    {
        try
        {
            // A fixed user data folder under LocalApplicationData keeps cookies and sign-in state
            // across runs.
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "WebView");
            var webEnvironment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData);
            await web.EnsureCoreWebView2Async(webEnvironment);
            // Adds the assembly version cut to three parts, e.g. "2.3.1", so pages can tell this
            // app apart; "1.8.22" is used only if the assembly has no version.
            web.CoreWebView2.Settings.UserAgent += " FentaNorApp/" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.8.22");
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // Only a message whose "type" is "mount-drive" does anything. Any exception, including
            // a missing helper program or a message that is not a JSON object, is shown in a
            // message box and does not leave the handler.
            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using var message = JsonDocument.Parse(e.WebMessageAsJson);
                    if (message.RootElement.TryGetProperty("type", out var type) && type.GetString() == "mount-drive")
                    {
                        var helper = Path.Combine(AppContext.BaseDirectory, "FentaNor-Drive.exe");
                        if (!File.Exists(helper)) throw new FileNotFoundException("파일 탐색기 연결 프로그램이 없습니다. 최신 FentaNor 앱을 설치하세요.");
                        Process.Start(new ProcessStartInfo(helper) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "FentaNor 파일 탐색기 연결", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            // Hosts that pass IsNasHost load in place. Every other navigation is canceled; http,
            // https and mailto targets go to the system's default handler, and other schemes are
            // dropped.
            web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && IsNasHost(uri.Host))
                {
                    state.Text = "FentaNor에 연결 중";
                    return;
                }
                e.Cancel = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
            };
            // Recovery sequence: the first failure away from StableEntryUrl switches to it and
            // returns without setting recoveryAttempted, so a failure there comes back here, sets
            // the flag and scans the LAN. If the scan finds nothing, control falls through with
            // the failure text already shown.
            web.CoreWebView2.NavigationCompleted += async (_, e) =>
            {
                splash.Complete();
                state.Text = e.IsSuccess ? "보안 연결됨" : "연결을 확인하세요";
                var errorPage = false;
                if (e.IsSuccess)
                {
                    // ExecuteScriptAsync returns its result as JSON, so a true value arrives as
                    // the string "true"; a script error leaves errorPage false.
                    try { errorPage = await web.CoreWebView2.ExecuteScriptAsync("document.body && document.body.innerText.includes('Error 1033')") == "true"; }
                    catch { }
                }
                if ((!e.IsSuccess || errorPage) && !recoveryAttempted)
                {
                    if (!currentUrl.StartsWith(StableEntryUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        currentUrl = StableEntryUrl;
                        web.CoreWebView2.Navigate(currentUrl);
                        return;
                    }
                    recoveryAttempted = true;
                    var discovered = await DiscoverTunnelUrl();
                    if (!string.IsNullOrWhiteSpace(discovered))
                    {
                        currentUrl = discovered;
                        SaveStartUrl(discovered);
                        web.CoreWebView2.Navigate(discovered);
                        return;
                    }
                }
                if (e.IsSuccess && Uri.TryCreate(web.Source?.ToString(), UriKind.Absolute, out var uri))
                    currentUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/";
                if (e.IsSuccess && !updateChecked)
                {
                    updateChecked = true;
                    // Awaited here, and it can wait up to about five minutes for the page's
                    // answer; updateChecked is already set, so other completions in the meantime
                    // skip the check.
                    await CheckForUpdate();
                }
            };
            // No new windows are opened: targets on a NAS host load in the main view, and all
            // others are dropped without going to the shell.
            web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && IsNasHost(uri.Host))
                    web.CoreWebView2.Navigate(uri.ToString());
            };
            // A launch-link address set in the constructor takes priority over ReadStartUrl.
            if (string.IsNullOrWhiteSpace(currentUrl)) currentUrl = ReadStartUrl();
            if (Uri.TryCreate(currentUrl, UriKind.Absolute, out var start))
                web.Source = start;
            else
                ChangeAddress();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            state.Text = "Microsoft Edge WebView2가 필요합니다";
            MessageBox.Show("이 앱을 실행하려면 Microsoft Edge WebView2 Runtime이 필요합니다. Microsoft Edge를 설치한 뒤 다시 실행해 주세요.", "FentaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception e)
        {
            state.Text = "연결을 시작하지 못했습니다";
            MessageBox.Show(e.Message, "FentaNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Returns a 1×1 blank bitmap when the embedded resource is missing, so callers always get an
    /// image.
    /// </summary>
    internal static Image LoadLogo()
    {
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FentaNor.Logo.png");
        return stream == null ? new Bitmap(1, 1) : new Bitmap(stream);
    }
    private string ReadStartUrl()
    {
        var value = Environment.GetEnvironmentVariable("NAS_PUBLIC_URL");
        if (string.IsNullOrWhiteSpace(value))
        {
            var urlFile = Path.Combine(AppContext.BaseDirectory, "nas-url.txt");
            if (File.Exists(urlFile)) value = File.ReadAllText(urlFile).Trim();
        }
        var savedFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "nas-url.txt");
        if (string.IsNullOrWhiteSpace(value) && File.Exists(savedFile)) value = File.ReadAllText(savedFile).Trim();
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/"
            : StableEntryUrl;
    }
    /// <summary>
    /// Modal dialog prefilled with currentUrl; closing it without the connect button changes
    /// nothing.
    /// </summary>
    private void ChangeAddress()
    {
        using var dialog = new Form { Text = "FentaNor 접속 주소", ClientSize = new Size(520, 175), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(20, 24, 29), ForeColor = Color.White, Font = new Font("Segoe UI", 10F) };
        var label = new Label { Text = "NAS.bat 창의 현재 https://…trycloudflare.com 주소를 입력하세요. 터널이 바뀌면 여기서 새 주소로 바꿀 수 있습니다.", Location = new Point(16, 16), Size = new Size(485, 45) };
        var box = new TextBox { Text = currentUrl, Location = new Point(16, 68), Size = new Size(485, 28), BackColor = Color.FromArgb(34, 42, 52), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        var connect = new Button { Text = "연결", DialogResult = DialogResult.OK, Location = new Point(395, 118), Size = new Size(105, 36), BackColor = Color.FromArgb(14, 159, 206), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        dialog.Controls.Add(label); dialog.Controls.Add(box); dialog.Controls.Add(connect); dialog.AcceptButton = connect;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only an absolute https address with a host is accepted; any path is dropped by
        // GetLeftPart below.
        if (!Uri.TryCreate(box.Text.Trim().TrimEnd('/'), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrWhiteSpace(uri.Host))
        {
            MessageBox.Show(this, "https:// 주소를 확인해 주세요.", "FentaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        currentUrl = uri.GetLeftPart(UriPartial.Authority) + "/";
        SaveStartUrl(currentUrl);
        // The address is saved even before the browser core exists, so the next startup uses it.
        if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(currentUrl);
    }
    private static string ReadLinkedUrl(string? argument)
    {
        if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("fentanor", StringComparison.OrdinalIgnoreCase)) return "";
        foreach (var item in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split('=', 2);
            if (parts.Length == 2 && parts[0].Equals("url", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(Uri.UnescapeDataString(parts[1]), UriKind.Absolute, out var nasUri) && nasUri.Scheme == Uri.UriSchemeHttps)
                return nasUri.GetLeftPart(UriPartial.Authority) + "/";
        }
        return "";
    }
    /// <summary>
    /// Overwrites the per-user file after creating its folder; IO exceptions go to the caller.
    /// </summary>
    private static void SaveStartUrl(string value)
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "nas-url.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, value);
    }
    private async Task<string> DiscoverTunnelUrl()
    {
        state.Text = "NAS 자동 검색 중";
        var candidates = new List<string> { "127.0.0.1" };
        foreach (var device in NetworkInterface.GetAllNetworkInterfaces().Where(item => item.OperationalStatus == OperationalStatus.Up))
        foreach (var address in device.GetIPProperties().UnicastAddresses.Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork))
        {
            var bytes = address.Address.GetAddressBytes();
            var privateLan = bytes[0] == 10 || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) || (bytes[0] == 192 && bytes[1] == 168);
            if (privateLan) for (var last = 1; last < 255; last++) candidates.Add($"{bytes[0]}.{bytes[1]}.{bytes[2]}.{last}");
        }
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(650) };
        // Distinct drops repeats when two interfaces share the same first three octets.
        foreach (var batch in candidates.Distinct().Chunk(32))
        {
            // Task.WhenAll keeps the input order, so the earliest candidate in the batch wins, not
            // the fastest reply. Only a public_url ending in ".trycloudflare.com" counts, and any
            // error counts as no result.
            var found = (await Task.WhenAll(batch.Select(async host =>
            {
                try
                {
                    using var config = JsonDocument.Parse(await http.GetStringAsync($"http://{host}:8000/api/config"));
                    var publicUrl = config.RootElement.TryGetProperty("public_url", out var value) ? value.GetString() : null;
                    return Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri) && uri.Host.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase) ? uri.GetLeftPart(UriPartial.Authority) + "/" : "";
                }
                catch { return ""; }
            }))).FirstOrDefault(static item => !string.IsNullOrWhiteSpace(item));
            if (!string.IsNullOrWhiteSpace(found)) return found;
        }
        return "";
    }
    /// <summary>
    /// Allows two hosts: the fixed entry host and the host of currentUrl; while currentUrl is not
    /// an absolute URL, only the fixed host passes.
    /// </summary>
    private bool IsNasHost(string host)
    {
        if (host.Equals("storage-home.example", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(currentUrl, UriKind.Absolute, out var current) && host.Equals(current.Host, StringComparison.OrdinalIgnoreCase);
    }
    private async Task CheckForUpdate()
    {
        try
        {
            // The timestamp query keeps caches from returning an old version.json.
            if (!Uri.TryCreate(currentUrl, UriKind.Absolute, out var baseUri)) return;
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
            var json = await http.GetStringAsync(new Uri(baseUri, $"/apps/version.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"));
            using var doc = JsonDocument.Parse(json);
            // "windows_version" is preferred over "version"; if both are missing, GetProperty
            // throws and the catch below shows the failure.
            var latestText = doc.RootElement.TryGetProperty("windows_version", out var windowsVersion) ? windowsVersion.GetString() : doc.RootElement.GetProperty("version").GetString();
            var path = doc.RootElement.TryGetProperty("windows", out var windows) ? windows.GetString() : "/apps/download/windows";
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
            if (!Version.TryParse(latestText, out var latest) || latest <= current || string.IsNullOrWhiteSpace(path)) return;
            // ExecuteScriptAsync doesn't wait for promises, so the answer is stored in a window
            // variable and polled. A page without the prompt function resolves to undefined, which
            // becomes false.
            var prompt = "window.__coreUpdateDecision=null; Promise.resolve(window.FentaNorUpdatePrompt&&window.FentaNorUpdatePrompt('Windows'," + JsonSerializer.Serialize(latest.ToString(3)) + ")).then(v=>window.__coreUpdateDecision=!!v).catch(()=>window.__coreUpdateDecision=false); true";
            await web.CoreWebView2.ExecuteScriptAsync(prompt);
            var approved = false;
            // 1200 polls of 250 ms wait at most five minutes.
            for (var attempt = 0; attempt < 1200; attempt++)
            {
                await Task.Delay(250);
                var decision = (await web.CoreWebView2.ExecuteScriptAsync("window.__coreUpdateDecision")).Trim();
                if (decision.Equals("true", StringComparison.OrdinalIgnoreCase)) { approved = true; break; }
                if (decision.Equals("false", StringComparison.OrdinalIgnoreCase)) break;
            }
            // No answer, or a decline, clears updateChecked so a later successful load asks again.
            if (!approved) { updateChecked = false; return; }
            updateView.ShowStatus("업데이트 다운로드 중", $"FentaNor {latest} 버전을 준비하고 있습니다");
            updateView.BringToFront();
            state.Text = "업데이트 다운로드 중";
            // Adds the cache-busting parameter with "&" or "?" depending on whether the path
            // already has a query.
            var downloadUri = new Uri(baseUri, path + (path.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            var bytes = await http.GetByteArrayAsync(downloadUri);
            // The file must be at least 100000 bytes, and the file version of the saved installer
            // must not be lower than the advertised version.
            if (bytes.Length < 100000) throw new InvalidDataException("업데이트 설치 파일이 올바르지 않습니다.");
            var setup = Path.Combine(Path.GetTempPath(), $"FentaNor-Setup-{latest}.exe");
            await File.WriteAllBytesAsync(setup, bytes);
            var actualVersion = FileVersionInfo.GetVersionInfo(setup).FileVersion;
            if (!Version.TryParse(actualVersion, out var actual) || actual < latest)
                throw new InvalidDataException($"서버의 설치 파일 버전({actualVersion ?? "알 수 없음"})이 업데이트 정보({latest})와 일치하지 않습니다.");
            updateView.ShowStatus("설치 준비 중", "앱을 종료하고 새 버전으로 교체합니다");
            // The installer gets this process's id in its arguments.
            var installer = Process.Start(new ProcessStartInfo(setup, $"/silent /waitpid={Environment.ProcessId}") { UseShellExecute = true });
            if (installer == null) throw new InvalidOperationException("업데이트 설치 프로그램을 실행하지 못했습니다.");
            // Shutdown is queued with BeginInvoke so this handler finishes first; Environment.Exit
            // ends the process even if something keeps the message loop running.
            BeginInvoke(new Action(() =>
            {
                try { web.Dispose(); } catch { }
                Application.Exit();
                Environment.Exit(0);
            }));
        }
        catch (Exception e)
        {
            // Any failure clears updateChecked for a later retry and passes the message to the
            // page as a JSON string, so quotes in it can't break the script.
            updateChecked = false;
            updateView.ShowStatus("업데이트 실패", "설치 파일을 적용하지 못했습니다. 잠시 후 다시 시도해 주세요.");
            updateView.BringToFront();
            state.Text = "보안 연결됨 · 업데이트 실패";
            try { await web.CoreWebView2.ExecuteScriptAsync("window.FentaNorUpdateError && window.FentaNorUpdateError(" + JsonSerializer.Serialize(e.Message) + ")"); } catch { }
        }
    }
}
