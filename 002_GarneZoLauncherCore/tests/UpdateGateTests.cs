namespace GarneZo.Launcher.Core.Tests;

public class UpdateGateTests
{
    [Fact]
    public void Offline_and_failed_retry_by_themselves()
    {
        Assert.True(UpdateGate.RetriesByItself(UpdateGateState.Offline));
        Assert.True(UpdateGate.RetriesByItself(UpdateGateState.Failed));
        Assert.False(UpdateGate.RetriesByItself(UpdateGateState.Refused));
    }
}
