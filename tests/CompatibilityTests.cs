using Xunit;

public sealed class CompatibilityTests
{
    [Fact]
    public void WindowsGateNeeds64BitBuild19043OrNewer()
    {
        Assert.True(WindowsCompatibilityV181.Supported(true, 19043));
        Assert.False(WindowsCompatibilityV181.Supported(true, 19042));
        Assert.False(WindowsCompatibilityV181.Supported(false, 19045));
    }
}
