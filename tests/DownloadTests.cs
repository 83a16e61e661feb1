/*
 * Drives a download end to end with the WebView2 stub, which fetches real bytes from a local
 * SignInSite serving files out of the test profile. Ui.SaveAs supplies the path the next download
 * is saved to. The downloads window then pauses, resumes and cancels them.
 */
using Zenvora.Stubs;
using Xunit;

namespace Zenvora.Desktop.Tests;

public class DownloadTests
{
    [Fact]
    public void DownloadFromATrustedPageIsSavedAndTrackedWithPauseAndCancel() => Ui.Run(profile =>
    {
        var files = Path.Combine(profile, "site");
        Directory.CreateDirectory(files);
        // The bytes cycle through 0 to 255, so the content comparison later would catch reordered
        // or dropped chunks. 300000 bytes / 1024 ≈ 292.97 and shows as "293 KB".
        File.WriteAllBytes(Path.Combine(files, "ders.pdf"), Enumerable.Range(0, 300000).Select(value => (byte)value).ToArray());
        File.WriteAllBytes(Path.Combine(files, "ozet.pdf"), new byte[50000]);
        using var site = new SignInSite(TimeSpan.FromMinutes(1), files: files);
        using var window = Ui.Start();
        var page = Ui.Page(window);
        var target = Path.Combine(profile, "ders.pdf");
        Ui.SaveAs(target);
        // StartDownload returns once DownloadStarting has run and any deferral is done. The bytes
        // keep arriving afterwards.
        var operation = page.StartDownload(site.Origin + "/dosyalar/ders.pdf").Result;
        Assert.Equal("İndirme başladı · Uygulama menüsünden takip edebilirsin.", Ui.Status(window));
        window.RunShellAction("downloads");
        var downloads = Application.OpenForms.OfType<DownloadsWindow>().Single();
        var list = Ui.Find<ListView>(downloads);
        list.Items[0].Selected = true;
        Ui.Button(downloads, "Duraklat").PerformClick();
        Assert.Equal("Duraklatıldı", list.Items[0].SubItems[2].Text);
        string? question = null;
        // The answer is registered before Close because closing with a download in progress shows
        // a modal question. "No" keeps the window open.
        Ui.Answer(dialog => { question = dialog.Text; dialog.DialogResult = DialogResult.No; });
        window.Close();
        Assert.Equal("İndirmeler sürüyor", question);
        Assert.False(window.IsDisposed);
        Ui.Button(downloads, "Devam et").PerformClick();
        Ui.Until(() => list.Items[0].SubItems[2].Text == "Tamamlandı", "the finished download");
        Assert.Equal(File.ReadAllBytes(Path.Combine(files, "ders.pdf")), File.ReadAllBytes(target));
        Assert.Equal("100% · 293 KB", list.Items[0].SubItems[1].Text);

        Ui.SaveAs(Path.Combine(profile, "ozet.pdf"));
        page.StartDownload(site.Origin + "/dosyalar/ozet.pdf").Wait();
        list.Items[1].Selected = true;
        Ui.Button(downloads, "İptal et").PerformClick();
        Ui.Until(() => list.Items[1].SubItems[2].Text == "İptal edildi", "the canceled download");
        // A canceled download deletes its partial file, so the target must not exist.
        Assert.False(File.Exists(Path.Combine(profile, "ozet.pdf")));
    });
}
