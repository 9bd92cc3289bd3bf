/*
 * Checks that the launch screen comes up through the controller, with its title shown.
 */
using Xunit;

public class StartTests : Host
{
    [Fact]
    public void LaunchScreenShowsThroughTheController()
    {
        Assert.Same(Controller, GveGameController.GetGameController());
        Assert.NotNull(Find("PanelLaunch"));
        Assert.Contains("TextTitle", UnityEngine.StandIn.Dump());
    }
}
