/*
 * Drives NativeSessionClient.Connect against a local SignInSite stub, with a delegate in the
 * browser's place that requests the connect URL the client hands over. The approved case checks
 * the token format, the max age, the shape of the opened URL and a progress message. The other
 * case checks that a refusal surfaces as status 403, and that a flow outliving the site's lifetime
 * ends in cancellation without the caller's token firing. It also checks that caller cancellation
 * ends the wait and that an unreachable origin reports 503.
 */
using System.Net.Http;
using Zenvora.Stubs;
using Xunit;

namespace Zenvora.Desktop.Tests;

public class SignInTests
{
    /// <summary>Plays the system browser and the person: opens the connect page the app asks for.</summary>
    static Action<string> Browser(string? decision = null) => url =>
    {
        using var http = new HttpClient();
        // With a decision, "&karar=" and the decision are appended so the stub acts on that
        // choice; without one the plain URL is fetched. The delegate cannot be awaited, so it
        // blocks on .Result and disposes the response at once.
        http.GetAsync(url + (decision is null ? "" : "&karar=" + decision)).Result.Dispose();
    };

    static Task<NativeSession> Connect(SignInSite site, Action<string> browser, CancellationToken cancellation, List<string>? progress = null)
    {
        var client = new NativeSessionClient(site.Origin);
        // The progress list is optional: with null, progress texts are dropped by the
        // null-conditional call.
        return client.Connect(browser, text => progress?.Add(text), cancellation, true);
    }

    [Fact]
    public async Task ApprovedFlowHandsOverTheSessionTheSiteIssued()
    {
        using var site = new SignInSite(TimeSpan.FromMinutes(1), maxAge: 3600);
        string? opened = null;
        var progress = new List<string>();
        var session = await Connect(site, url => { opened = url; Browser()(url); }, CancellationToken.None, progress);
        Assert.Matches("^[0-9a-f]{64}$", session.Token);
        Assert.Equal(3600, session.MaxAge);
        Assert.StartsWith(site.Origin + "/uygulama/bagla?flow=", opened);
        Assert.EndsWith("&saglayici=google", opened);
        Assert.Contains("Tarayıcıdaki onayın bekleniyor…", progress);
    }

    [Fact]
    public async Task RefusalExpiryAndCancelEndTheFlow()
    {
        using var site = new SignInSite(TimeSpan.FromMinutes(1));
        var refused = await Assert.ThrowsAsync<NativeAuthenticationException>(() => Connect(site, Browser("reddet"), CancellationToken.None));
        Assert.Equal(403, refused.Status);

        // The site here lives one second with interval 3, so the flow ends before any approval.
        // Nothing touches the browser, and the caller's token is never cancelled, so the
        // cancellation exception must come from the client itself.
        using var brief = new SignInSite(TimeSpan.FromSeconds(1), interval: 3);
        using var untouched = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Connect(brief, _ => { }, untouched.Token));
        Assert.False(untouched.IsCancellationRequested);

        using var user = new CancellationTokenSource();
        // The fake browser schedules cancellation 200 ms after receiving the URL, so the wait for
        // approval is cut short from the caller's side.
        var waiting = Connect(site, _ => user.CancelAfter(200), user.Token);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

        // The client turns the failed connection into a NativeAuthenticationException with status
        // 503, as asserted below.
        var unreachable = new NativeSessionClient("http://127.0.0.1:9");
        var failure = await Assert.ThrowsAsync<NativeAuthenticationException>(() => unreachable.Connect(_ => { }, _ => { }, CancellationToken.None, false));
        Assert.Equal(503, failure.Status);
    }
}
