using GTA;
using GTA.Math;
using StandIn;
using Xunit;

public class MineTests
{
    private static readonly Vector3 Mine = new Vector3(-487f, 1985f, 124f);
    private static readonly Vector3 Town = new Vector3(0f, 0f, 124f);

    private readonly Ped player;

    public MineTests()
    {
        player = Host.NewWorld(Town);
        Host.Load(new HauntedMine());
    }

    [Fact]
    public void MineRaisesHealthAndLeavingRestoresIt()
    {
        player.Position = Mine;
        Host.RunFrame(16);
        Assert.Equal(2000, player.MaxHealth);
        Assert.Equal(2000, player.Health);

        player.Position = Town;
        Host.RunFrame(16);
        Assert.Equal(200, player.MaxHealth);
        Assert.Equal(200, player.Health);
    }
}
