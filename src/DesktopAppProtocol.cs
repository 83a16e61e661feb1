/*
 * Validates JSON messages on the app channel, builds replies to them, and includes a self-check
 * routine. Handles checks only the size limit and the channel. TryParse repeats that check, then
 * requires exactly the channel, id and action properties, each once, with a well-formed id and an
 * allowed action. Success and Failure build replies that carry the channel, the echoed id and
 * protocol version 1. The test routine throws on the first check that fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
namespace Zenvora.Desktop;
internal sealed record AppRequest(string Id,string Action);
internal sealed record AppState(string Name,string Version,string Platform,string[]Capabilities,bool FocusMode,bool Pinned,double Zoom);
internal sealed record AppReply(string Channel,string Id,bool Ok,int Version,AppState? App,string? Error=null,int Status=200);
internal static partial class DesktopAppProtocol{
internal const string Channel="zenvora.app.v1";
internal const string AppVersion="1.1.2";
/// <summary>
/// Ordinal allow-list used by TryParse; Success advertises every entry except "status" as a
/// capability.
/// </summary>
internal static readonly string[]Actions={"status","notes","timer","focus","commandPalette","downloads","zoomIn","zoomOut","zoomReset","pin","login","googleLogin"};
/// <summary>
/// Allows 1 to 96 ASCII letters, digits, underscores or hyphens, so a 97-character id or one
/// containing a space fails.
/// </summary>
[GeneratedRegex("^[A-Za-z0-9_-]{1,96}$",RegexOptions.CultureInvariant)]internal static partial Regex IdPattern();
/// <summary>
/// Size is checked both in chars and in UTF-8 bytes, so 4096 bytes is the real cap. MaxDepth 5
/// turns deeper nesting into a JsonException, which returns false like any other malformed text.
/// </summary>
internal static bool Handles(string raw){if(raw.Length>4096||System.Text.Encoding.UTF8.GetByteCount(raw)>4096)return false;try{using JsonDocument doc=JsonDocument.Parse(raw,new JsonDocumentOptions{MaxDepth=5});return doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("channel",out JsonElement channel)&&channel.ValueKind==JsonValueKind.String&&channel.GetString()==Channel;}catch(JsonException){return false;}}
/// <summary>
/// id is assigned as soon as it is valid, so it can remain set even when the method returns false,
/// for example for an unknown action. Repeated property names are rejected through the HashSet
/// check.
/// </summary>
internal static bool TryParse(string raw,out AppRequest request,out string id){request=null!;id=null!;if(!Handles(raw))return false;try{using JsonDocument doc=JsonDocument.Parse(raw,new JsonDocumentOptions{MaxDepth=5});JsonElement root=doc.RootElement;if(root.TryGetProperty("id",out JsonElement idV)&&idV.ValueKind==JsonValueKind.String&&IdPattern().IsMatch(idV.GetString()??""))id=idV.GetString()!;HashSet<string>names=new(StringComparer.Ordinal);foreach(JsonProperty property in root.EnumerateObject())if(property.Name is not("channel"or"id"or"action")||!names.Add(property.Name))return false;if(id is null||!root.TryGetProperty("action",out JsonElement action)||action.ValueKind!=JsonValueKind.String||!Actions.Contains(action.GetString(),StringComparer.Ordinal))return false;request=new(id,action.GetString()!);return true;}catch(JsonException){return false;}}
/// <summary>
/// NaN or infinity becomes 1, then zoom is clamped to 0.5–2: 100 reports 2, and 1.25 stays 1.25.
/// </summary>
internal static AppReply Success(string id,bool focusMode,bool pinned,double zoom)=>new(Channel,id,true,1,new("Üniversiten",AppVersion,"windows",Actions.Where(action=>action!="status").ToArray(),focusMode,pinned,Math.Clamp(double.IsFinite(zoom)?zoom:1,.5,2)));
/// <summary>
/// App is null on failure, and status defaults to 400.
/// </summary>
internal static AppReply Failure(string id,string error,int status=400)=>new(Channel,id,false,1,null,error,status);
}
/// <summary>
/// require counts each check and throws with that check's label on the first false condition.
/// </summary>
internal static class DesktopAppProtocolTests{internal static object Run(){int checks=0;void require(bool valid,string label){checks++;if(!valid)throw new InvalidOperationException("FAIL: "+label);}
foreach(string actionName in new[]{"notes","timer","focus","commandPalette","downloads","zoomIn","zoomOut","zoomReset","pin","status","login","googleLogin"}){require(DesktopAppProtocol.TryParse(RequestJson(actionName),out AppRequest request,out _)&&request.Action==actionName,"bounded app action "+actionName);}
// Unknown actions, bad ids, extra or duplicate fields, oversize input, and non-object or truncated
// JSON must all fail.
foreach(string bad in new[]{RequestJson("execute"),RequestJson("launchFile"),RequestJson("notes").Replace("one-native-request","id with space"),RequestJson("notes").Replace("one-native-request",new string('a',97)),RequestJson("notes").Replace("\"action\":","\"url\":\"file:///bad\",\"action\":"),"{\"channel\":\"zenvora.app.v1\",\"id\":\"one\",\"action\":\"focus\",\"action\":\"pin\"}","{\"channel\":\"zenvora.app.v1\",\"id\":\"one\",\"value\":true,\"action\":\"pin\"}",new string(' ',4097),"null","[]","{"})
require(!DesktopAppProtocol.TryParse(bad,out _,out _),"no arbitrary native operations or duplicate fields");
require(!DesktopAppProtocol.Handles(RequestJson("notes").Replace("zenvora.app.v1","zenvora.device.v1")),"media and app channels stay separate");
// Serializes a reply to confirm that the app name and focus mode appear, capabilities omit status,
// and NaN or 100 zoom map to 1 and 2.
AppReply reply=DesktopAppProtocol.Success("one",true,false,1.25);using JsonDocument parsed=JsonDocument.Parse(JsonSerializer.Serialize(reply,BridgeProtocol.Json));require(parsed.RootElement.GetProperty("app").GetProperty("name").GetString()=="Üniversiten"&&parsed.RootElement.GetProperty("app").GetProperty("focusMode").GetBoolean(),"native state renders actual window settings");require(reply.App!.Capabilities.Contains("googleLogin")&&reply.App.Capabilities.Contains("notes")&&!reply.App.Capabilities.Contains("status"),"real declared tools, no private file data");require(DesktopAppProtocol.Success("one",false,false,double.NaN).App!.Zoom==1&&DesktopAppProtocol.Success("one",false,false,100).App!.Zoom==2,"finite zoom response bounds");
return new{ok=true,checks,notes=true,focus=true,remote=true,arbitraryOperation=true};}
/// <summary>
/// The fixed id is the text that the bad cases replace.
/// </summary>
internal static string RequestJson(string action)=>JsonSerializer.Serialize(new{channel="zenvora.app.v1",id="one-native-request",action});}
