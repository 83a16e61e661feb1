/*
 * Bridges Windows system media sessions to a device protocol. Read lists up to 12 sessions and
 * turns each playing or paused one into a DevicePlayback row. Each row's Id hashes a per-session
 * token with the title and artist. Handle runs one request at a time under a gate and rechecks the
 * caller's trust callback around every await. It then either reports status or runs a transport or
 * volume command and reads again to report the resulting state. Any exception clears the cached
 * manager task, so the next request asks Windows for it again.
 */
using Windows.Media.Control;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Zenvora.Desktop;

internal sealed class DesktopMediaService
{
    /// <summary>
    /// Handle holds this single permit for the whole request, so reads and commands never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Hands out a token per session object, matched with ==; Read passes each fresh session list
    /// to Retain.
    /// </summary>
    private readonly SessionIdentity<GlobalSystemMediaTransportControlsSession> identities = new((a,b)=>a==b);
    private Task<GlobalSystemMediaTransportControlsSessionManager>? initialization;
    /// <summary>
    /// The request task is created once and reused until Handle's catch sets it back to null.
    /// </summary>
    private Task<GlobalSystemMediaTransportControlsSessionManager> Manager() => initialization ??= GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask();
    internal sealed record Snapshot(GlobalSystemMediaTransportControlsSession Session,DevicePlayback Playback,bool Current);
    /// <summary>
    /// Nonce "n", title "A" and artist "B" hash "n\nA\nB" to 64 lowercase hex characters, so the Id
    /// changes when the track changes.
    /// </summary>
    private static string Identity(string nonce,string title,string artist)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(nonce+"\n"+title+"\n"+artist))).ToLowerInvariant();
    /// <summary>
    /// Null or empty gives ""; a 300-character title bounded to 240 keeps its first 240 characters.
    /// </summary>
    private static string Bounded(string value,int length)=>string.IsNullOrEmpty(value)?"":value[..Math.Min(value.Length,length)];
    private async Task<Snapshot[]> Read()
    {
        var manager=await Manager();
        var current=manager.GetCurrentSession();
        // Sorting on s==current puts the current session first (true before false) before the cap
        // of 12.
        var sessions=manager.GetSessions().OrderByDescending(s=>s==current).Take(12).ToArray();
        identities.Retain(sessions);
        var audio=AudioEndpoint.TryRead(out var volume64,out var muted);
        // Volume counts only when the read succeeded and the level is finite within 0..1;
        // otherwise the volume is null and the device flag is false.
        var device=audio && float.IsFinite(volume64)&&volume64>=0&&volume64<=1;
        var rows=new List<Snapshot>();
        foreach(var s in sessions)
        {
            try
            {
                var m=await s.TryGetMediaPropertiesAsync();
                var i=s.GetPlaybackInfo();
                // Sessions without a title, or in any state other than Playing or Paused, produce
                // no row.
                if(string.IsNullOrWhiteSpace(m.Title)||i.PlaybackStatus is not(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing or GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused))continue;
                // A negative span becomes 0, and a non-finite span or one over 604800 seconds
                // (seven days) also becomes 0.
                var t=s.GetTimelineProperties();var len=Math.Max(0,(t.EndTime-t.StartTime).TotalSeconds);if(!double.IsFinite(len)||len>604800)len=0;
                var c=i.Controls;
                // Position is clamped into 0..len, so a zero length pins it at 0 and disables
                // seeking; a volume of 0.456 is reported as 46.
                rows.Add(new Snapshot(s,new DevicePlayback(Identity(identities.Get(s),m.Title,m.Artist),Bounded(m.Title,240),Bounded(m.Artist,160),"Bu Windows cihazı",i.PlaybackStatus==GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,Math.Clamp((t.Position-t.StartTime).TotalSeconds,0,len),len,device?Math.Round(volume64*100):null,muted,c.IsPlayEnabled,c.IsPauseEnabled,c.IsNextEnabled,c.IsPreviousEnabled,c.IsPlaybackPositionEnabled&&len>0,device,Bounded(s.SourceAppUserModelId,240)),s==current));
            }catch{}
        }
        return rows.ToArray();
    }
    /// <summary>
    /// Preference order: the requested Id, then the current session if playing, then any playing
    /// session, then the current session, then the first row.
    /// </summary>
    internal static DevicePlayback? SelectPlayback(DevicePlayback[] sessions,string? id,string? currentId)=>sessions.FirstOrDefault(s=>s.Id==id)??sessions.FirstOrDefault(s=>s.Id==currentId&&s.IsPlaying)??sessions.FirstOrDefault(s=>s.IsPlaying)??sessions.FirstOrDefault(s=>s.Id==currentId)??sessions.FirstOrDefault();
    private static DeviceReply Status(DeviceRequest request,Snapshot[] snapshots)
    {
        var playbacks=snapshots.Select(s=>s.Playback).ToArray();
        return new DeviceReply("zenvora.device.v1",request.Id,true,1,true,SelectPlayback(playbacks,request.SessionId,snapshots.FirstOrDefault(s=>s.Current)?.Playback.Id),null,200,playbacks);
    }
    public async Task<DeviceReply> Handle(DeviceRequest request,Func<bool> stillTrusted)
    {
        await gate.WaitAsync();
        try
        {
            // Checked before and after Read because the page can change while the read awaits.
            if(!stillTrusted())return BridgeProtocol.Failure(request.Id,"Sayfa değişti. Tekrar dene.",409,false);
            var rows=await Read();
            if(!stillTrusted())return BridgeProtocol.Failure(request.Id,"Sayfa değişti. Tekrar dene.",409,false);
            if(request.Action=="status")return Status(request,rows);
            // Commands need an Id from a fresh read; a track change alters the Id and gives a
            // retryable 409.
            var snapshot=rows.FirstOrDefault(s=>s.Playback.Id==request.SessionId);
            if(snapshot==null)return BridgeProtocol.Failure(request.Id,"Oynatıcı değişti. Durumu yenileyip tekrar dene.",409,true);
            var p=snapshot.Playback;var session=snapshot.Session;bool ok;
            DeviceReply Unsupported()=>BridgeProtocol.Failure(request.Id,"Oynatıcı bu işlemi desteklemiyor veya değer geçersiz.",400,true);
            switch(request.Action)
            {
                case "play": if(!p.CanPlay)return Unsupported(); ok=await session.TryPlayAsync(); break;
                case "pause": if(!p.CanPause)return Unsupported(); ok=await session.TryPauseAsync(); break;
                case "next": if(!p.CanNext)return Unsupported(); ok=await session.TrySkipNextAsync(); break;
                case "previous": if(!p.CanPrevious)return Unsupported(); ok=await session.TrySkipPreviousAsync(); break;
                // Seconds are relative to the timeline start; 30 seconds adds 300,000,000 ticks to
                // StartTime.
                case "seek": if(!p.CanSeek||request.Value is not double seconds||seconds<0||seconds>p.Duration)return Unsupported(); ok=await session.TryChangePlaybackPositionAsync(session.GetTimelineProperties().StartTime.Ticks+TimeSpan.FromSeconds(seconds).Ticks); break;
                // The value is a percentage, so 50 sets the level to 0.5.
                case "volume": if(!p.CanVolume)return Unsupported(); ok=AudioEndpoint.SetVolume((float)(request.Value!.Value/100.0)); break;
                case "mute": if(!p.CanVolume)return Unsupported(); ok=AudioEndpoint.SetMute(request.Mute!.Value); break;
                default: return Unsupported();
            }
            if(!stillTrusted())return BridgeProtocol.Failure(request.Id,"Sayfa değişti.",409,false);
            // Re-reads after the command and reports the commanded session's row, matched by
            // object, falling back to the selected playback; a refused command yields 409.
            rows=await Read();var r=Status(request,rows);r=r with{Playback=rows.FirstOrDefault(s=>s.Session==session)?.Playback??r.Playback,Ok=ok,Error=ok?null:"Oynatıcı komutu kabul etmedi.",Status=ok?200:409};return r;
        }catch(Exception)
        {
            initialization=null;
            return BridgeProtocol.Failure(request.Id,"Windows medya denetimi şu anda kullanılamıyor.",503,false);
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Lists sessions twice with its own token map and reports whether each session reappears with
    /// the same token and whether all tokens differ.
    /// </summary>
    public static async Task<object> ReadOnlySelfTest()
    {
        try{
            var manager=await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var identity=new SessionIdentity<GlobalSystemMediaTransportControlsSession>((a,b)=>a==b);
            var first=manager.GetSessions().Take(12).ToArray();
            var tokens=first.Select(identity.Get).ToArray();
            var second=manager.GetSessions().Take(12).ToArray();
            // The result is null when there are no sessions.
            var current=first.Length==0?(bool?)null:first.All(a=>second.Any(b=>a==b))&&first.All(a=>tokens[Array.FindIndex(first,b=>a==b)]==identity.Get(second.First(b=>a==b)));
            var volumeAvailable=AudioEndpoint.TryRead(out _,out _);
            return new{available=true,sessions=first.Length,volumeAvailable,currentStable=current,identityNonUp=tokens.Distinct().Count()==tokens.Length,noMediaChanged=true};
        }catch(Exception){return new{available=false,sessions=0,volumeAvailable=false,currentStable=(bool?)null,identityNonUp=true,noMediaChanged=true};}
    }
}
