/*
 * Shows the session's WebView2 downloads in a list window and lets the user pause, resume or
 * cancel the selected one, or open its folder. Track adds one row per download operation and
 * subscribes a single handler to that download's byte and state events. That handler and the
 * buttons both go through UpdateEntry, which rewrites the row's progress and status text. When the
 * changed row is the selected one, UpdateEntry also refreshes the buttons through UpdateSelection.
 * When the user closes the window it is only hidden, so tracking continues; Dispose sets a flag so
 * a real close goes through, and it detaches every handler.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace Zenvora.Desktop;

/// <summary>Oturuma ait indirme penceresi; geçmiş kalıcı olarak yazılmaz.</summary>
internal sealed class DownloadsWindow : Form
{
    /// <summary>
    /// Set only in Dispose, so that FormClosing stops turning a close into a hide once disposal has
    /// begun.
    /// </summary>
    private bool disposing;
    /// <summary>
    /// True if any tracked download is in progress, or is interrupted but can resume. If reading an
    /// operation's state throws, that entry counts as active, so an unreadable download is reported
    /// as running rather than finished.
    /// </summary>
    internal bool HasActiveDownloads => entries.Any(e => {
        try {
            var op = e.Operation;
            return op.State == CoreWebView2DownloadState.InProgress ||
                (op.State == CoreWebView2DownloadState.Interrupted && op.CanResume);
        } catch (Exception) {
            return true;
        }
    });
    /// <summary>
    /// Each row's Tag holds its DownloadEntry. Subitem 1 holds progress and subitem 2 holds status;
    /// UpdateEntry fills both.
    /// </summary>
    private readonly ListView list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// This text is the default hint, and UpdateSelection puts it back when nothing is selected.
    /// </summary>
    private readonly Label detail = new() { Dock = DockStyle.Bottom, Height = 44, ForeColor = Color.FromArgb(95, 108, 126), Text = "İndirdiğin dosyalar otomatik açılmaz. Kayıt yerini her indirmede sen seçersin.", AutoEllipsis = true, Padding = new(0, 9, 0, 0) };
    private readonly Button pause = new() { Text = "Duraklat", AutoSize = true, Enabled = false };
    private readonly Button cancel = new() { Text = "İptal et", AutoSize = true, Enabled = false };
    private readonly Button folder = new() { Text = "Klasörü aç", AutoSize = true, Enabled = false };
    /// <summary>
    /// Tracked downloads in the order they were added, kept in step with list.Items.
    /// </summary>
    private readonly List<DownloadEntry> entries = [];

    internal DownloadsWindow()
    {
        Text = "Üniversiten • İndirmeler";
        ClientSize = new Size(740, 410);
        MinimumSize = new Size(500, 320);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        Padding = new Padding(18);
        list.Columns.Add("Dosya", 310);
        list.Columns.Add("İlerleme", 160);
        list.Columns.Add("Durum", 175);
        var heading = new Label { Dock = DockStyle.Top, Height = 44, Text = "İndirmelerin", Font = new Font("Segoe UI", 17F, FontStyle.Bold) };
        FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(0, 5, 0, 0) };
        actions.Controls.AddRange([pause, cancel, folder]);
        Controls.Add(list);
        Controls.Add(detail);
        Controls.Add(actions);
        Controls.Add(heading);
        list.SelectedIndexChanged += (_, _) => UpdateSelection();
        pause.Click += (_, _) => PauseSelected();
        cancel.Click += (_, _) => CancelSelected();
        folder.Click += (_, _) => OpenSelectedFolder();
        // A close by the user only hides the window, so rows and event subscriptions are kept for
        // the next time it is shown. Other close reasons, and any close during disposal, go
        // through.
        FormClosing += (_, e) => { if (!disposing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }

    /// <summary>
    /// Adds a row for a download being saved to chosenPath and subscribes to its progress and state
    /// events.
    /// </summary>
    internal void Track(CoreWebView2DownloadOperation operation, string chosenPath)
    {
        const int maximumVisibleHistory = 100;
        // Before adding, removes the oldest entries that are neither in progress nor resumable
        // until fewer than 100 remain. If none qualify, the loop stops and the list grows past
        // 100. Example: with 100 entries where the first is finished, it is unsubscribed and
        // removed, leaving 99, and the new entry brings the count back to 100.
        while (entries.Count >= maximumVisibleHistory) {
            var completed = entries.FirstOrDefault(e => e.Operation.State != CoreWebView2DownloadState.InProgress && !e.Operation.CanResume);
            if (completed == null) break;
            Unsubscribe(completed); list.Items.Remove(completed.Row); entries.Remove(completed);
        }
        var row = new ListViewItem(Path.GetFileName(chosenPath)); row.SubItems.Add(""); row.SubItems.Add("");
        // The entry is declared before the handler so the lambda can capture it. The same handler
        // instance is stored in the entry so that Unsubscribe can remove it later.
        DownloadEntry? entry = null;
        EventHandler<object?> handler = (_, _) => {
            if (entry == null || IsDisposed) return;
            UpdateEntry(entry);
        };
        entry = new DownloadEntry { Operation = operation, Path = chosenPath, Row = row, UpdateHandler = handler };
        row.Tag = entry; entries.Add(entry); list.Items.Add(row);
        operation.BytesReceivedChanged += handler; operation.StateChanged += handler;
        // Fills the row at once instead of waiting for the first event.
        UpdateEntry(entry);
    }

    /// <summary>
    /// Formats a byte count: 2048 gives 2 KB, 1,572,864 gives about 1.5 MB, and a negative value
    /// shows as 0 B.
    /// </summary>
    private static string SizeLabel(long bytes)
    {
        const long megabyte = 1024L * 1024;
        if (bytes >= megabyte) return $"{bytes / (double)megabyte:0.0} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0} KB";
        return $"{Math.Max(0, bytes)} B";
    }

    private void UpdateEntry(DownloadEntry entry)
    {
        try {
            var op = entry.Operation;
            // An unknown total is treated as 0, so only the received size is shown, without a
            // percentage. Example: 512 KB received of 2 MB gives 25% · 512 KB. Math.Min caps the
            // percentage at 100 if more arrives than announced.
            var total = op.TotalBytesToReceive ?? 0;
            var received = op.BytesReceived;
            entry.Row.SubItems[1].Text = total > 0 ? $"{Math.Min(100d, received * 100d / total):0}% · {SizeLabel(received)}" : SizeLabel(received);
            // For states other than in progress or completed, the checks run in order: user cancel
            // first, then this window's Paused flag, then whether the download can resume. A pause
            // made here therefore shows as paused rather than as a resumable interruption.
            entry.Row.SubItems[2].Text = op.State switch {
                CoreWebView2DownloadState.InProgress => "İndiriliyor",
                CoreWebView2DownloadState.Completed => "Tamamlandı",
                _ when op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled => "İptal edildi",
                _ when entry.Paused => "Duraklatıldı",
                _ when op.CanResume => "Kesildi · devam edebilir",
                _ => "İndirme tamamlanamadı"
            };
            // Refreshes the buttons only when this row is the selected one, so the pause button's
            // label follows state changes.
            if (list.SelectedItems.Count > 0 && ReferenceEquals(list.SelectedItems[0], entry.Row)) UpdateSelection();
        } catch (Exception) {
            // If the operation can no longer be read, the row shows a status-unreadable text
            // instead of letting the exception escape the event handler.
            entry.Row.SubItems[2].Text = "Durum okunamıyor";
        }
    }

    /// <summary>
    /// Null unless exactly one row is selected; every button action starts from this.
    /// </summary>
    private DownloadEntry? Selected => list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as DownloadEntry : null;
    private void UpdateSelection()
    {
        var entry = Selected;
        try {
            // Pause and cancel are enabled for running or resumable downloads. The pause button
            // reads as resume whenever the selected download is not running.
            pause.Enabled = entry is { Operation.State: CoreWebView2DownloadState.InProgress } or { Operation.CanResume: true };
            pause.Text = entry is { Operation.State: CoreWebView2DownloadState.InProgress } ? "Duraklat" : "Devam et";
            cancel.Enabled = entry is { Operation.State: CoreWebView2DownloadState.InProgress } or { Operation.CanResume: true };
            // The folder button depends on the directory existing at this moment;
            // OpenSelectedFolder checks again when it is clicked.
            folder.Enabled = entry != null && Directory.Exists(Path.GetDirectoryName(entry.Path));
            detail.Text = entry?.Path ?? "İndirdiğin dosyalar otomatik açılmaz. Kayıt yerini her indirmede sen seçersin.";
        } catch (Exception) {
            pause.Enabled = cancel.Enabled = folder.Enabled = false;
        }
    }

    private void PauseSelected()
    {
        var entry = Selected;
        if (entry == null) return;
        try {
            if (entry.Operation.State == CoreWebView2DownloadState.InProgress) {
                // Paused is set before calling Pause so the status text can tell a pause made here
                // apart from other interruptions.
                entry.Paused = true;
                entry.Operation.Pause();
            } else if (entry.Operation.CanResume) {
                entry.Paused = false;
                entry.Operation.Resume();
            }
            UpdateEntry(entry);
        } catch (Exception) {
            detail.Text = "İndirme durumu değiştirilemedi. Biraz sonra tekrar deneyebilirsin.";
        }
    }

    private void CancelSelected()
    {
        var entry = Selected;
        if (entry == null) return;
        try {
            // Clears the pause flag before cancelling so it does not carry over to the cancelled
            // download.
            entry.Paused = false;
            entry.Operation.Cancel();
            UpdateEntry(entry);
        } catch (Exception) {
            detail.Text = "İndirme iptal edilemedi. Biraz sonra tekrar deneyebilirsin.";
        }
    }

    private void OpenSelectedFolder()
    {
        var entry = Selected;
        if (entry == null) return;
        try {
            // Resolves the full path first so a relative saved path still yields a directory. A
            // blank or missing directory shows a message instead of launching anything.
            var directory = Path.GetDirectoryName(Path.GetFullPath(entry.Path));
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) {
                detail.Text = "Kayıt klasörü bulunamadı.";
                return;
            }
            // Passes the directory through ArgumentList without the shell, so it reaches
            // explorer.exe as one argument even when it contains spaces.
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { directory } });
        } catch (Exception) {
            detail.Text = "Klasör açılamadı. Kayıt yolunu Dosya Gezgini’nde kullanabilirsin.";
        }
    }

    /// <summary>
    /// Removes the handler instance stored by Track from both events.
    /// </summary>
    private static void Unsubscribe(DownloadEntry entry)
    {
        entry.Operation.BytesReceivedChanged -= entry.UpdateHandler;
        entry.Operation.StateChanged -= entry.UpdateHandler;
    }

    /// <summary>
    /// Sets the flag before base disposal so the FormClosing handler lets the close go through. It
    /// then detaches handlers so download events no longer call into this form.
    /// </summary>
    protected override void Dispose(bool isDisposing)
    {
        if (isDisposing) {
            disposing = true;
            foreach (var entry in entries) Unsubscribe(entry);
            entries.Clear();
        }
        base.Dispose(isDisposing);
    }

    /// <summary>
    /// Per-download state: the operation, its save path, its list row, the handler to detach, and
    /// whether a pause was made from this window.
    /// </summary>
    private sealed class DownloadEntry
    {
        internal required CoreWebView2DownloadOperation Operation;
        internal required string Path;
        internal required ListViewItem Row;
        internal required EventHandler<object?> UpdateHandler;
        internal bool Paused;
    }
}
