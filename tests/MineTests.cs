using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StandIn;
using Xunit;

public class MineTests
{
    private const string FilmNoir = "u_m_o_filmnoir";
    private const string Juggernaut = "u_m_y_juggernaut_01";
    private const string Skeleton = "ig_skeleton_01";
    private static readonly Vector3 Mine = new Vector3(-487f, 1985f, 124f);
    private static readonly Vector3 Town = new Vector3(0f, 0f, 124f);
    private static readonly Vector3[] FilmNoirTriggers = { new Vector3(-542.95f, 1902.8f, 123.09f), new Vector3(-499.86f, 1893.59f, 120.85f) };
    private static readonly Vector3[] FilmNoirSpawns = { new Vector3(-565.47f, 1886.02f, 122.6f), new Vector3(-481.09f, 1894.92f, 119.64f) };
    private static readonly Vector3[] SkeletonTriggers = { new Vector3(-470.79f, 2080.15f, 120.27f), new Vector3(-431.98f, 2062.78f, 121.03f) };
    private static readonly Vector3 JuggernautTrigger = new Vector3(-458.51f, 2001.05f, 123.54f);
    private static readonly Vector3 PetrolTrigger = new Vector3(-454.6f, 2041.99f, 122.79f);
    private static readonly Vector3 ApparitionZone = new Vector3(-534.79f, 1923.17f, 124.27f);

    private readonly Ped player = Scene.Start(Town);

    // Stands on each trigger in turn until the ped appears; null when it never does.
    private Ped Trigger(string model, Vector3[] triggers)
    {
        foreach (Vector3 trigger in triggers)
        {
            player.Position = trigger;
            // This plays 0.1 s of real time before looking; a spawn at the first trigger returns
            // early, so the second trigger is never stood on.
            Host.Play(0.1);
            if (Scene.All(model).Length > 0) return (Ped)Scene.All(model)[0];
        }
        return null;
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Each call is one 16 ms frame, about one tick at 60 frames a second, so Frames(1)
            // shows what a single tick does.
            Host.RunFrame(16);
        }
    }

    [Fact]
    public void MineRaisesHealthAndLeavingRestoresIt()
    {
        // One frame inside the mine sets both max and current health to 2000, and one frame
        // outside sets both back to 200.
        player.Position = Mine;
        Frames(1);
        Assert.Equal(2000, player.MaxHealth);
        Assert.Equal(2000, player.Health);

        player.Position = Town;
        Frames(1);
        Assert.Equal(200, player.MaxHealth);
        Assert.Equal(200, player.Health);
    }

    [Fact]
    public void OneNearbyBarrelIsThrownAwayThenBarrelsRest()
    {
        player.Position = Mine;
        // Thirty barrels alternate 1.5 units east and west of the player, each 0.05 further north:
        // barrel 0 at (+1.5, 0), barrel 1 at (-1.5, 0.05), and so on up to barrel 29 at (-1.5,
        // 1.45).
        Prop[] barrels = Enumerable.Range(0, 30).Select(i => Host.PlaceProp("prop_wooden_barrel", Mine + new Vector3(1.5f, 0f, 0f) * (i % 2 == 0 ? 1f : -1f) + new Vector3(0f, i * 0.05f, 0f))).ToArray();
        Frames(1);
        // Exactly one barrel gets a force after one frame. The force has length 40 with Z = 40 ×
        // 0.7071 ≈ 28.28, which is 45° up, and its horizontal part has a positive dot product with
        // the player-to-barrel offset, so it points away from the player.
        Prop thrown = Assert.Single(barrels, b => b.LastForce.DistanceTo(Vector3.Zero) > 0f);
        Vector3 away = thrown.Position - player.Position;
        Assert.Equal(40f, thrown.LastForce.DistanceTo(Vector3.Zero), 2);
        Assert.Equal(40f * 0.7071f, thrown.LastForce.Z, 2);
        Assert.True(thrown.LastForce.X * away.X + thrown.LastForce.Y * away.Y > 0f);

        // Thirty more barrels placed 1 unit north get no force within three frames, and no barrel
        // in the first group gains one.
        Prop[] more = Enumerable.Range(0, 30).Select(i => Host.PlaceProp("prop_wooden_barrel", Mine + new Vector3(0f, 1f, 0f))).ToArray();
        Frames(3);
        Assert.All(more, b => Assert.Equal(Vector3.Zero, b.LastForce));
        Assert.Single(barrels, b => b.LastForce.DistanceTo(Vector3.Zero) > 0f);
    }

    [Fact]
    public void FireTrapBurnsFor3sThenRestsWhileAnotherFires()
    {
        // At this trap point one frame sets the player alight. The player still burns at about 2.8
        // s of real time and is out by about 3.2 s, and two further frames there do not relight
        // the fire.
        player.Position = new Vector3(-542.67f, 1970.65f, 126.97f);
        Frames(1);
        Assert.True(player.IsOnFire);
        Host.Play(2.8);
        Assert.True(player.IsOnFire);
        Host.Play(0.4);
        Assert.False(player.IsOnFire);
        Frames(2);
        Assert.False(player.IsOnFire);

        // A second trap point still fires while the first one rests.
        player.Position = new Vector3(-559.05f, 1889.38f, 123.06f);
        Frames(1);
        Assert.True(player.IsOnFire);
    }

    [Fact]
    public void ApparitionShowsFor1sThenRests()
    {
        // One visit shows a single prop, either a lantern or a ghost, at a fixed point; about 1.1
        // s later it is gone, and 0.1 s more brings no new one.
        player.Position = ApparitionZone;
        Host.Play(0.1);
        Entity prop = Assert.Single(Host.Entities, e => e != player);
        Assert.Contains(prop.Model, new[] { "m24_2_prop_m42_lantern_01b", "m23_1_prop_m31_ghostzombie_01a" });
        Assert.Equal(new Vector3(-538.69f, 1905.81f, 122.70f), prop.Position);

        Host.Play(1.1);
        Assert.False(prop.Exists());
        Host.Play(0.1);
        Assert.Same(player, Assert.Single(Host.Entities));
    }

    [Fact]
    public void FilmNoirGhostRunsFromFireToHisTarget()
    {
        // The ghost appears at one of the two spawn points, frozen and at alpha 30, and does not
        // burn on its own within 0.2 s.
        Ped ghost = Trigger(FilmNoir, FilmNoirTriggers);
        Assert.NotNull(ghost);
        Vector3 spawn = ghost.Position;
        Assert.Contains(spawn, FilmNoirSpawns);
        Assert.True(ghost.IsPositionFrozen);
        Assert.Equal(30, ghost.Alpha);
        Host.Play(0.2);
        Assert.False(ghost.IsOnFire);

        // Setting the player alight 1 unit from the spawn, through the native call, makes the
        // ghost burning, invincible and unfrozen on the next frame. After about 1 s it has moved 3
        // to 5 units, and 2.5 s later it is gone and neither trigger brings it back.
        player.Position = spawn + new Vector3(1f, 0f, 0f);
        Function.Call(Hash.START_ENTITY_FIRE, player);
        Frames(1);
        Assert.True(ghost.IsOnFire);
        Assert.True(ghost.IsInvincible);
        Assert.False(ghost.IsPositionFrozen);
        Host.Play(1.0);
        Assert.True(ghost.Exists());
        Assert.InRange(ghost.Position.DistanceTo(spawn), 3f, 5f);

        Host.Play(2.5);
        Assert.False(ghost.Exists());
        Assert.Null(Trigger(FilmNoir, FilmNoirTriggers));
    }

    [Fact]
    public void JuggernautRunsBurningOnlyOnce()
    {
        // Two frames on the trigger spawn the juggernaut at a fixed point, not yet burning, and it
        // is burning by about 0.6 s.
        player.Position = JuggernautTrigger;
        Frames(2);
        Ped juggernaut = (Ped)Assert.Single(Scene.All(Juggernaut));
        Assert.Equal(new Vector3(-448.38f, 2011.73f, 122.9f), juggernaut.Position);
        Assert.False(juggernaut.IsOnFire);
        Host.Play(0.6);
        Assert.True(juggernaut.IsOnFire);

        // By about 2.8 s it has been removed within 1 unit of its target point, and standing on
        // the trigger 0.2 s longer spawns no second one.
        Host.Play(2.2);
        Assert.False(juggernaut.Exists());
        Assert.True(juggernaut.Position.DistanceTo(new Vector3(-455.24f, 2004.81f, 123.0f)) <= 1f);
        Host.Play(0.2);
        Assert.Empty(Scene.All(Juggernaut));
    }

    [Fact]
    public void PetrolFireStartsOnlyOnce()
    {
        // Two frames on the trigger start one looped, active effect from the scr_finale1 asset at
        // a fixed point, and leaving and returning adds no second effect.
        player.Position = PetrolTrigger;
        Frames(2);
        Effect fire = Assert.Single(Host.Effects);
        Assert.Equal("scr_finale1", fire.Asset);
        Assert.Equal("scr_fin_fire_petrol_trev", fire.Name);
        Assert.Equal(new Vector3(-457.72f, 2047.93f, 122.30f), fire.Position);
        Assert.True(fire.Active && fire.Looped);

        player.Position = Town;
        Frames(1);
        player.Position = PetrolTrigger;
        Frames(2);
        Assert.Single(Host.Effects);
    }

    [Fact]
    public void SkeletonFollowsBurnsDrainsThrowsAndEndsAfter30s()
    {
        // The skeleton spawns frozen, without collision and at alpha 30.
        Ped skeleton = Trigger(Skeleton, SkeletonTriggers);
        Assert.NotNull(skeleton);
        Assert.True(skeleton.IsPositionFrozen);
        Assert.False(skeleton.IsCollisionEnabled);
        Assert.Equal(30, skeleton.Alpha);
        // With the player 12 units south, one frame moves the skeleton to 6 units north of the
        // player and turns it to heading 180, which faces -Y in GTA, toward the player.
        player.Position = skeleton.Position + new Vector3(0f, -12f, 0f);
        Frames(1);
        Assert.Equal(player.Position + new Vector3(0f, 6f, 0f), skeleton.Position);
        Assert.Equal(180f, skeleton.Heading);

        // The skeleton is burning by about 0.6 s. By about 10.1 s the player has between 1725 and
        // 1775 health, is ragdolled and was last pushed with (0, -20, 5), away from the skeleton
        // and upward.
        Host.Play(0.6);
        Assert.True(skeleton.IsOnFire);
        Host.Play(9.5);
        Assert.InRange(player.Health, 1725, 1775);
        Assert.True(player.IsRagdoll);
        Assert.Equal(new Vector3(0f, -20f, 5f), player.LastForce);

        // About 30 s after spawning, the skeleton is removed and cannot be triggered again.
        Host.Play(20);
        Assert.False(skeleton.Exists());
        Assert.Null(Trigger(Skeleton, SkeletonTriggers));
    }

    [Fact]
    public void LeavingTheMineCancelsTheSkeleton()
    {
        Ped skeleton = Trigger(Skeleton, SkeletonTriggers);
        Assert.NotNull(skeleton);
        // One frame outside the mine removes the skeleton, and its triggers do not bring it back.
        player.Position = Town;
        Frames(1);
        Assert.False(skeleton.Exists());
        Assert.Null(Trigger(Skeleton, SkeletonTriggers));
    }

    [Fact]
    public void UnloadingRemovesWhatTheMineShows()
    {
        // This builds the most the mine shows at once: the petrol fire, the skeleton, the
        // film-noir ghost, the juggernaut and the apparition prop, which together with the player
        // make five entities.
        player.Position = PetrolTrigger;
        Frames(2);
        Assert.NotNull(Trigger(Skeleton, SkeletonTriggers));
        Assert.NotNull(Trigger(FilmNoir, FilmNoirTriggers));
        player.Position = JuggernautTrigger;
        Frames(2);
        player.Position = ApparitionZone;
        Frames(3);
        Assert.Equal(5, Host.Entities.Count());

        // After Abort only the player remains, and the petrol fire, the only effect, is stopped
        // but stays in the list.
        Host.Abort();
        Assert.Same(player, Assert.Single(Host.Entities));
        Assert.False(Assert.Single(Host.Effects).Active);
    }
}
