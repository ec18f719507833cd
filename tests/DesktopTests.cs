using FentaNor.Desktop;

namespace FentaNor.Tests;

public class DesktopTests
{
    private static string Link(string url) => "fentanor://open?url=" + Uri.EscapeDataString(url);

    [Fact]
    public void Starts_WithTheSplash_AndLoadsItsAddress() => Ui.Run(async _ =>
    {
        using var nas = new Server();
        using var window = new NasWindow(Link(nas.Url));
        window.Show();
        Assert.True(window.Controls.OfType<SplashView>().Single().Visible);
        await Ui.Until(() => Ui.Field<Label>(window, "state").Text == "보안 연결됨");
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
}
