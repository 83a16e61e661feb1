/*
 * Tests the JSON bridge between the shown page and the app through the WebView2 stub: the app and
 * device channels, the strict parsing of device requests, the rules for trusted sites, documents
 * and external links, and the ledger that keys requests by id. Ask plays the page's part. It posts
 * a message and then reads the first message the app posts back after it. The media test registers
 * sessions with the static session manager and removes them in finally, so no other test sees
 * them.
 */
using System.Text.Json;
using Windows.Media.Control;
using Xunit;

namespace Zenvora.Desktop.Tests;

public class BridgeTests
{
    /// <summary>Posts a message as the shown page and returns the app's reply to it.</summary>
    static JsonElement Ask(MainWindow window, string message)
    {
        // The reply is read by position: with two earlier replies, before is 2 and the answer is
        // PostedWebMessages[2]. PostMessageFromPage only queues the message on the UI context, so
        // the test must wait with Ui.Until before indexing.
        var page = Ui.Page(window);
        var before = page.PostedWebMessages.Count;
        page.PostMessageFromPage(message);
        Ui.Until(() => page.PostedWebMessages.Count > before, "the reply to " + message);
        return JsonDocument.Parse(page.PostedWebMessages[before]).RootElement;
    }

    /// <summary>
    /// Values go into the JSON without escaping, so ids and actions passed here must be plain text
    /// without quotes or backslashes.
    /// </summary>
    static string App(string id, string action) => $"{{\"channel\":\"zenvora.app.v1\",\"id\":\"{id}\",\"action\":\"{action}\"}}";

    /// <summary>
    /// sessionId is written only when a session is given. extra is raw JSON placed before the
    /// closing brace, so it must begin with a comma, as in ",\"value\":40".
    /// </summary>
    static string Media(string id, string action, string? session = null, string extra = "") =>
        $"{{\"channel\":\"zenvora.device.v1\",\"id\":\"{id}\",\"action\":\"{action}\"" + (session is null ? "" : $",\"sessionId\":\"{session}\"") + extra + "}";

    [Fact]
    public void AppChannelRunsActionsAndRepliesWithTheWindowState() => Ui.Run(profile =>
    {
        using var window = Ui.Start();
        var reply = Ask(window, App("timer-1", "timer"));
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("timer-1", reply.GetProperty("id").GetString());
        Assert.Equal("Odak süresi", Ui.Find<TabControl>(Ui.Find<StudyToolsPanel>(window)).SelectedTab.Text);
        Assert.True(Ui.Find<StudyToolsPanel>(window).Visible);
        // Each Ask waits for its own reply, so pin runs only after timer has been answered.
        reply = Ask(window, App("pin-1", "pin"));
        Assert.True(reply.GetProperty("app").GetProperty("pinned").GetBoolean());
        Assert.True(window.TopMost);
        // The id "pin-1" was already used for pin, so focus is refused with 409 and the window
        // keeps its sizable border instead of entering the focus view.
        reply = Ask(window, App("pin-1", "focus"));
        Assert.Equal(409, reply.GetProperty("status").GetInt32());
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        // A rejected action still echoes its id, so the page can match the 400 to its request.
        reply = Ask(window, App("bad-1", "launchFile"));
        Assert.Equal(400, reply.GetProperty("status").GetInt32());
        Assert.Equal("bad-1", reply.GetProperty("id").GetString());
    });

    [Fact]
    public void MediaChannelControlsTheSystemSessions() => Ui.Run(profile =>
    {
        var music = new GlobalSystemMediaTransportControlsSession("Muzik.App", true, new MediaTrack("Sabah çalışması", "Koro", TimeSpan.FromMinutes(3)), new MediaTrack("Öğle arası", "Koro", TimeSpan.FromMinutes(4)));
        var podcast = new GlobalSystemMediaTransportControlsSession("Podcast.App", false, new MediaTrack("İktisat özeti", "Kanal", TimeSpan.FromMinutes(30)));
        GlobalSystemMediaTransportControlsSessionManager.Add(music);
        GlobalSystemMediaTransportControlsSessionManager.Add(podcast);
        try
        {
            using var window = Ui.Start();
            var status = Ask(window, Media("s1", "status"));
            var sessions = status.GetProperty("sessions").EnumerateArray().ToArray();
            // Titles come back in the order the sessions were added: the current track of each.
            Assert.Equal(["Sabah çalışması", "İktisat özeti"], sessions.Select(session => session.GetProperty("title").GetString()));
            var id = sessions[0].GetProperty("id").GetString();
            var paused = Ask(window, Media("p1", "pause", id));
            Assert.True(paused.GetProperty("ok").GetBoolean());
            Assert.False(paused.GetProperty("playback").GetProperty("isPlaying").GetBoolean());
            var next = Ask(window, Media("n1", "next", id));
            Assert.Equal("Öğle arası", next.GetProperty("playback").GetProperty("title").GetString());
            // The 409 is asserted without a stated cause; it comes after pause and next on the
            // same session.
            Assert.Equal(409, Ask(window, Media("x1", "play", id)).GetProperty("status").GetInt32());
            Assert.Equal(400, Ask(window, Media("v1", "volume", next.GetProperty("playback").GetProperty("id").GetString(), ",\"value\":40")).GetProperty("status").GetInt32());

            // .Result blocks on the self-test. The serialized text is matched by substring, so the
            // property names and their order in the result matter.
            var check = JsonSerializer.Serialize(DesktopMediaService.ReadOnlySelfTest().Result);
            Assert.Contains("\"available\":true,\"sessions\":2", check);
            Assert.Contains("\"currentStable\":true,\"identityNonUp\":true", check);
        }
        finally
        {
            // The manager is static, so without this cleanup both sessions would leak into later
            // tests.
            GlobalSystemMediaTransportControlsSessionManager.Remove(music);
            GlobalSystemMediaTransportControlsSessionManager.Remove(podcast);
        }
    });

    [Fact]
    public void MediaRequestsAreParsedStrictly()
    {
        // Bounds are inclusive. Volume accepts 100 and rejects 101, and seek accepts 0 and rejects
        // -1.
        Assert.True(BridgeProtocol.TryParse(Media("a", "volume", "s", ",\"value\":100"), out var request, out _));
        Assert.Equal(new DeviceRequest("a", "volume", "s", 100, null), request);
        Assert.True(BridgeProtocol.TryParse(Media("a", "mute", "s", ",\"mute\":true"), out request, out _) && request.Mute == true);
        Assert.True(BridgeProtocol.TryParse(Media("a", "seek", "s", ",\"value\":0"), out _, out _));
        // The bad messages cover an out-of-range value, a missing or non-boolean mute, an unknown
        // action, an unknown field and a second action field. All of them are rejected but still
        // report id "a".
        foreach (var bad in new[] { Media("a", "volume", "s", ",\"value\":101"), Media("a", "seek", "s", ",\"value\":-1"), Media("a", "mute", "s"),
            Media("a", "mute", "s", ",\"mute\":\"yes\""), Media("a", "eject"), Media("a", "status", null, ",\"url\":\"x\""), Media("a", "status", null, ",\"action\":\"play\"") })
        {
            Assert.False(BridgeProtocol.TryParse(bad, out _, out var rejectedId));
            Assert.Equal("a", rejectedId);
        }
        // When the id itself is invalid (it has a space), the channel is the app one, or the
        // session is 4096 characters long, no id is reported at all.
        Assert.False(BridgeProtocol.TryParse(Media("a b", "status"), out _, out var invalidId));
        Assert.Null(invalidId);
        Assert.False(BridgeProtocol.TryParse(App("a", "status"), out _, out invalidId));
        Assert.Null(invalidId);
        Assert.False(BridgeProtocol.TryParse(Media("a", "status", new string('x', 4096)), out _, out invalidId));
        Assert.Null(invalidId);
    }

    [Fact]
    public void TrustAndLinkRules()
    {
        Assert.True(BridgeProtocol.TrustedSite("https://zenvora.com/hesabim"));
        // Only absolute https on the bare host and default port counts. http, a look-alike host,
        // port 444, user info, and scheme-relative or path-only strings all fail, as does null.
        foreach (var untrusted in new[] { "http://zenvora.com/", "https://zenvora.com.evil.invalid/", "https://zenvora.com:444/", "https://user@zenvora.com/", "//zenvora.com/", "/hesabim", null })
            Assert.False(BridgeProtocol.TrustedSite(untrusted));
        Assert.True(BridgeProtocol.TrustedDocument("https://zenvora.com/reels", "https://zenvora.com/reels"));
        // A document is trusted only for the exact address it is checked against, so the same site
        // on another path fails.
        Assert.False(BridgeProtocol.TrustedDocument("https://zenvora.com/reels", "https://zenvora.com/hesabim"));
        Assert.True(BridgeProtocol.SafeExternalUrl("https://example.org/a?b=c") && BridgeProtocol.SafeExternalUrl("http://127.0.0.1:8080/f"));
        foreach (var unsafeUrl in new[] { "file:///etc/passwd", "javascript:alert(1)", "https://u:p@example.org/", "/relative", "mailto:a@b.c" })
            Assert.False(BridgeProtocol.SafeExternalUrl(unsafeUrl));
        // Sign-in paths (/giris, /api/oauth) need the native login only on the trusted host. The
        // same path elsewhere, or another path on the host, does not.
        Assert.True(BridgeProtocol.RequiresNativeLogin("https://zenvora.com/giris?next=/hesabim") && BridgeProtocol.RequiresNativeLogin("https://zenvora.com/api/oauth/google"));
        Assert.False(BridgeProtocol.RequiresNativeLogin("https://zenvora.com/hesabim") || BridgeProtocol.RequiresNativeLogin("https://evil.invalid/giris"));
    }

    [Fact]
    public async Task LedgerRunsARepeatedRequestOnceAndRefusesAReusedId()
    {
        var ledger = new RequestLedger();
        var runs = 0;
        // Counts every time the ledger actually runs a request. It returns a status-200 reply
        // built by Failure.
        Task<DeviceReply> Run() { runs++; return Task.FromResult(BridgeProtocol.Failure("r", "", 200, true)); }
        var request = new DeviceRequest("r", "pause", "s", null, null);
        // A repeat with the same id and fields (a record copy made with "with {}") gets the very
        // same task back, so the work runs once.
        Assert.Same(ledger.Dispatch(request, Run), ledger.Dispatch(request with { }, Run));
        Assert.Equal(1, runs);
        // Same id, different action: answered 409 without running, so runs stays 1.
        Assert.Equal(409, (await ledger.Dispatch(request with { Action = "play" }, Run)).Status);
        // After 256 new ids the original "r" is forgotten. Dispatching it again runs it: 1 + 256 +
        // 1 = 258 runs.
        for (var index = 0; index < 256; index++) ledger.Dispatch(request with { Id = "id" + index }, Run);
        ledger.Dispatch(request, Run);
        Assert.Equal(258, runs);
        // Clear empties the ledger, so "id255", which was run before, runs once more: 259.
        ledger.Clear();
        ledger.Dispatch(request with { Id = "id255" }, Run);
        Assert.Equal(259, runs);
    }
}
