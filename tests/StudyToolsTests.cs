/*
 * Exercises StudyToolsPanel on the shared UI thread from Ui.Run, each test under its own fresh
 * profile folder. Panel hosts a panel in a shown form and switches it to notes. One test types a
 * note, waits for workspace.json to contain it, then disposes the form and builds a new panel on
 * the same profile, so the note can only come back from the file. The other checks that deletion
 * obeys the confirmation dialog and that undo restores the note.
 */
using Xunit;

namespace Zenvora.Desktop.Tests;

public class StudyToolsTests
{
    static StudyToolsPanel Panel(string profile)
    {
        var form = new Form { ClientSize = new Size(400, 700) };
        var panel = new StudyToolsPanel(profile) { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        form.Show();
        panel.ShowNotes();
        return panel;
    }

    [Fact]
    public void TypedNoteIsAutoSavedAndListedAgain() => Ui.Run(profile =>
    {
        var panel = Panel(profile);
        Ui.Button(panel, "Yeni not").PerformClick();
        Ui.Find<TextBox>(panel, box => !box.Multiline && box.PlaceholderText == "Not başlığı").Text = "Ünite 3";
        Ui.Find<TextBox>(panel, box => box.Multiline).Text = "Arz ve talep";
        var file = Path.Combine(profile, "workspace.json");
        // Until pumps messages, so the panel's auto-save can run while the test waits, for up to
        // the default 8 seconds.
        Ui.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("Arz ve talep"), "the auto-save");
        panel.FindForm()!.Dispose();
        var again = Panel(profile);
        Assert.Equal("Ünite 3", Ui.Find<ListBox>(again).Items[0].ToString());
        Assert.Equal("Arz ve talep", Ui.Find<TextBox>(again, box => box.Multiline).Text);
    });

    [Fact]
    public void DeleteAsksFirstAndUndoBringsTheNoteBack() => Ui.Run(profile =>
    {
        var panel = Panel(profile);
        Ui.Button(panel, "Yeni not").PerformClick();
        var list = Ui.Find<ListBox>(panel);
        // The answer must be armed before the click: the dialog is modal, so PerformClick returns
        // only after it closes.
        Ui.Answer(dialog => dialog.DialogResult = DialogResult.No);
        Ui.Button(panel, "Sil").PerformClick();
        Assert.Single(list.Items);
        Ui.Answer(dialog => dialog.DialogResult = DialogResult.Yes);
        Ui.Button(panel, "Sil").PerformClick();
        Assert.Empty(list.Items);
        Ui.Button(panel, "Geri al").PerformClick();
        // No title was typed, so the restored note still carries the default title.
        Assert.Equal("Başlıksız not", list.Items[0].ToString());
    });
}
