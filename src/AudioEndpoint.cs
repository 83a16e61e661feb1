using NAudio.CoreAudioApi;

namespace Zenvora.Desktop;

/// <summary>
/// Master volume and mute of the default playback device through the Windows audio endpoint API.
/// Where the endpoint cannot be reached every call returns false.
/// </summary>
internal static class AudioEndpoint
{
    internal static bool TryRead(out float volume,out bool muted)
    {
        float level=0;bool silent=false;
        var read=Use(endpoint=>{level=endpoint.MasterVolumeLevelScalar;silent=endpoint.Mute;});
        volume=level;muted=silent;return read;
    }
    internal static bool SetVolume(float scalar)=>Use(endpoint=>endpoint.MasterVolumeLevelScalar=Math.Clamp(scalar,0f,1f));
    internal static bool SetMute(bool muted)=>Use(endpoint=>endpoint.Mute=muted);
    private static bool Use(Action<AudioEndpointVolume> action)
    {
        try
        {
            using var enumerator=new MMDeviceEnumerator();
            using var device=enumerator.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
            action(device.AudioEndpointVolume);return true;
        }catch(Exception){return false;}
    }
}
