/*
 * Hosts a side panel with a focus countdown and quick notes, both kept in a DesktopWorkspaceStore
 * opened on the given profile directory. Note edits restart a short debounce timer, and its tick
 * calls FlushPendingNotes, which writes the title and body into the store, saves, and renames the
 * matching list entry. A 250 ms repaint timer polls the FocusTimerModel through RenderTimer, which
 * raises TimerStatusChanged only when the visible state changes. The loadingFields and
 * selectingNotes flags stop the edit and selection handlers from reacting to changes the panel
 * makes itself. The constructor builds both tabs before loading notes, so the fields exist when
 * the first selection is applied.
 */
using System.Text;

namespace Zenvora.Desktop;

/// <summary>
/// Native, locally persisted study aids: focus timer and quick study notes.
/// Desktop profiles intentionally keep these private; they are not synchronized
/// with the website account.
/// </summary>
internal sealed class StudyToolsPanel : Panel
{
    public event EventHandler? CloseRequested;
    /// <summary>
    /// TimerStatusChanged is raised from RenderTimer only when state, displayed second or cycle
    /// differ from the last published value.
    /// </summary>
    public event EventHandler<FocusTimerStatusEventArgs>? TimerStatusChanged;
    public event EventHandler? TimerCompleted;

    /// <summary>
    /// Each read takes a new snapshot from the timer model instead of returning cached state.
    /// </summary>
    public FocusTimerStatusEventArgs TimerStatus => timer.Snapshot();
    /// <summary>
    /// Also true while the debounce timer is still running, because those keystrokes have not
    /// reached the store yet.
    /// </summary>
    public bool HasUnsavedNotes => store.IsDirty || saveDelay.Enabled;

    private static readonly Color Ink = Color.FromArgb(29, 40, 57);
    private static readonly Color Muted = Color.FromArgb(94, 108, 129);
    private static readonly Color Accent = Color.FromArgb(43, 75, 124);

    private readonly DesktopWorkspaceStore store;
    private readonly FocusTimerModel timer = new();
    /// <summary>
    /// RenderTimer reads the model on each tick; four refreshes per second keep the whole-second
    /// display close to the real remaining time.
    /// </summary>
    private readonly System.Windows.Forms.Timer repaint = new() { Interval = 250 };
    /// <summary>
    /// Debounce: each edit restarts this timer, so a save happens 650 ms after the last keystroke
    /// rather than once per key.
    /// </summary>
    private readonly System.Windows.Forms.Timer saveDelay = new() { Interval = 650 };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill, Padding = new Point(14, 8) };
    private readonly TabPage timerPage = new("Odak süresi");
    private readonly TabPage notesPage = new("Hızlı notlar");

    private readonly Label time = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 32, FontStyle.Bold), ForeColor = Ink };
    private readonly Label timerHint = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Muted };
    private readonly Label focusStats = new() { Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Progress uses a 0–1000 scale, giving per-mille resolution for long sessions.
    /// </summary>
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000 };
    private readonly NumericUpDown minutes = new() { Minimum = 1, Maximum = 180, Value = 25, Width = 68, Font = new Font("Segoe UI", 11) };
    private readonly Button start = ActionButton("Başlat");
    private readonly Button pause = ActionButton("Duraklat");
    private readonly Button reset = ActionButton("Sıfırla");
    private readonly Button preset25 = ActionButton("25 dk");
    private readonly Button preset50 = ActionButton("50 dk");

    private readonly ListBox noteList = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10), HorizontalScrollbar = false };
    private readonly TextBox search = new() { Dock = DockStyle.Fill, PlaceholderText = "Notlarında ara…", MaxLength = 120 };
    private readonly TextBox title = new() { Dock = DockStyle.Fill, PlaceholderText = "Not başlığı", MaxLength = 120 };
    private readonly TextBox body = new() { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, MaxLength = 20000, PlaceholderText = "Aklındaki kısa notları burada tut…" };
    private readonly Label characters = new() { Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleRight };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(14, 8, 14, 8), ForeColor = Muted };
    private readonly Button add = ActionButton("Yeni not");
    private readonly Button delete = ActionButton("Sil");
    private readonly Button undo = ActionButton("Geri al");
    private readonly Button export = ActionButton("Dışa aktar");
    private readonly Button save = ActionButton("Kaydet");

    /// <summary>
    /// Id of the note whose contents are currently in the title and body boxes; null when nothing
    /// is selected.
    /// </summary>
    private string? currentNoteId;
    /// <summary>
    /// Set while fields are filled from the store, so EditedNote does not treat that as a user
    /// edit.
    /// </summary>
    private bool loadingFields;
    /// <summary>
    /// Set while the list is rebuilt or an item is replaced, so SelectedIndexChanged does not flush
    /// and reload mid-update.
    /// </summary>
    private bool selectingNotes;
    private bool disposed;
    /// <summary>
    /// ListBox shows ToString, so the item displays the title while still carrying the note Id for
    /// lookups.
    /// </summary>
    private sealed record NoteItem(string Id, string Title)
    {
        public override string ToString() => Title;
    }

    public StudyToolsPanel(string profileDirectory)
    {
        // The store is created first because the status text, button states and initial note list
        // all read from it.
        store = new DesktopWorkspaceStore(profileDirectory);
        Dock = DockStyle.Right;
        Width = 360;
        MinimumSize = new Size(300, 420);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);
        ForeColor = Ink;
        Padding = new Padding(1, 0, 0, 0);

        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(14, 8, 12, 8),
            ColumnCount = 2,
            RowCount = 2,
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        header.Controls.Add(new Label { Text = "Çalışma araçların", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 12, FontStyle.Bold) }, 0, 0);
        header.Controls.Add(new Label { Text = "Bu cihazda saklanır · Çevrimdışı çalışır", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8.5F), ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        var close = ActionButton("Kapat");
        close.AccessibleName = "Çalışma araçlarını kapat";
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        header.Controls.Add(close, 1, 0);
        header.SetRowSpan(close, 2);
        close.Anchor = AnchorStyles.Right;

        timerPage.BackColor = notesPage.BackColor = Color.White;
        timerPage.Padding = notesPage.Padding = new Padding(12);
        tabs.TabPages.AddRange(new[] { timerPage, notesPage });
        BuildTimer();
        BuildNotes();

        // Dock layout is applied from the last added control backwards, so the header takes the
        // top, status the bottom, and the tabs fill what remains.
        Controls.Add(tabs);
        Controls.Add(status);
        Controls.Add(header);
        // A load error from the store replaces the default status text.
        status.Text = store.LoadError ?? "Yerel araçlar site hesabına senkronize edilmez.";
        if (!store.CanWrite) status.ForeColor = Color.FromArgb(158, 47, 47);

        timer.Completed += OnTimerCompleted;
        repaint.Tick += (_, _) => RenderTimer();
        repaint.Start();
        // The tick stops the timer before flushing so one burst of typing produces exactly one
        // save.
        saveDelay.Tick += (_, _) =>
        {
            saveDelay.Stop();
            FlushPendingNotes();
        };
        // The first refresh selects the first note, if any, and LoadSelectedNote then fills the
        // editors from that selection.
        RefreshNotes();
        LoadSelectedNote();
        RenderTimer();
    }

    private static Button ActionButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(9, 5, 9, 5),
        Margin = new Padding(0, 3, 6, 3),
        FlatStyle = FlatStyle.System,
        UseVisualStyleBackColor = true,
    };

    private static Label Caption(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = Muted, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };

    private void BuildTimer()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 9 };
        // Nine fixed heights, one per row that BuildTimer fills below.
        foreach (var height in new[] { 46F, 58F, 42F, 102F, 40F, 20F, 58F, 58F, 84F })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.Controls.Add(Caption("Tek bir işe odaklan. Süren dolunca burada sessizce haber veririz."), 0, 0);

        var presets = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        presets.Controls.AddRange([preset25, preset50]);
        preset25.Click += (_, _) => ConfigureTimer(25);
        preset50.Click += (_, _) => ConfigureTimer(50);
        layout.Controls.Add(presets, 0, 1);

        var custom = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        custom.Controls.Add(new Label { Text = "Özel süre", AutoSize = true, Padding = new Padding(0, 4, 8, 0) });
        custom.Controls.Add(minutes);
        custom.Controls.Add(new Label { Text = "dakika", AutoSize = true, Padding = new Padding(5, 4, 0, 0) });
        layout.Controls.Add(custom, 0, 2);
        // Only a Ready or Completed timer is reconfigured; a running or paused session keeps its
        // length.
        minutes.ValueChanged += (_, _) => { if (timer.State is FocusTimerState.Ready or FocusTimerState.Completed) { timer.Configure((int)minutes.Value); RenderTimer(); } };
        layout.Controls.Add(time, 0, 3);
        layout.Controls.Add(timerHint, 0, 4);
        layout.Controls.Add(progress, 0, 5);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        buttons.Controls.AddRange([start, pause, reset]);
        layout.Controls.Add(buttons, 0, 6);
        start.Click += (_, _) => { timer.Start(); RenderTimer(); };
        pause.Click += (_, _) => { timer.Pause(); RenderTimer(); };
        reset.Click += (_, _) =>
        {
            // Confirmation is asked only for a Running or Paused session, with No as the default;
            // a Ready or Completed timer resets at once.
            if (timer.State is FocusTimerState.Running or FocusTimerState.Paused &&
                MessageBox.Show(FindForm(), "Devam eden odak süren sıfırlansın mı?", "Odak süresi", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            timer.Reset();
            RenderTimer();
        };
        layout.Controls.Add(focusStats, 0, 7);
        layout.Controls.Add(Caption("Pencereyi küçültsen de süre devam eder. Uygulamayı kapatınca durur. Sesli alarm ve sistem bildirimi gönderilmez."), 0, 8);

        timerPage.AutoScroll = true;
        timerPage.Controls.Add(layout);
    }

    private void BuildNotes()
    {
        notesPage.AutoScroll = true;
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 520, MinimumSize = new Size(0, 520), ColumnCount = 1, RowCount = 8 };
        // The layout grows with the page but never below 520 pixels, so the page's AutoScroll
        // shows a scrollbar on short windows.
        notesPage.SizeChanged += (_, _) => layout.Height = Math.Max(520, notesPage.ClientSize.Height - notesPage.Padding.Vertical);
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 140F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        layout.Controls.Add(search, 0, 0);
        layout.Controls.Add(noteList, 0, 1);
        layout.Controls.Add(title, 0, 2);
        layout.Controls.Add(body, 0, 3);
        layout.Controls.Add(characters, 0, 4);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        actions.Controls.AddRange([add, delete, undo]);
        layout.Controls.Add(actions, 0, 5);
        var files = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        files.Controls.AddRange([save, export]);
        layout.Controls.Add(files, 0, 6);
        layout.Controls.Add(Caption("Notların sadece bu Windows profilinde tutulur."), 0, 7);
        notesPage.Controls.Add(layout);

        // Changing selection saves the note being left before the new one is loaded into the
        // fields.
        noteList.SelectedIndexChanged += (_, _) => { if (selectingNotes) return; FlushPendingNotes(); LoadSelectedNote(); };
        // After a new search the current note stays selected if it still matches; otherwise the
        // first match is chosen.
        search.TextChanged += (_, _) => { FlushPendingNotes(); RefreshNotes(currentNoteId); LoadSelectedNote(); };
        title.TextChanged += EditedNote;
        body.TextChanged += EditedNote;
        add.Click += (_, _) =>
        {
            // If pending edits cannot be saved, no new note is created, so the unsaved text stays
            // in the editors.
            if (!FlushPendingNotes()) return;
            try
            {
                var note = store.CreateNote();
                // Clearing the search runs its own refresh; the explicit RefreshNotes afterwards
                // selects the new note in the full list.
                ReportSave(); search.Text = ""; RefreshNotes(note.Id); LoadSelectedNote(); title.Focus(); title.SelectAll();
            }
            catch (InvalidOperationException exception) { Report(exception.Message, false); }
        };
        delete.Click += (_, _) =>
        {
            // Deleting needs a selected note and a successful flush of its pending edits.
            if (currentNoteId is null || !FlushPendingNotes()) return;
            if (MessageBox.Show(FindForm(), "Bu cihazdaki seçili not silinsin mi? Son silmeyi Geri al ile geri getirebilirsin.", "Notu sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            store.DeleteNote(currentNoteId); ReportSave(); RefreshNotes(); LoadSelectedNote();
        };
        undo.Click += (_, _) =>
        {
            if (!FlushPendingNotes()) return;
            // A null result means there is no deleted note to restore.
            var note = store.UndoDelete(); if (note is null) return;
            ReportSave(); search.Text = ""; RefreshNotes(note.Id); LoadSelectedNote();
        };
        save.Click += (_, _) => FlushPendingNotes();
        export.Click += (_, _) => ExportNotes();
    }

    private void EditedNote(object? sender, EventArgs args)
    {
        // The counter updates even while fields load, so it also reflects notes opened from the
        // list.
        characters.Text = $"{body.TextLength:N0} / {20000:N0}";
        // No save is scheduled for programmatic loads, when no note is open, or when the store is
        // read-only.
        if (loadingFields || currentNoteId is null || !store.CanWrite) return;
        saveDelay.Stop();
        saveDelay.Start();
        Report("Kaydediliyor…", true);
    }

    private void RefreshNotes(string? selectedId = null)
    {
        selectingNotes = true;
        try
        {
            var query = search.Text.Trim();
            noteList.Items.Clear();
            // Most recently updated notes come first; the filter matches the trimmed query
            // anywhere in the title or body, ignoring case.
            foreach (var note in store.Notes.OrderByDescending(note => note.UpdatedAt))
            {
                if (query.Length == 0 || note.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || note.Body.Contains(query, StringComparison.OrdinalIgnoreCase))
                    noteList.Items.Add(new NoteItem(note.Id, note.Title));
            }
            var selected = -1;
            for (var index = 0; index < noteList.Items.Count; index++)
                if (((NoteItem)noteList.Items[index]).Id == selectedId) { selected = index; break; }
            // Falls back to the first item when the requested Id is missing, e.g. a filter leaving
            // three notes without the old one selects index 0; with no items the selection is -1.
            noteList.SelectedIndex = selected >= 0 ? selected : noteList.Items.Count > 0 ? 0 : -1;
            // New notes are blocked at 200 notes or when the store cannot write.
            add.Enabled = store.CanWrite && store.Notes.Count < 200;
            undo.Enabled = store.CanUndoDelete;
            export.Enabled = store.Notes.Count > 0;
        }
        finally { selectingNotes = false; }
    }

    private void LoadSelectedNote()
    {
        // With no selection the Id is null, no note is found, and the fields are cleared and
        // disabled.
        var id = (noteList.SelectedItem as NoteItem)?.Id;
        var note = store.Notes.FirstOrDefault(note => note.Id == id);
        loadingFields = true;
        try
        {
            currentNoteId = note?.Id;
            title.Text = note?.Title ?? "";
            body.Text = note?.Body ?? "";
            title.Enabled = body.Enabled = note is not null && store.CanWrite;
            delete.Enabled = note is not null && store.CanWrite;
            save.Enabled = store.CanWrite;
        }
        finally { loadingFields = false; }
    }

    /// <summary>
    /// Returns false if the store rejects the update or the save fails, letting callers stop an
    /// action that would lose edits.
    /// </summary>
    public bool FlushPendingNotes()
    {
        saveDelay.Stop();
        try
        {
            if (currentNoteId is not null && store.CanWrite) store.UpdateNote(currentNoteId, title.Text, body.Text);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            Report(exception.Message, false);
            return false;
        }
        // The store is saved even when no note is open, and its message is shown in the status
        // line.
        var saved = store.Save();
        Report(saved.Message, saved.Success);
        if (saved.Success && currentNoteId is not null)
        {
            selectingNotes = true;
            try
            {
                for (var index = 0; index < noteList.Items.Count; index++)
                    if (((NoteItem)noteList.Items[index]).Id == currentNoteId)
                    {
                        // The entry is replaced in place so order and selection stay put; a blank
                        // title is shown with the untitled-note label.
                        noteList.Items[index] = new NoteItem(currentNoteId, title.Text.Trim().Length == 0 ? "Başlıksız not" : title.Text.Trim());
                        break;
                    }
            }
            finally { selectingNotes = false; }
        }
        return saved.Success;
    }

    private bool ReportSave()
    {
        var saved = store.Save();
        Report(saved.Message, saved.Success);
        return saved.Success;
    }

    private void Report(string text, bool success)
    {
        status.Text = text;
        status.ForeColor = success ? Muted : Color.FromArgb(158, 47, 47);
    }

    private void ExportNotes()
    {
        FlushPendingNotes();
        using var dialog = new SaveFileDialog
        {
            Title = "Bu cihazdaki hızlı notları dışa aktar",
            Filter = "Markdown (*.md)|*.md|Metin (*.txt)|*.txt",
            FileName = "zenvora-notlar-" + DateTime.Now.ToString("yyyy-MM-dd"),
            AddExtension = true,
            DefaultExt = "md",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // FilterIndex is 1-based, so true means the Markdown filter was picked; the file is
        // written as UTF-8 without a byte-order mark.
        try { File.WriteAllText(dialog.FileName, store.ExportNotes(dialog.FilterIndex == 1), new UTF8Encoding(false)); Report("Notların seçtiğin dosyaya aktarıldı.", true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { Report("Dosya yazılamadı. Farklı bir konum seçerek tekrar deneyebilirsin.", false); }
    }

    private void ConfigureTimer(int value)
    {
        // The spinner is set only when the model accepts the length; its ValueChanged handler then
        // reconfigures with the same value.
        if (timer.Configure(value)) minutes.Value = value;
        RenderTimer();
    }

    private void RenderTimer()
    {
        var snapshot = timer.Snapshot();
        // Rounding up keeps the final fraction visible: 1499.2 seconds left shows 25:00, and 0.3
        // seconds shows 00:01.
        var displayedSeconds = (int)Math.Ceiling(snapshot.Remaining.TotalSeconds);
        // Minutes are not capped at 59, so a 180-minute session starts as 180:00.
        time.Text = $"{displayedSeconds / 60:00}:{displayedSeconds % 60:00}";
        timerHint.Text = snapshot.State switch
        {
            FocusTimerState.Running => "Odak süren devam ediyor",
            FocusTimerState.Paused => "Hazır olduğunda kaldığın yerden devam et",
            FocusTimerState.Completed => "Süren tamamlandı. Küçük bir mola verebilirsin.",
            _ => "Hazır olduğunda başlat",
        };
        // Elapsed fraction in per-mille: 1500 seconds total with 375 left gives (1 - 0.25) * 1000
        // = 750.
        progress.Value = Math.Clamp((int)((1 - snapshot.Remaining.TotalSeconds / snapshot.Total.TotalSeconds) * 1000), 0, 1000);
        start.Enabled = snapshot.State != FocusTimerState.Running;
        start.Text = snapshot.State == FocusTimerState.Paused ? "Devam et" : snapshot.State == FocusTimerState.Completed ? "Yeni tur" : "Başlat";
        pause.Enabled = snapshot.State == FocusTimerState.Running;
        // Presets and the custom length are locked while a session is running or paused.
        preset25.Enabled = preset50.Enabled = minutes.Enabled = snapshot.State is FocusTimerState.Ready or FocusTimerState.Completed;
        focusStats.Text = $"Bugün tamamlanan odak: {store.CompletedMinutes(DateOnly.FromDateTime(DateTime.Now))} dk\nBu cihazdaki son {store.FocusSessions.Count} tamamlanan tur";
        // published starts null, so the first render always raises the event; after that, the four
        // ticks inside one second share a value and raise it once.
        var event_ = (snapshot.State, displayedSeconds, snapshot.Cycle);
        if (published == event_) return;
        published = event_;
        TimerStatusChanged?.Invoke(this, snapshot);
    }

    private void OnTimerCompleted(object? sender, EventArgs args)
    {
        // Notes are flushed first so the save that records the session also covers any pending
        // edits.
        FlushPendingNotes();
        // The session is recorded with the configured length in whole minutes, and only when the
        // store can write.
        if (store.CanWrite) { store.RecordFocusSession((int)timer.Total.TotalMinutes); ReportSave(); }
        TimerCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void ShowNotes()
    {
        Visible = true;
        BringToFront();
        tabs.SelectedTab = notesPage;
        // Focus goes to the body when a note is open, otherwise to the button that creates one.
        if (currentNoteId is not null) body.Focus();
        else add.Focus();
    }

    public void ShowTimer()
    {
        Visible = true;
        BringToFront();
        tabs.SelectedTab = timerPage;
        start.Focus();
        RenderTimer();
    }

    /// <summary>
    /// Last (state, displayed seconds, cycle) sent through TimerStatusChanged.
    /// </summary>
    private (FocusTimerState, int, int)? published;

    protected override void Dispose(bool disposing)
    {
        // The flag makes teardown run once even if Dispose is called again.
        if (disposing && !disposed)
        {
            disposed = true;
            // Both timers stop first so no tick can render or save while the panel is being torn
            // down.
            repaint.Stop();
            saveDelay.Stop();
            // Update runs while OnTimerCompleted is still attached, so any completion it raises is
            // handled before the handler is removed.
            timer.Update();
            FlushPendingNotes();
            timer.Completed -= OnTimerCompleted;
            timer.Pause();
            repaint.Dispose();
            saveDelay.Dispose();
        }
        base.Dispose(disposing);
    }

    private void CloseButton_Click(object? sender, EventArgs args) => CloseRequested?.Invoke(this, EventArgs.Empty);
    private void Repaint_Tick(object? sender, EventArgs args) => RenderTimer();
    /// <summary>
    /// Same stop-then-flush order as the debounce handler wired in the constructor.
    /// </summary>
    private void SaveDelay_Tick(object? sender, EventArgs args)
    {
        saveDelay.Stop();
        FlushPendingNotes();
    }
}
