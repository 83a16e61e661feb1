// Stand-in for the system's media sessions (the Windows Runtime API Windows.Media.Control), which
// nothing on this machine serves. Each session plays a list of tracks it was given: play and pause
// change its status, next and previous change its track, a position change moves its timeline. The
// app starts with no sessions; a test or example adds them with
// GlobalSystemMediaTransportControlsSessionManager.Add.
namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Completion { get; }
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> completion) : IAsyncOperation<TResult>
    {
        public Task<TResult> Completion { get; } = completion;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeOperationExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation) => operation.Completion;
        public static System.Runtime.CompilerServices.TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation) => operation.Completion.GetAwaiter();
    }
}

namespace Windows.Media.Control
{
    using global::Windows.Foundation;

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly List<GlobalSystemMediaTransportControlsSession> sessions = [];
        private static GlobalSystemMediaTransportControlsSession? current;

        public static IAsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            new AsyncOperation<GlobalSystemMediaTransportControlsSessionManager>(Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager()));

        /// <summary>A player opens a session; the first one, and later the one that last started playing, is current.</summary>
        public static void Add(GlobalSystemMediaTransportControlsSession session)
        {
            lock (sessions) { sessions.Add(session); current ??= session; }
        }

        /// <summary>A player closes its session.</summary>
        public static void Remove(GlobalSystemMediaTransportControlsSession session)
        {
            lock (sessions) { sessions.Remove(session); if (current == session) current = sessions.FirstOrDefault(); }
        }

        internal static void Played(GlobalSystemMediaTransportControlsSession session)
        {
            lock (sessions) current = session;
        }

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession()
        {
            lock (sessions) return current;
        }

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
        {
            lock (sessions) return sessions.ToArray();
        }
    }

    public sealed record MediaTrack(string Title, string Artist, TimeSpan Length);

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties(string title, string artist)
    {
        public string Title { get; } = title;
        public string Artist { get; } = artist;
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        public bool IsPlayEnabled { get; init; }
        public bool IsPauseEnabled { get; init; }
        public bool IsNextEnabled { get; init; }
        public bool IsPreviousEnabled { get; init; }
        public bool IsPlaybackPositionEnabled { get; init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus status, GlobalSystemMediaTransportControlsSessionPlaybackControls controls)
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; } = status;
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; } = controls;
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan startTime, TimeSpan endTime, TimeSpan position)
    {
        public TimeSpan StartTime { get; } = startTime;
        public TimeSpan EndTime { get; } = endTime;
        public TimeSpan Position { get; } = position;
    }

    public sealed class GlobalSystemMediaTransportControlsSession(string sourceAppUserModelId, bool playing, params MediaTrack[] tracks)
    {
        private readonly object gate = new();
        private int track;
        private TimeSpan position;

        public string SourceAppUserModelId { get; } = sourceAppUserModelId;

        private MediaTrack Track => tracks[track];

        public IAsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (gate) return Done(new GlobalSystemMediaTransportControlsSessionMediaProperties(Track.Title, Track.Artist));
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (gate)
                return new(playing ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                    new() { IsPlayEnabled = !playing, IsPauseEnabled = playing, IsNextEnabled = track < tracks.Length - 1, IsPreviousEnabled = track > 0, IsPlaybackPositionEnabled = true });
        }

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (gate) return new(TimeSpan.Zero, Track.Length, position);
        }

        public IAsyncOperation<bool> TryPlayAsync()
        {
            lock (gate) { if (playing) return Done(false); playing = true; }
            GlobalSystemMediaTransportControlsSessionManager.Played(this);
            return Done(true);
        }

        public IAsyncOperation<bool> TryPauseAsync()
        {
            lock (gate) { if (!playing) return Done(false); playing = false; return Done(true); }
        }

        public IAsyncOperation<bool> TrySkipNextAsync() => Skip(1);
        public IAsyncOperation<bool> TrySkipPreviousAsync() => Skip(-1);

        private IAsyncOperation<bool> Skip(int step)
        {
            lock (gate)
            {
                if (track + step < 0 || track + step >= tracks.Length) return Done(false);
                track += step;
                position = TimeSpan.Zero;
                return Done(true);
            }
        }

        public IAsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
        {
            lock (gate)
            {
                var target = TimeSpan.FromTicks(requestedPlaybackPosition);
                if (target < TimeSpan.Zero || target > Track.Length) return Done(false);
                position = target;
                return Done(true);
            }
        }

        private static IAsyncOperation<T> Done<T>(T value) => new AsyncOperation<T>(Task.FromResult(value));
    }
}
