/*
 * Tests queue work on one background STA thread that drains a blocking collection. Run points
 * XDG_DATA_HOME at a new temp folder and runs the test there. It then disposes any open forms,
 * waits for the work to finish, deletes the folder and rethrows a captured failure. Until and Pump
 * spin the message loop, Answer catches the next new modal form with a timer, and Find, Button and
 * Menu walk control trees. Parallel tests are disabled because the environment variable and the
 * single thread are shared.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvora.Desktop.Tests;

/// <summary>Runs the app's windows on a UI thread of their own, with a fresh profile folder.</summary>
internal static class Ui
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = [];

    /// <summary>Mono's WinForms posts to the first UI thread it saw, so every test runs on one thread.</summary>
    static Ui()
    {
        // The loop never ends because the collection is never completed; as a background thread it
        // still lets the test process exit.
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal static void Run(Action<string> test)
    {
        var profile = Path.Combine(Path.GetTempPath(), "zenvora-ui-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profile);
        // MainWindow keeps its files under the local application data folder, which Mono takes from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            // The WinForms context is installed once on this thread, so awaited continuations in
            // the app are posted back to it.
            if (SynchronizationContext.Current is null) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The test receives the Zenvora/Desktop folder under the profile, where the app's
            // files end up.
            try { test(Path.Combine(profile, "Zenvora", "Desktop")); }
            catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
            finally
            {
                // OpenForms is copied first because disposing a form removes it from that
                // collection during iteration.
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                done.Set();
            }
        });
        done.Wait();
        // Cleanup errors are ignored so that a leftover file cannot replace the test's own result.
        try { Directory.Delete(profile, true); } catch (Exception) { }
        // ExceptionDispatchInfo rethrows on the calling thread with the original stack trace kept.
        failure?.Throw();
    }

    /// <summary>Pumps the UI thread until the condition holds.</summary>
    internal static void Until(Func<bool> condition, string what, int milliseconds = 8000)
    {
        // The condition is checked before the deadline, so one that already holds returns without
        // pumping.
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for: " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The condition never holds, so this pumps for about the given time and swallows the resulting
    /// timeout.
    /// </summary>
    internal static void Pump(int milliseconds = 200) { try { Until(() => false, "", milliseconds); } catch (TimeoutException) { } }

    /// <summary>Answers the next modal dialog that opens by handing it to the given action.</summary>
    internal static void Answer(Action<Form> answer)
    {
        // The forms open now are remembered, so a modal form already showing is not mistaken for
        // the new dialog.
        var known = Application.OpenForms.Cast<Form>().ToArray();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal && !known.Contains(form));
            if (dialog is null) return;
            // The timer is disposed before answering, so it answers once even if the action pumps
            // messages.
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    /// <summary>Answers the next save dialog with the given path, typed into its file name box.</summary>
    internal static void SaveAs(string path) => Answer(dialog =>
    {
        // The file name box is found by its prefilled text, the path's file name, and is then
        // replaced with the full path.
        Find<ComboBox>(dialog, box => box.Text == Path.GetFileName(path)).Text = path;
        Button(dialog, "Save").PerformClick();
    });

    /// <summary>
    /// Depth-first, with each child listed before its own descendants.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// First throws if nothing matches; with no predicate the first control of type T is taken.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control => All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);

    internal static Button Button(Control root, string text) => Find<Button>(root, button => button.Text == text);

    internal static MainWindow Start()
    {
        var window = new MainWindow();
        window.Show();
        // The timeout message carries the status as it read when the message was built.
        Until(() => Status(window) == "Çalışma alanın hazır", "the workspace is ready, not " + Status(window));
        return window;
    }

    internal static CoreWebView2 Page(MainWindow window) => Find<WebView2>(window).CoreWebView2!;

    internal static string Status(MainWindow window) => Find<StatusStrip>(window).Items[0].Text;

    internal static ToolStripMenuItem Menu(MainWindow window, params string[] path)
    {
        // The menu is the first tool strip that is not the status strip; its item "Uygulama" holds
        // the drop-down the path starts from.
        var items = ((ToolStripDropDownButton)Find<ToolStrip>(window, strip => strip is not StatusStrip).Items.Cast<ToolStripItem>().First(item => item.Text == "Uygulama")).DropDownItems;
        ToolStripMenuItem found = null!;
        // Each title selects a menu item at the current level, and the next title is looked up
        // among that item's children; with an empty path the null placeholder is returned.
        foreach (var title in path) { found = items.OfType<ToolStripMenuItem>().First(item => item.Text == title); items = found.DropDownItems; }
        return found;
    }
}
