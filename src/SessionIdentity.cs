namespace Zenvora.Desktop;

/// <summary>
/// A random value for each media session while it stays retained; DesktopMediaService hashes it
/// with title and artist, so ids are stable between reads and distinct between sessions.
/// </summary>
internal sealed class SessionIdentity<T>(Func<T,T,bool> same)
{
    private readonly List<(T Session,string Nonce)> known = [];
    internal void Retain(IEnumerable<T> sessions){var kept=sessions.ToArray();known.RemoveAll(entry=>!kept.Any(session=>same(entry.Session,session)));}
    internal string Get(T session)
    {
        foreach(var entry in known)if(same(entry.Session,session))return entry.Nonce;
        var nonce=Guid.NewGuid().ToString("N");known.Add((session,nonce));return nonce;
    }
}
