using Plugin.FlowNodes.Vision.Nodes;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class GeometryNodeTests
{
    [Fact]
    public async Task DistancePP_measures_between_two_points()
    {
        using var host = new TestHost();
        var node = host.Resolve<DistancePPNode>();
        node.P2X = 6;
        node.P2Y = 8;
        node.ResultVariable = TestHost.Var("d");

        var result = await node.ExecuteAsync(host.Context);

        Assert.True(result.Success);
        Assert.Equal(10d, host.Context.GetVariable<double>("d"));
        Assert.Equal(3d, host.Context.GetVariable<double>("d_CenterX"));
    }
}
