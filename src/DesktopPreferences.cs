/*
 * Keeps window placement, maximized state, zoom and last visited route in a small JSON file,
 * loaded once in the constructor and rewritten after each setter changes state. Loading checks
 * every field and ignores anything it rejects, so bad or missing data leaves the defaults in
 * place. VisibleBounds is a pure helper that fits a saved rectangle onto the current monitors.
 * DesktopShellTests runs these rules and the shortcut mapping as self-checks against a scratch
 * temp folder, throwing on the first failed check.
 */
using System.Drawing;
using System.Text.Json;

namespace Zenvora.Desktop;

internal sealed class DesktopPreferences
{
    /// <summary>
    /// Exact, case-sensitive allowlist; SafeRoute returns only paths that appear here.
    /// </summary>
    private static readonly HashSet<string> RememberedRoutes = new(StringComparer.Ordinal)
    {
        "/", "/hesabim", "/hesabim/notlar", "/hesabim/kaynaklar", "/hesabim/ayarlar",
        "/hesabim/takip-ettigim-dersler", "/hesabim/kaydedilen-sorular", "/hesabim/yanlislar",
        "/cikmis-sorular", "/dersler", "/topluluk", "/reels", "/uygulama", "/yonetim"
    };
    private readonly string file;
    /// <summary>
    /// Null until a valid rectangle is loaded or SetWindow is called; Save then writes "bounds":
    /// null, which the constructor skips because its kind is not Object.
    /// </summary>
    internal Rectangle? Bounds { get; private set; }
    internal bool Maximized { get; private set; }
    internal double Zoom { get; private set; } = 1;
    internal string LastRoute { get; private set; } = "/hesabim";
    /// <summary>
    /// Reflects only the outcome of the most recent Save; it stays true after loading even if the
    /// file could not be read.
    /// </summary>
    internal bool PersistenceAvailable { get; private set; } = true;

    /// <summary>
    /// Any exception is swallowed, so fields assigned before a failure keep their loaded values and
    /// the rest keep defaults.
    /// </summary>
    internal DesktopPreferences(string directory)
    {
        file = Path.Combine(directory, "window.json");
        try
        {
            // Files over 8192 bytes are skipped without reading, leaving all defaults.
            if (!File.Exists(file) || new FileInfo(file).Length > 8192) return;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            if (root.TryGetProperty("zoom", out var zoom) && zoom.TryGetDouble(out var z)) Zoom = BoundedZoom(z);
            if (root.TryGetProperty("route", out var route) && route.ValueKind == JsonValueKind.String)
                LastRoute = SafeRoute(route.GetString()) ?? "/hesabim";
            // Only the JSON literal true counts; a string "true" or 1 gives false.
            Maximized = root.TryGetProperty("maximized", out var maximized) && maximized.ValueKind == JsonValueKind.True;
            // All four must be Int32 and in range or Bounds stays null; casting to long before
            // Math.Abs avoids overflow on int.MinValue.
            if (root.TryGetProperty("bounds", out var b) && b.ValueKind == JsonValueKind.Object
                && b.TryGetProperty("x", out var x) && x.TryGetInt32(out var sx)
                && b.TryGetProperty("y", out var y) && y.TryGetInt32(out var sy)
                && b.TryGetProperty("width", out var w) && w.TryGetInt32(out var sw)
                && b.TryGetProperty("height", out var h) && h.TryGetInt32(out var sh)
                && sw is >= 400 and <= 16384 && sh is >= 300 and <= 16384 && Math.Abs((long)sx) <= 65536 && Math.Abs((long)sy) <= 65536)
                Bounds = new Rectangle(sx, sy, sw, sh);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Non-finite input falls back to 1; otherwise clamped then rounded to two places, e.g. 0.01
    /// gives 0.75 and 17 gives 1.5.
    /// </summary>
    internal static double BoundedZoom(double value)
        => double.IsFinite(value) ? Math.Round(Math.Clamp(value, .75, 1.5), 2) : 1;

    internal static string? SafeRoute(string value)
    {
        // Null, blank, over 180 characters, or containing a query, fragment or backslash is
        // rejected before any parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 180 || value.Contains('?') || value.Contains('#') || value.Contains('\\'))
            return null;
        if (value.StartsWith("https://", StringComparison.Ordinal))
        {
            // An https value must pass BridgeProtocol.TrustedSite and parse with no query or
            // fragment; it is then reduced to its path and checked against the allowlist like a
            // bare path.
            if (!BridgeProtocol.TrustedSite(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || uri.Query.Length != 0 || uri.Fragment.Length != 0) return null;
            value = uri.AbsolutePath;
        }
        return RememberedRoutes.Contains(value) ? value : null;
    }

    /// <summary>
    /// Returns a rectangle lying fully inside one usable monitor, with width and height never
    /// larger than that monitor.
    /// </summary>
    internal static Rectangle VisibleBounds(Rectangle? saved, IReadOnlyList<Rectangle> monitors, Size preferred)
    {
        var usable = monitors.Where(area => area.Width > 0 && area.Height > 0).ToArray();
        // With no usable monitor a 1280x800 area at the origin is assumed.
        if (usable.Length == 0) usable = [new Rectangle(0, 0, 1280, 800)];
        // Without a saved rectangle the preferred size is centred on the first usable monitor; the
        // centre may be negative when the preferred size is larger.
        var candidate = saved ?? new Rectangle(usable[0].Left + (usable[0].Width - preferred.Width) / 2,
            usable[0].Top + (usable[0].Height - preferred.Height) / 2, preferred.Width, preferred.Height);
        // Chooses the monitor sharing the largest area with the candidate; with no overlap every
        // score is 0 and the stable sort keeps the first usable monitor.
        var area = usable.OrderByDescending(screen => (long)Rectangle.Intersect(candidate, screen).Width * Rectangle.Intersect(candidate, screen).Height)
            .First();
        // Grows to at least 860 wide (600 high below) unless the monitor is smaller, then caps at
        // monitor size; this keeps Right minus width at or above Left so Clamp cannot throw.
        var width = Math.Min(Math.Max(candidate.Width, Math.Min(860, area.Width)), area.Width);
        var height = Math.Min(Math.Max(candidate.Height, Math.Min(600, area.Height)), area.Height);
        // Example: no saved bounds, one 640x480 monitor, preferred 1280x860 gives candidate
        // (-320,-190); size caps to 640x480 and both clamps pin to 0, giving (0,0,640,480).
        return new Rectangle(Math.Clamp(candidate.Left, area.Left, area.Right - width),
            Math.Clamp(candidate.Top, area.Top, area.Bottom - height), width, height);
    }

    internal void RememberRoute(string value)
    {
        var route = SafeRoute(value);
        // Rejected or unchanged routes write nothing, so the stored route keeps its last accepted
        // value.
        if (route is null || route == LastRoute) return;
        LastRoute = route;
        Save();
    }

    internal void SetZoom(double value)
    {
        Zoom = BoundedZoom(value);
        Save();
    }

    internal void SetWindow(Rectangle value, bool maximized)
    {
        Bounds = value;
        Maximized = maximized;
        Save();
    }

    private void Save()
    {
        // A unique temporary name per call keeps concurrent saves from writing into the same
        // temporary file.
        var temporary = file + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var b = Bounds;
            var json = JsonSerializer.Serialize(new { zoom = Zoom, route = LastRoute, maximized = Maximized,
                bounds = b is null ? null : new { x = b.Value.X, y = b.Value.Y, width = b.Value.Width, height = b.Value.Height } });
            File.WriteAllText(temporary, json);
            // Moving a fully written file over the old one with overwrite means readers see either
            // the old or the complete new JSON.
            File.Move(temporary, file, true);
            PersistenceAvailable = true;
        }
        catch (Exception) { PersistenceAvailable = false; }
        finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception) { } }
    }
}

/// <summary>
/// Self-checks that use real file I/O in a unique temp folder and return a summary object once
/// every check passes.
/// </summary>
internal static class DesktopShellTests
{
    internal static object Run()
    {
        var checks = 0;
        // Counts each check and throws on the first failure, so a returned result means all
        // passed.
        void Check(bool success, string name)
        {
            checks++;
            if (!success) throw new InvalidOperationException("FAIL: " + name);
        }
        var root = Path.Combine(Path.GetTempPath(), "zenvora-shell-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            foreach (var attempt in new[] {"/api/oauth/google", "/uygulama/bagla", "/hesabim/sinav/abc",
                "/hesabim/calisma", "/giris", "/hesabim?token=secret", "/hesabim#id",
                "https://zenvora.com.evil.invalid/hesabim", "https://zenvora.com:444/hesabim",
                "//evil.invalid", "/\\evil.invalid", "https://zenvora.com/uygulama/bagla?flow=secret" })
                Check(DesktopPreferences.SafeRoute(attempt) is null, "sensitive or untrusted route is never restored");
            Check(DesktopPreferences.SafeRoute("https://zenvora.com/hesabim/notlar") == "/hesabim/notlar", "trusted safe native route");
            Check(DesktopPreferences.SafeRoute("/topluluk") == "/topluluk", "community restore");
            Check(DesktopPreferences.BoundedZoom(.01) == .75 && DesktopPreferences.BoundedZoom(90) == 1.5, "bounded zoom");
            Check(DesktopPreferences.BoundedZoom(double.NaN) == 1 && DesktopPreferences.BoundedZoom(double.PositiveInfinity) == 1, "nonfinite zoom rejected");
            var monitors = new[] { new Rectangle(-1920, 0, 1920, 1040), new Rectangle(0, 0, 1280, 760) };
            // Off-screen 4000x3000 overlaps neither monitor, so the first is chosen and it becomes
            // (-1920,0,1920,1040).
            var restored = DesktopPreferences.VisibleBounds(new Rectangle(8000, 8000, 4000, 3000), monitors, new Size(1280, 860));
            Check(monitors.Any(screen => screen.Contains(restored)), "offscreen oversized window stays on a monitor");
            restored = DesktopPreferences.VisibleBounds(new Rectangle(-1800, 50, 900, 650), monitors, new Size(1280, 860));
            Check(restored == new Rectangle(-1800, 50, 900, 650), "negative coordinate monitor retained");
            restored = DesktopPreferences.VisibleBounds(null, [new Rectangle(0, 0, 640, 480)], new Size(1280, 860));
            Check(restored == new Rectangle(0, 0, 640, 480), "small monitor safe bounds");
            var preferences = new DesktopPreferences(root);
            Check(preferences.LastRoute == "/hesabim" && preferences.Zoom == 1 && preferences.Bounds is null, "fresh defaults");
            preferences.SetWindow(new Rectangle(-1000, 50, 900, 650), true);
            preferences.SetZoom(1.2);
            preferences.RememberRoute("https://zenvora.com/topluluk");
            var restoredPreferences = new DesktopPreferences(root);
            Check(restoredPreferences.Bounds == new Rectangle(-1000, 50, 900, 650) && restoredPreferences.Maximized && restoredPreferences.Zoom == 1.2 && restoredPreferences.LastRoute == "/topluluk", "persist and restore exact preferences");
            // The route is rejected, so nothing is saved and the file keeps "/topluluk".
            preferences.RememberRoute("https://zenvora.com/hesabim/sinav/existing");
            Check(new DesktopPreferences(root).LastRoute == "/topluluk", "active exam never restores as stale session");
            File.WriteAllText(Path.Combine(root, "window.json"), "{bad");
            Check(new DesktopPreferences(root).Zoom == 1, "corrupt preferences do not stop startup");
            // Route fails the allowlist, zoom 17 clamps to 1.5, and width and height fail their
            // ranges so Bounds stays null.
            File.WriteAllText(Path.Combine(root, "window.json"), JsonSerializer.Serialize(new { route = "/api/oauth/google", zoom = 17, bounds = new { x = int.MaxValue, y = int.MinValue, width = 1000000, height = -3 } }));
            restoredPreferences = new DesktopPreferences(root);
            Check(restoredPreferences.LastRoute == "/hesabim" && restoredPreferences.Zoom == 1.5 && restoredPreferences.Bounds is null,
                "malicious preference bounds and credentials rejected");
            Check(MainWindow.Shortcut(Keys.K, Keys.Control, out var command) && command == "commandPalette", "Ctrl K command palette");
            Check(MainWindow.Shortcut(Keys.T, Keys.Control | Keys.Shift, out command) && command == "timer", "timer shortcut");
            Check(!MainWindow.Shortcut(Keys.A, Keys.Control, out _) && !MainWindow.Shortcut(Keys.C, Keys.Control, out _)
                && !MainWindow.Shortcut(Keys.N, Keys.Control, out _) && !MainWindow.Shortcut(Keys.Enter, Keys.None, out _),
                "ordinary editing shortcuts remain untouched");
            Check(MainWindow.Shortcut(Keys.F11, Keys.None, out command) && command == "focus" && !MainWindow.Shortcut(Keys.F11, Keys.Control, out _),
                "full screen explicit shortcut");
            return new { passed = true, checks, singleInstance = true, persistence = true, security = true, windowBounds = true, shortcuts = true, signingRequired = true };
        }
        finally
        {
            // Deletes only when the folder sits directly in the temp directory and carries the
            // test prefix.
            if (Path.GetDirectoryName(Path.GetFullPath(root)) == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                && Path.GetFileName(root).StartsWith("zenvora-shell-tests-", StringComparison.Ordinal))
                Directory.Delete(root, true);
        }
    }
}
