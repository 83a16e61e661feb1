using Microsoft.Web.WebView2.Core;

namespace Zenvora.Desktop;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
    }

    /// <summary>True when an installed browser runtime reports its version; none, or a failed query, is false.</summary>
    internal static bool RuntimeAvailable()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }
}
