/*
 * Tests the main window's shell features: restoring and saving state in window.json, page
 * navigation and history, interception of off-site and sign-in navigations, the command palette,
 * the timer's status-bar countdown, the focus view, pin and zoom, and exit. Each test starts a
 * window under Ui.Run with its own profile folder, and Saved reads back what the app wrote there.
 * The status strip is read by position: item 1 is the countdown and item 2 the zoom percentage.
 */
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace Zenvora.Desktop.Tests;

public class ShellTests
{
    /// <summary>
    /// Reads the file anew on each call, so it sees the latest write. It throws if the app has not
    /// written window.json yet.
    /// </summary>
    static JsonElement Saved(string profile) => JsonDocument.Parse(File.ReadAllText(Path.Combine(profile, "window.json"))).RootElement;

    [Fact]
    public void StartRestoresPlacementZoomAndLastRoute() => Ui.Run(profile =>
    {
        Directory.CreateDirectory(profile);
        // A zoom of 1.2 must show as "120%", and the route "/topluluk" must be joined to the site
        // origin.
        File.WriteAllText(Path.Combine(profile, "window.json"), "{\"zoom\":1.2,\"route\":\"/topluluk\",\"maximized\":false,\"bounds\":{\"x\":40,\"y\":30,\"width\":1000,\"height\":700}}");
        using var window = Ui.Start();
        Assert.Equal("https://zenvora.com/topluluk", Ui.Page(window).Source);
        Assert.Equal(new Rectangle(40, 30, 1000, 700), window.Bounds);
        Assert.Equal("120%", Ui.Find<StatusStrip>(window).Items[2].Text);
    });

    [Fact]
    public void PageMenuMovesTheWorkspaceAndTheRouteIsRemembered() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        Ui.Menu(window, "Sayfalar", "Not panom").PerformClick();
        Ui.Until(() => Ui.Page(window).Source == "https://zenvora.com/hesabim/notlar", "the notes page");
        Assert.Equal("/hesabim/notlar", Saved(profile).GetProperty("route").GetString());
        // The workspace starts on /hesabim, so going back from the notes returns there and leaves
        // a forward entry.
        Ui.Menu(window, "Geri").PerformClick();
        Ui.Until(() => Ui.Page(window).Source == "https://zenvora.com/hesabim", "back to the desk");
        Assert.True(Ui.Page(window).CanGoForward);
    });

    [Fact]
    public void OffSiteAndSignInNavigationsFromThePageAreIntercepted() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        var page = Ui.Page(window);
        // The three actions are posted to the UI context in order. Once the sign-in status
        // appears, the off-site link and the look-alike popup have already been handled, and none
        // of them moved the page off /hesabim.
        page.ClickLink("https://example.org/kaynak");
        page.OpenWindow("https://zenvora.com.evil.invalid/");
        page.ClickLink("https://zenvora.com/giris");
        Ui.Until(() => Ui.Status(window).StartsWith("Giriş", StringComparison.Ordinal), "the system-browser sign-in");
        Assert.Equal("https://zenvora.com/hesabim", page.Source);
        // A popup to a trusted page opens in the same view, adding a history entry after /hesabim,
        // hence CanGoBack.
        page.OpenWindow("https://zenvora.com/reels");
        Ui.Until(() => page.Source == "https://zenvora.com/reels", "the popup opened in place");
        Assert.True(page.CanGoBack);
    });

    [Fact]
    public void PaletteSearchesInTurkishAndRunsTheChosenCommand() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        Assert.True(window.RunShellAction("commandPalette"));
        var palette = Application.OpenForms.OfType<CommandPalette>().Single();
        var search = Ui.Find<TextBox>(palette);
        var results = Ui.Find<ListBox>(palette);
        // Turkish casing: "I" is the capital of "ı", so "SINAV" finds "Sınav".
        search.Text = "SINAV";
        Assert.Equal(["Sınav oluştur"], results.Items.Cast<WorkspaceCommand>().Select(command => command.Label));
        search.Text = "notlar";
        Assert.Equal(["Not panom", "Bu cihazdaki notlar"], results.Items.Cast<WorkspaceCommand>().Select(command => command.Label));
        // SearchKeyDown is private, so it is invoked by reflection with the search box as sender
        // to simulate the keys.
        var keyDown = typeof(CommandPalette).GetMethod("SearchKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        keyDown.Invoke(palette, [search, new KeyEventArgs(Keys.Down)]);
        keyDown.Invoke(palette, [search, new KeyEventArgs(Keys.Enter)]);
        Assert.True(palette.IsDisposed || !palette.Visible);
        Assert.True(Ui.Find<StudyToolsPanel>(window).Visible);
    });

    [Fact]
    public void TimerRoundShowsItsCountdownInTheStatusBar() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        var countdown = Ui.Find<StatusStrip>(window).Items[1];
        window.RunShellAction("timer");
        var panel = Ui.Find<StudyToolsPanel>(window);
        Assert.False(countdown.Visible);
        Ui.Button(panel, "Başlat").PerformClick();
        Ui.Until(() => countdown.Visible && countdown.Text.StartsWith("Odak 2", StringComparison.Ordinal), "the countdown");
        Ui.Button(panel, "Duraklat").PerformClick();
        Ui.Until(() => countdown.Text.EndsWith("duraklatıldı", StringComparison.Ordinal), "the paused countdown");
        // Reset asks for confirmation in a modal dialog, so the answer must be registered before
        // the click that shows it.
        Ui.Answer(dialog => dialog.DialogResult = DialogResult.Yes);
        Ui.Button(panel, "Sıfırla").PerformClick();
        Ui.Until(() => !countdown.Visible, "the reset");
    });

    [Fact]
    public void FocusViewGoesFullScreenAndBack() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        var bounds = window.Bounds;
        window.RunShellAction("focus");
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        // The focus view fills the bounds of the screen holding the window. Leaving it must
        // restore the exact earlier bounds.
        Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);
        window.RunShellAction("focus");
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        Assert.Equal(bounds, window.Bounds);
    });

    [Fact]
    public void PinAndZoomAreAppliedAndZoomIsKept() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        Ui.Menu(window, "Diğer pencerelerin üstünde tut").PerformClick();
        Assert.True(window.TopMost);
        // One zoom-in step from 1.0 gives 1.1, shown as "110%" and saved to window.json straight
        // away.
        Ui.Menu(window, "Görünüm boyutu", "Büyüt · Ctrl +").PerformClick();
        Assert.Equal("110%", Ui.Find<StatusStrip>(window).Items[2].Text);
        Assert.Equal(1.1, Saved(profile).GetProperty("zoom").GetDouble());
    });

    [Fact]
    public void AboutOpensAndExitSavesTheWindowPlacement() => Ui.Run(profile =>
    {
        // There is no using here: Çıkış disposes the window itself, and the bounds set just before
        // it (width 1100) are what must be saved.
        var window = Ui.Start();
        string? about = null;
        Ui.Answer(dialog => { about = dialog.Text; dialog.DialogResult = DialogResult.OK; });
        Ui.Menu(window, "Uygulama hakkında").PerformClick();
        Assert.Equal("Üniversiten", about);
        window.Bounds = new Rectangle(60, 50, 1100, 720);
        Ui.Menu(window, "Çıkış").PerformClick();
        Assert.True(window.IsDisposed);
        var bounds = Saved(profile).GetProperty("bounds");
        Assert.Equal(1100, bounds.GetProperty("width").GetInt32());
    });
}
