/*
 * Runs two self-checking test suites, one for the focus timer model and one for the workspace
 * store, and returns an anonymous result object that reports success. Assert and Rejects share one
 * static counter, which Run resets before any test. A failed check throws at once and ends the
 * run. The store tests work in a throwaway directory under the system temp path, and Run deletes
 * that directory in a finally block even when a check fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Zenvora.Desktop;

internal static class DesktopWorkspaceTests
{
    /// <summary>
    /// Counts every Assert call, passing or failing. Run resets it to zero and reports it in its
    /// result, so the number shows how many checks ran.
    /// </summary>
    private static int checks;
    /// <summary>
    /// The counter goes up before the condition is tested. A false condition throws
    /// InvalidOperationException prefixed with "FAIL: ", so no later check runs.
    /// </summary>
    private static void Assert(bool condition, string label)
    {
        checks++;
        if (!condition) throw new InvalidOperationException("FAIL: " + label);
    }
    /// <summary>
    /// Passes only when the action throws one of the three listed exception types, and any other
    /// type escapes unchanged. If the action returns normally, Assert(false) throws outside the
    /// try, so that failure is never caught here.
    /// </summary>
    private static void Rejects(Action action, string label)
    {
        try { action(); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            Assert(true, label);
            return;
        }
        Assert(false, label);
    }

    /// <summary>
    /// Every flag in the result is a literal true: reaching the return at all means no Assert
    /// threw.
    /// </summary>
    public static object Run()
    {
        checks = 0;
        // The "N" format gives the Guid as plain hex digits without hyphens, so each run gets a
        // unique directory name with a known prefix.
        string fixture = Path.Combine(Path.GetTempPath(), "zenvora-workspace-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        try
        {
            TimerTests();
            StoreTests(fixture);
            return new { passed = true, checks, timer = true, durableTimer = true, store = true, persistence = true, delete = true, focusHistory = true };
        }
        finally
        {
            // Deletes recursively only when the directory's parent is exactly the temp directory
            // and its name carries the test prefix. The trailing separator is trimmed so the temp
            // path compares equal to GetDirectoryName output.
            string candidate = Path.GetFullPath(fixture);
            if (Path.GetDirectoryName(candidate) == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) &&
                Path.GetFileName(fixture).StartsWith("zenvora-workspace-tests-", StringComparison.Ordinal))
                Directory.Delete(fixture, true);
        }
    }

    private static void TimerTests()
    {
        TimeSpan now = TimeSpan.Zero;
        // The clock is a closure over the local now, so each later now += moves the timer's notion
        // of time without any real waiting.
        FocusTimerModel timer = new(() => now);
        int completions = 0;
        timer.Completed += (_, _) => completions++;
        Assert(timer.Snapshot().State == FocusTimerState.Ready && timer.Snapshot().Remaining == TimeSpan.FromMinutes(25), "default 25 minute ready state");
        // The valid range is checked from both ends: 0 and 181 minutes must throw, while 1 and 180
        // are accepted at later steps.
        Rejects(() => timer.Configure(0), "zero duration rejected");
        Rejects(() => timer.Configure(181), "duration cap");
        Assert(timer.Configure(1), "one minute accepted");
        timer.Start();
        Assert(timer.State == FocusTimerState.Running && timer.Cycle == 1, "first cycle starts");
        // One minute is 60 s, and 60 − 13.25 leaves exactly 46.75 s remaining, which shows that
        // fractional seconds are kept.
        now += TimeSpan.FromSeconds(13.25);
        Assert(timer.Snapshot().Remaining == TimeSpan.FromSeconds(46.75), "real elapsed fractional seconds");
        timer.Start();
        Assert(timer.Cycle == 1 && timer.Snapshot().Remaining == TimeSpan.FromSeconds(46.75), "double start preserves elapsed");
        // While running, Configure returns false instead of throwing, and Total keeps its
        // one-minute value.
        Assert(!timer.Configure(50) && timer.Total == TimeSpan.FromMinutes(1), "running duration cannot mutate");
        timer.Pause();
        // Two hours pass while paused, yet remaining must stay 46.75 s and no completion may fire.
        now += TimeSpan.FromHours(2);
        Assert(timer.State == FocusTimerState.Paused && timer.Snapshot().Remaining == TimeSpan.FromSeconds(46.75) && completions == 0, "paused clock does not count");
        Assert(!timer.Configure(180), "paused interval cannot be overwritten");
        timer.Start();
        Assert(timer.Cycle == 1, "resume stays same cycle");
        // Advancing by exactly the remaining 46.75 s must bring the timer to zero, and Update must
        // fire Completed once.
        now += TimeSpan.FromSeconds(46.75);
        timer.Update();
        Assert(timer.State == FocusTimerState.Completed && timer.Snapshot().Remaining == TimeSpan.Zero && completions == 1, "single exact completion");
        for (int i = 0; i < 20; i++) { timer.Update(); timer.Snapshot(); }
        Assert(completions == 1, "paint and snapshots do not duplicate completion");
        timer.Start();
        Assert(timer.Cycle == 2 && timer.Snapshot().Remaining == TimeSpan.FromMinutes(1), "new cycle after completed resets elapsed");
        // A one-day jump against a one-minute total must still yield one completion, with
        // remaining clamped at zero.
        now += TimeSpan.FromDays(1);
        timer.Update();
        Assert(timer.State == FocusTimerState.Completed && completions == 2 && timer.Snapshot().Remaining == TimeSpan.Zero, "long hidden/suspended UI jump completes once");
        Assert(timer.Configure(180) && timer.Total == TimeSpan.FromHours(3), "maximum custom duration");
        timer.Start();
        now += TimeSpan.FromMinutes(1);
        // Resetting one minute into a three-hour run returns to Ready with the full three hours
        // and raises no event.
        timer.Reset();
        Assert(timer.State == FocusTimerState.Ready && timer.Snapshot().Remaining == TimeSpan.FromHours(3) && completions == 2, "reset does not invent completed study");
        timer.Start();
        timer.Pause();
        timer.Reset();
        Assert(completions == 2, "pause and reset stay silent");
        TimeSpan backwards = TimeSpan.FromHours(1);
        // The clock starts at one hour and then moves back to zero, which would make elapsed
        // negative. Remaining must equal Total rather than exceed it.
        FocusTimerModel clockDefense = new(() => backwards);
        clockDefense.Start();
        backwards = TimeSpan.Zero;
        Assert(clockDefense.Snapshot().Remaining == clockDefense.Total, "defensive nonnegative elapsed");
    }

    private static void StoreTests(string fixture)
    {
        // A relative path must be rejected. Each later scenario uses its own subdirectory of the
        // fixture.
        Rejects(() => new DesktopWorkspaceStore("relative-profile"), "profile must be explicit absolute directory");
        string profile = Path.Combine(fixture, "normal");
        DesktopWorkspaceStore store = new(profile);
        // Saving an empty, unchanged store succeeds without creating the profile directory.
        Assert(store.CanWrite && store.Notes.Count == 0 && !store.IsDirty && store.Save().Success && !Directory.Exists(profile), "empty store does not create user files");
        DesktopNote first = store.CreateNote();
        Assert(store.Notes.Count == 1 && store.IsDirty && Guid.TryParse(first.Id, out _), "new note real stable ID");
        store.UpdateNote(first.Id, "  Ünite 4 · İktisat  ", "Türkçe not\nİkinci satır 🔖");
        Assert(store.Notes[0].Title == "Ünite 4 · İktisat" && store.Notes[0].Body.Contains("🔖"), "unicode and normalized title");
        Assert(store.Save().Success && !store.IsDirty && File.Exists(Path.Combine(profile, "workspace.json")), "first persisted atomic file");
        // These bytes are kept so the next save can be checked to have moved them intact into
        // workspace.json.previous.
        byte[] firstBytes = File.ReadAllBytes(Path.Combine(profile, "workspace.json"));
        DesktopWorkspaceStore reloaded = new(profile);
        Assert(reloaded.CanWrite && reloaded.Notes[0].Id == first.Id && reloaded.Notes[0].Body == store.Notes[0].Body, "real disk roundtrip");
        Rejects(() => ((IList<DesktopNote>)store.Notes).Clear(), "read-only note collection");
        // Limits are probed just past the edge: a 121-character title and a 20001-character body
        // must throw, while 20000 characters is accepted below.
        Rejects(() => store.UpdateNote(first.Id, new string('a', 121), "x"), "title limit");
        Rejects(() => store.UpdateNote(first.Id, "Title", new string('b', 20001)), "body limit");
        Rejects(() => store.UpdateNote(first.Id, "Title", "x\0y"), "null character rejected");
        Rejects(() => store.UpdateNote(Guid.NewGuid().ToString("D"), "Title", "x"), "missing note cannot appear via update");
        // A whitespace-only title is replaced by the fixed fallback title asserted next.
        store.UpdateNote(first.Id, " ", new string('a', 20000));
        Assert(store.Notes[0].Title == "Başlıksız not" && store.Notes[0].Body.Length == 20000, "exact body limit and empty title fallback");
        Assert(store.Save().Success && File.ReadAllBytes(Path.Combine(profile, "workspace.json.previous")).SequenceEqual(firstBytes), "replace preserves one previous complete file");
        Assert(store.DeleteNote(first.Id) && store.CanUndoDelete && store.Notes.Count == 0, "delete removes real note");
        DesktopNote? restored = store.UndoDelete();
        Assert(restored?.Id == first.Id && restored?.Body.Length == 20000 && !store.CanUndoDelete, "undo restores same note and is single use");
        Assert(store.UndoDelete() == null && !store.DeleteNote("absent"), "absent operations do not fabricate notes");
        DesktopNote second = store.CreateNote();
        // Two deletions in a row: only the second note can be undone, and the first stays gone.
        store.DeleteNote(first.Id);
        store.DeleteNote(second.Id);
        Assert(store.UndoDelete()?.Id == second.Id && store.Notes.All(note => note.Id != first.Id), "undo is only last deleted note");
        store.UpdateNote(second.Id, "Dışa aktar", "Ders notu\nİkinci satır");
        Assert(store.ExportNotes(true).Contains("## Dışa aktar") && store.ExportNotes(false).Contains("Ders notu\nİkinci satır") && !store.ExportNotes(false).Contains("## Dışa aktar"), "real markdown and plain text exports");
        // The 25-minute session ends at 23:30 UTC. In a UTC+3 zone that is 02:30 on the next local
        // day, so both day queries count 25. The 50-minute session, a day earlier, falls on an
        // earlier day in both zones.
        DateTimeOffset completed = new(2026,10,4,23,30,0,TimeSpan.Zero);
        store.RecordFocusSession(25, completed);
        store.RecordFocusSession(50, completed.AddDays(-1));
        Assert(store.CompletedMinutes(new DateOnly(2026,10,4), TimeZoneInfo.Utc) == 25, "only completed sessions for correct day");
        TimeZoneInfo nextDay = TimeZoneInfo.CreateCustomTimeZone("fixtureUTC3", TimeSpan.FromHours(3), "fixtureUTC3", "fixtureUTC3");
        Assert(store.CompletedMinutes(new DateOnly(2026,10,5), nextDay) == 25, "day totals follow local timezone boundary");
        Rejects(() => store.RecordFocusSession(0), "invalid completed time cannot enter history");
        // Adding 2001 one-minute entries to the two earlier ones makes 2003. Only 2000 may remain,
        // all one minute, so the 25 and 50 minute entries are evicted first.
        for (int i = 0; i < 2001; i++) store.RecordFocusSession(1, completed);
        Assert(store.FocusSessions.Count == 2000 && store.FocusSessions.All(session => session.Minutes == 1), "focus history evicts oldest bounded entries");
        Assert(store.Save().Success && new DesktopWorkspaceStore(profile).FocusSessions.Count == 2000, "bounded history persisted");
        while (store.Notes.Count < 200) store.CreateNote();
        Rejects(() => store.CreateNote(), "note count cannot exceed 200");
        // After one delete and one create the store is back at 200 notes. An undo would exceed the
        // cap, so CanUndoDelete must be false.
        store.DeleteNote(store.Notes[0].Id);
        store.CreateNote();
        Assert(!store.CanUndoDelete && store.Notes.Count == 200, "undo cannot overflow full note store");
        Assert(store.Save().Success && new DesktopWorkspaceStore(profile).Notes.Count == 200, "bounded notes persisted");

        byte[] beforeFailure = File.ReadAllBytes(Path.Combine(profile, "workspace.json"));
        store.UpdateNote(store.Notes[0].Id, "Pending edit", "Still in memory");
        // FileShare.None holds workspace.json locked until the using block ends, so the save
        // inside must fail. Once the lock is released, the file must be unchanged, no *.tmp file
        // may remain, and a retry must succeed.
        using (FileStream blocker = new(Path.Combine(profile, "workspace.json"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert(!store.Save().Success && store.IsDirty && store.LastSaveError != null && store.Notes[0].Body == "Still in memory", "I/O failure preserves pending memory");
        }
        Assert(File.ReadAllBytes(Path.Combine(profile, "workspace.json")).SequenceEqual(beforeFailure) && Directory.GetFiles(profile, "*.tmp").Length == 0, "failed atomic write preserves old file and removes temp");
        Assert(store.Save().Success && !store.IsDirty && store.LastSaveError == null, "I/O retry persists same edit");

        string corrupt = Path.Combine(fixture, "corrupt");
        Directory.CreateDirectory(corrupt);
        string corruptFile = Path.Combine(corrupt, "workspace.json");
        byte[] originalCorrupt = Encoding.UTF8.GetBytes("{not-valid-json}");
        // Invalid JSON must leave the store unable to write, with LoadError set and the original
        // bytes untouched.
        File.WriteAllBytes(corruptFile, originalCorrupt);
        var damaged = new DesktopWorkspaceStore(corrupt);
        Assert(!damaged.CanWrite && damaged.LoadError != null && !damaged.Save().Success, "corrupt file read-only with visible error");
        Rejects(() => damaged.CreateNote(), "corrupt file cannot be overwritten by new note");
        Assert(File.ReadAllBytes(corruptFile).SequenceEqual(originalCorrupt), "corrupt original bytes preserved");
        // An unknown format version, missing arrays and a null note entry must each be refused,
        // and the file must be left exactly as written.
        foreach (string unsupported in new[] { "{\"formatVersion\":99,\"notes\":[],\"focusSessions\":[]}", "{\"formatVersion\":1}", "{\"formatVersion\":1,\"notes\":[null],\"focusSessions\":[]}" })
        {
            File.WriteAllText(corruptFile, unsupported);
            var refused = new DesktopWorkspaceStore(corrupt);
            Assert(!refused.CanWrite && !refused.Save().Success && File.ReadAllText(corruptFile) == unsupported, "unsupported/incomplete data preserved");
        }
        DesktopNote duplicate = store.Notes[0];
        // The same note is serialized twice with camelCase names, so both entries share one Id,
        // and the whole file must be refused.
        string duplicateJson = JsonSerializer.Serialize(new { formatVersion = 1, notes = new[] { duplicate, duplicate }, focusSessions = Array.Empty<object>() }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        File.WriteAllText(corruptFile, duplicateJson);
        Assert(!new DesktopWorkspaceStore(corrupt).CanWrite, "duplicate IDs reject entire ambiguous file");
        // SetLength extends the file to that size without writing any content. The store must
        // refuse it and leave the length unchanged.
        using (FileStream writer = new(corruptFile, FileMode.Create, FileAccess.Write))
            writer.SetLength(8388609L);
        Assert(!new DesktopWorkspaceStore(corrupt).CanWrite && new FileInfo(corruptFile).Length == 8388609L, "oversized file bounded without overwrite");

        string blocked = Path.Combine(fixture, "blocked");
        // A directory occupies the target file name, so saving must fail. The note must stay dirty
        // and the directory must remain.
        Directory.CreateDirectory(Path.Combine(blocked, "workspace.json"));
        DesktopWorkspaceStore writeBlocked = new(blocked);
        writeBlocked.CreateNote();
        Assert(!writeBlocked.Save().Success && writeBlocked.IsDirty && Directory.Exists(Path.Combine(blocked, "workspace.json")), "target path conflict handled without destruction");
    }
}
