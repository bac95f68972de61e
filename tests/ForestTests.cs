using System.Linq;
using GTA;
using GTA.Math;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ForestTests
{
    private static readonly Vector3 Forest = new Vector3(-1434f, 4609f, 56f);
    private static readonly Vector3 Town = new Vector3(0f, 0f, 56f);

    private readonly Ped player;
    private readonly HauntedForest script = new HauntedForest();

    public ForestTests()
    {
        player = Host.NewWorld(Forest);
        Host.ClockHours = 23;
        Host.Load(script);
    }

    private static void Run(double seconds)
    {
        for (int ms = 0; ms < seconds * 1000; ms += 100)
        {
            Host.RunFrame(100);
        }
    }

    [Fact]
    public void NightInTheForestHauntsAndLeavingRestores()
    {
        Run(0.1);
        Assert.Equal("casino_hotel", Host.Timecycle);
        Assert.Contains("core", Host.LoadedAssets);
        Assert.Equal(1000, player.MaxHealth);
        Assert.Equal(1000, player.Health);

        player.Position = Town;
        Run(0.1);
        Assert.Null(Host.Timecycle);
        Assert.Equal(200, player.MaxHealth);
        Assert.Equal(200, player.Health);
    }
}
