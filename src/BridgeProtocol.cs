using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace Zenvora.Desktop;
internal sealed record DeviceRequest(string Id,string Action,string? SessionId,double? Value,bool? Mute);
internal sealed record DevicePlayback(string Id,string Title,string Artist,string Device,bool IsPlaying,double Position,double Duration,double? Volume,bool Muted,bool CanPlay,bool CanPause,bool CanNext,bool CanPrevious,bool CanSeek,bool CanVolume,string Source);
internal sealed record DeviceReply(string Channel,string Id,bool Ok,int Version,bool Available,DevicePlayback? Playback,string? Error,int Status,DevicePlayback[] Sessions);
internal static class BridgeProtocol{
internal const string Channel="zenvora.device.v1";
internal const string SiteHost="zenvora.com";
/// <summary>
/// Allow-list of the media channel's actions. Each one's value or mute is checked here, so the
/// media service can read them unchecked.
/// </summary>
internal static readonly string[]Actions={"status","play","pause","next","previous","seek","volume","mute"};
internal static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
/// <summary>
/// Only https on the exact site host with the default port and no user info is trusted, so a longer
/// host that starts with it, another port, or a protocol-relative or backslash form is refused.
/// </summary>
internal static bool TrustedSite(string? url)=>Uri.TryCreate(url,UriKind.Absolute,out Uri? uri)&&uri.Scheme==Uri.UriSchemeHttps&&string.Equals(uri.Host,SiteHost,StringComparison.OrdinalIgnoreCase)&&uri.IsDefaultPort&&uri.UserInfo.Length==0;
/// <summary>
/// A message counts only when its sender is a trusted page and is exactly the document the workspace
/// shows now.
/// </summary>
internal static bool TrustedDocument(string source,string? current)=>TrustedSite(source)&&string.Equals(source,current,StringComparison.Ordinal);
internal static bool SafeExternalUrl(string? url)=>Uri.TryCreate(url,UriKind.Absolute,out Uri? uri)&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps)&&uri.UserInfo.Length==0;
/// <summary>
/// The site's own sign-in pages, which the app replaces with the system-browser sign-in.
/// </summary>
internal static bool RequiresNativeLogin(string url)=>TrustedSite(url)&&new Uri(url).AbsolutePath is "/giris" or "/api/oauth/google";
/// <summary>
/// Same limits as DesktopAppProtocol.TryParse: 4096 characters and UTF-8 bytes, depth 5, the id
/// rule, only known fields and each once. rejectedId is set when the id is valid but the request
/// is not, so the page can be answered 400. Volume needs a finite value from 0 to 100, seek a finite
/// value from 0, mute a boolean.
/// </summary>
internal static bool TryParse(string raw,out DeviceRequest request,out string? rejectedId){request=null!;rejectedId=null;if(raw.Length>4096||System.Text.Encoding.UTF8.GetByteCount(raw)>4096)return false;try{using JsonDocument doc=JsonDocument.Parse(raw,new JsonDocumentOptions{MaxDepth=5});JsonElement root=doc.RootElement;if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("channel",out JsonElement channel)||channel.ValueKind!=JsonValueKind.String||channel.GetString()!=Channel)return false;if(root.TryGetProperty("id",out JsonElement idV)&&idV.ValueKind==JsonValueKind.String&&DesktopAppProtocol.IdPattern().IsMatch(idV.GetString()??""))rejectedId=idV.GetString()!;if(rejectedId is null)return false;HashSet<string>names=new(StringComparer.Ordinal);foreach(JsonProperty property in root.EnumerateObject())if(property.Name is not("channel"or"id"or"action"or"sessionId"or"value"or"mute")||!names.Add(property.Name))return false;if(!root.TryGetProperty("action",out JsonElement action)||action.ValueKind!=JsonValueKind.String||!Actions.Contains(action.GetString(),StringComparer.Ordinal))return false;string? sessionId=null;double? value=null;bool? mute=null;if(root.TryGetProperty("sessionId",out JsonElement sessionV)){if(sessionV.ValueKind!=JsonValueKind.String)return false;sessionId=sessionV.GetString();}if(root.TryGetProperty("value",out JsonElement valueV)){if(valueV.ValueKind!=JsonValueKind.Number||!valueV.TryGetDouble(out double number)||!double.IsFinite(number))return false;value=number;}if(root.TryGetProperty("mute",out JsonElement muteV)){if(muteV.ValueKind is not(JsonValueKind.True or JsonValueKind.False))return false;mute=muteV.GetBoolean();}string name=action.GetString()!;if(name=="volume"&&value is not(>=0 and <=100)||name=="seek"&&value is not>=0||name=="mute"&&mute is null)return false;request=new(rejectedId,name,sessionId,value,mute);rejectedId=null;return true;}catch(JsonException){return false;}}
internal static DeviceReply Failure(string id,string error,int status,bool available)=>new(Channel,id,false,1,available,null,error,status,[]);
}
/// <summary>
/// Media requests by id: a repeated id with the same request shares the first run's task, so a
/// page's retry runs a command once; the same id with another request gets 409. At most 256 ids
/// are kept, oldest dropped.
/// </summary>
internal sealed class RequestLedger{
private readonly Dictionary<string,(DeviceRequest Request,Task<DeviceReply> Task)>known=new(StringComparer.Ordinal);
private readonly Queue<string>order=new();
internal Task<DeviceReply> Dispatch(DeviceRequest request,Func<Task<DeviceReply>> start){if(known.TryGetValue(request.Id,out var entry))return entry.Request==request?entry.Task:Task.FromResult(BridgeProtocol.Failure(request.Id,"İstek kimliği tekrar kullanıldı.",409,true));Task<DeviceReply> task=start();known.Add(request.Id,(request,task));order.Enqueue(request.Id);while(order.Count>256)known.Remove(order.Dequeue());return task;}
internal void Clear(){known.Clear();order.Clear();}
}
