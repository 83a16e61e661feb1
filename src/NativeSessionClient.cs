using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Zenvora.Desktop;

internal sealed record NativeSession(string Token,int MaxAge);

internal sealed class NativeAuthenticationException(string message,int status):Exception(message)
{
    public int Status{get;}=status;
}

/// <summary>
/// Sign-in through the system browser: the site starts a flow, the person approves it on the
/// flow's connect page, and the app polls until the site hands over the session.
/// </summary>
internal sealed class NativeSessionClient(string origin="https://zenvora.com"):IDisposable
{
    readonly HttpClient http=new(){Timeout=TimeSpan.FromSeconds(20)};

    public async Task<NativeSession> Connect(Action<string> openBrowser,Action<string> progress,CancellationToken cancellation,bool preferGoogle)
    {
        using var start=await Send(HttpMethod.Post,"/api/uygulama/giris",null,cancellation);
        if(start.StatusCode!=HttpStatusCode.OK)throw new NativeAuthenticationException("Giriş başlatılamadı. Biraz sonra tekrar deneyebilirsin.",(int)start.StatusCode);
        using var flow=await Read(start);
        string id=Text(flow,"flow"),secret=Text(flow,"secret");int expiresIn=Number(flow,"expiresIn"),interval=Math.Max(1,Number(flow,"interval"));
        // The flow's own lifetime bounds the wait: when it passes, the wait ends in an
        // OperationCanceledException that the person's token did not cause.
        using var expiry=new CancellationTokenSource(TimeSpan.FromSeconds(expiresIn));
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,expiry.Token);
        progress("Giriş sayfası tarayıcıda açılıyor…");
        openBrowser(origin+"/uygulama/bagla?flow="+Uri.EscapeDataString(id)+(preferGoogle?"&saglayici=google":""));
        progress("Tarayıcıdaki onayın bekleniyor…");
        while(true)
        {
            await Task.Delay(TimeSpan.FromSeconds(interval),linked.Token);
            using var poll=await Send(HttpMethod.Post,"/api/uygulama/giris/"+Uri.EscapeDataString(id),secret,linked.Token);
            switch(poll.StatusCode)
            {
                case HttpStatusCode.Accepted:continue;
                case HttpStatusCode.OK:
                    using(var session=await Read(poll))return new(Text(session,"token"),Number(session,"maxAge"));
                case HttpStatusCode.Forbidden:throw new NativeAuthenticationException("Giriş tarayıcıda reddedildi.",403);
                case HttpStatusCode.NotFound:case HttpStatusCode.Gone:throw new NativeAuthenticationException("Giriş bağlantısının süresi doldu. Tekrar başlatabilirsin.",410);
                default:throw new NativeAuthenticationException("Giriş sunucusu beklenmeyen bir yanıt verdi.",502);
            }
        }
    }

    async Task<HttpResponseMessage> Send(HttpMethod method,string path,string? secret,CancellationToken cancellation)
    {
        var request=new HttpRequestMessage(method,origin+path);
        if(secret!=null)request.Headers.Add("X-Flow-Secret",secret);
        try{return await http.SendAsync(request,cancellation);}
        catch(HttpRequestException){throw new NativeAuthenticationException("Giriş sunucusuna ulaşılamadı. İnternet bağlantını kontrol edip tekrar deneyebilirsin.",503);}
        finally{request.Dispose();}
    }

    static async Task<JsonDocument> Read(HttpResponseMessage response)
    {
        try{return JsonDocument.Parse(await response.Content.ReadAsStringAsync());}
        catch(JsonException){throw new NativeAuthenticationException("Giriş sunucusu geçersiz bir yanıt verdi.",502);}
    }

    static string Text(JsonDocument document,string name)=>document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String&&value.GetString() is {Length:>0} text?text:throw new NativeAuthenticationException("Giriş sunucusu geçersiz bir yanıt verdi.",502);

    static int Number(JsonDocument document,string name)=>document.RootElement.ValueKind==JsonValueKind.Object&&document.RootElement.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var number)&&number>0?number:throw new NativeAuthenticationException("Giriş sunucusu geçersiz bir yanıt verdi.",502);

    public void Dispose()=>http.Dispose();
}
