using FentaNor.Desktop;
using Microsoft.Web.WebView2.WinForms;
using System.Reflection;

namespace FentaNor.Tests;

public class DesktopTests
{
    private static string Link(string url) => "fentanor://open?url=" + Uri.EscapeDataString(url);

    private static NasWindow Show(string? argument = null)
    {
        var window = new NasWindow(argument);
        window.Show();
        return window;
    }

    private static WebView2 Web(NasWindow window) => window.Controls.OfType<WebView2>().Single();

    private static string State(NasWindow window) => Ui.Field<Label>(window, "state").Text;

    // Clicks as the button's own handler sees it, also on a window that is not shown yet.
    private static void Click(NasWindow window, string button) => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Ui.All(window).OfType<Button>().Single(b => b.Text == button), new object[] { EventArgs.Empty });

    private static async Task<string> FirstPage()
    {
        using var window = Show();
        await Ui.Until(() => Web(window).Source != null);
        return Web(window).Source.ToString();
    }

    [Fact]
    public void Starts_WithTheSplash_AndLoadsItsAddress() => Ui.Run(async _ =>
    {
        using var nas = new Server();
        using var window = Show(Link(nas.Url));
        Assert.True(window.Controls.OfType<SplashView>().Single().Visible);
        await Ui.Until(() => State(window) == "보안 연결됨");
        Assert.EndsWith("FentaNorApp/1.8.22", nas.Requests.First());
    });

    [Fact]
    public async Task Link_SavesAndOpensOnlyAnHttpsAddress()
    {
        using var nas = new Server();
        File.Delete(Programs.Saved);
        using (var app = Programs.Start("FentaNor.exe", $"\"{Link(nas.Url + "x")}\""))
        {
            try { await Ui.Until(() => nas.Requests.Any()); }
            finally { if (!app.HasExited) app.Kill(); }
        }
        Assert.StartsWith("/ ", nas.Requests.First());
        Assert.Equal(nas.Url, File.ReadAllText(Programs.Saved));
        using (new NasWindow(Link("http://127.0.0.1:1/"))) { }
        Assert.Equal(nas.Url, File.ReadAllText(Programs.Saved));
    }

    [Fact]
    public void StartAddress_IsTheHttpsSetting_ElseTheSavedAddress() => Ui.Run(async _ =>
    {
        using var nas = new Server();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Programs.Saved));
            File.WriteAllText(Programs.Saved, "https://127.0.0.1:1/");
            Environment.SetEnvironmentVariable("NAS_PUBLIC_URL", nas.Url + "any/path");
            Assert.Equal(nas.Url, await FirstPage());
            Environment.SetEnvironmentVariable("NAS_PUBLIC_URL", "http://127.0.0.1:1/");
            Assert.Equal("https://storage-home.example/", await FirstPage());
            Environment.SetEnvironmentVariable("NAS_PUBLIC_URL", null);
            File.WriteAllText(Programs.Saved, nas.Url);
            Assert.Equal(nas.Url, await FirstPage());
        }
        finally { Environment.SetEnvironmentVariable("NAS_PUBLIC_URL", null); }
    });

    [Fact]
    public void AddressDialog_TakesOnlyAnHttpsAddress() => Ui.Run(async ui =>
    {
        using var nas = new Server();
        using var other = new Server();
        using var window = Show(Link(nas.Url));
        await Ui.Until(() => State(window) == "보안 연결됨");
        foreach (var typed in new[] { "", "http://127.0.0.1:1/", "not an address", other.Url + "page" })
        {
            Assert.Equal(nas.Url, File.ReadAllText(Programs.Saved));
            ui.Dialog = dialog => { dialog.Controls.OfType<TextBox>().Single().Text = typed; dialog.AcceptButton.PerformClick(); };
            Click(window, "↗");
        }
        Assert.Equal(Enumerable.Repeat("FentaNor: https:// 주소를 확인해 주세요.", 3), ui.Messages);
        Assert.Equal(other.Url, File.ReadAllText(Programs.Saved));
        await Ui.Until(() => other.Requests.Any());
    });

    [Fact]
    public void Reload_LoadsAgain_OrFirstAsksForTheAddress() => Ui.Run(async ui =>
    {
        using var nas = new Server();
        var asked = "";
        ui.Dialog = dialog => { asked = dialog.Text; dialog.Close(); };
        using var window = new NasWindow(Link(nas.Url));
        Click(window, "↻");
        Assert.Equal("FentaNor 접속 주소", asked);
        window.Show();
        await Ui.Until(() => State(window) == "보안 연결됨");
        Click(window, "↻");
        await Ui.Until(() => nas.Requests.Count(r => r.StartsWith("/ ")) == 2);
    });

    [Fact]
    public void Recovery_TriesTheEntry_ThenFindsTheNasOnLoopback_AndTrustsOnlyItsTunnel() => Ui.Run(async _ =>
    {
        using var finder = new Server(8000, plain: true) { Answer = _ => (200, "{\"public_url\": \"https://nas-1.trycloudflare.com/x\"}") };
        using var window = Show(Link("https://127.0.0.1:1/"));
        await Ui.Until(() => Web(window).Source?.Host == "nas-1.trycloudflare.com");
        Assert.Equal("https://nas-1.trycloudflare.com/", File.ReadAllText(Programs.Saved));
        Assert.StartsWith("/api/config ", finder.Requests.Single());
        var isNasHost = typeof(NasWindow).GetMethod("IsNasHost", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Equal(new object[] { true, false }, new[] { "nas-1.trycloudflare.com", "nas-2.trycloudflare.com" }.Select(host => isNasHost.Invoke(window, new object[] { host })));
    });

    [Fact]
    public void UpdateCheck_IgnoresTheSameVersion_AndShowsAnUnreadableAnswer() => Ui.Run(async _ =>
    {
        using var nas = new Server();
        using (var window = Show(Link(nas.Url)))
        {
            await Ui.Until(() => nas.Requests.Any(r => r.StartsWith("/apps/version.json")));
            await Task.Delay(500);
            Assert.Equal("보안 연결됨", State(window));
            Assert.False(window.Controls.OfType<UpdateView>().Single().Visible);
        }
        nas.Answer = _ => (200, "not json");
        using var failed = Show(Link(nas.Url));
        await Ui.Until(() => State(failed) == "보안 연결됨 · 업데이트 실패");
        var view = failed.Controls.OfType<UpdateView>().Single();
        Assert.True(view.Visible);
        Assert.Contains(Ui.All(view), c => c.Text == "업데이트 실패");
    });
}
