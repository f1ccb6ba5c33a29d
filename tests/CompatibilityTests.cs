/*
 * Pins the Windows gate: build 19043 passes when the flag is true, while build 19042, or a false
 * flag even at 19045, fails.
 */
using Xunit;

public sealed class CompatibilityTests
{
    [Fact]
    public void WindowsGateNeeds64BitBuild19043OrNewer()
    {
        Assert.True(WindowsCompatibility.Supported(true, 19043));
        Assert.False(WindowsCompatibility.Supported(true, 19042));
        Assert.False(WindowsCompatibility.Supported(false, 19045));
    }
}
