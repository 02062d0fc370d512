using Plugin.FlowNodes.Vision.Nodes;
using SDM.Flow.Abstractions.Values;
using SDM.Host;
using Xunit;

namespace Plugin.FlowNodes.Vision.Tests;

public class NodeTests
{
    [Fact]
    public async Task DistancePP_measures_between_two_points()
    {
        var context = new FlowContext();
        var node = new DistancePPNode { P1X = 0, P1Y = 0, P2X = 6, P2Y = 8, ResultVariable = new ResourceValue("Variable", "d") };

        var result = await node.ExecuteAsync(context);

        Assert.True(result.Success);
        Assert.Equal(10d, context.GetVariable<double>("d"));
        Assert.Equal(3d, context.GetVariable<double>("d_CenterX"));
    }
}
