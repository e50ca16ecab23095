using CyriBex.Farming;
using Xunit;

public class GridRulesTests
{
    [Fact]
    public void MigrateDefault_TurnsOnlyAnUnmigratedOneByOneIntoFiveByFive()
    {
        Assert.True(GridDefaultRules.Migrate(false, 1, 1, out int r, out int c));
        Assert.Equal((5, 5), (r, c));
        Assert.False(GridDefaultRules.Migrate(true, 1, 1, out r, out c));
        Assert.Equal((1, 1), (r, c));
        Assert.False(GridDefaultRules.Migrate(false, 3, 1, out r, out c));
        Assert.Equal((3, 1), (r, c));
    }

    [Fact]
    public void Tilted_RefusesGroundSteeperThanTheLimitOnlyWhenTheCheckIsOn()
    {
        float steep = GridFitRules.NormalY(1f, 0f, 0f, 0f, 0.5f);
        Assert.True(GridFitRules.Tilted(true, steep));
        Assert.False(GridFitRules.Tilted(false, steep));
        Assert.False(GridFitRules.Tilted(true, GridFitRules.NormalY(0f, 0f, 0f, 0f, 1f)));
    }
}
