/*
 * Runs the app's three built-in self-check routines as xUnit facts, so that their failures fail
 * the test run.
 */
using Xunit;

namespace Zenvora.Desktop.Tests;

public class SelfCheckTests
{
    [Fact]
    public void ShellSelfCheckPasses() => DesktopShellTests.Run();

    [Fact]
    public void WorkspaceSelfCheckPasses() => DesktopWorkspaceTests.Run();

    [Fact]
    public void AppProtocolSelfCheckPasses() => DesktopAppProtocolTests.Run();
}
