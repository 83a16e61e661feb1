using System.Text.Json;
using Xunit;

namespace Zenvora.Desktop.Tests;

public class ShellTests
{
    [Fact]
    public void StartRestoresPlacementZoomAndLastRoute() => Ui.Run(profile =>
    {
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, "window.json"), "{\"zoom\":1.2,\"route\":\"/topluluk\",\"maximized\":false,\"bounds\":{\"x\":40,\"y\":30,\"width\":1000,\"height\":700}}");
        using var window = Ui.Start();
        Assert.Equal("https://zenvora.com/topluluk", Ui.Page(window).Source);
        Assert.Equal(new Rectangle(40, 30, 1000, 700), window.Bounds);
        Assert.Equal("120%", Ui.Find<StatusStrip>(window).Items[2].Text);
    });
}
