using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ForestTests
{
    private const string Cop = "m24_1_prop_m41_ghost_cop_01a";
    private const string Lantern = "m24_2_prop_m42_lantern_01b";
    private const string Skeleton = "ig_skeleton_01";
    private const string Ghost = "m23_1_prop_m31_ghostzombie_01a";
    private static readonly Vector3 Forest = new Vector3(-1434f, 4609f, 56f);
    private static readonly Vector3 Town = new Vector3(0f, 0f, 56f);

    private readonly Ped player = Scene.Start(Forest);

    public ForestTests()
    {
        Host.ClockHours = 23;
    }

    /// <summary>
    /// Calls RunFrame(100) while the elapsed count is below seconds*1000, so any fractional
    /// remainder becomes a whole frame: Run(0.1) is one frame, Run(0.15) is two (200 ms) and
    /// Run(29.5) is 295.
    /// </summary>
    private static void Run(double seconds)
    {
        for (int ms = 0; ms < seconds * 1000; ms += 100)
        {
            Host.RunFrame(100);
        }
    }

    private static void AssertNear(Vector3 expected, Vector3 actual)
    {
        // Compares by distance, so the whole offset must stay under 0.01 units rather than each
        // component separately.
        Assert.True(expected.DistanceTo(actual) < 0.01f, "expected " + expected + ", got " + actual);
    }

    /// <summary>
    /// Host.Effects keeps stopped effects, so its count only grows; adding the lanterns now
    /// standing gives one number that rises when an event of any kind begins.
    /// </summary>
    private static int EventSigns()
    {
        return Host.Effects.Count + Scene.All(Lantern).Length;
    }

    [Fact]
    public void NightInTheForestHauntsAndLeavingRestores()
    {
        // A single 100 ms frame at 23:00 in the forest is enough to apply the timecycle, load the
        // core asset and raise health to 1000.
        Run(0.1);
        Assert.Equal("casino_hotel", Host.Timecycle);
        Assert.Contains("core", Host.LoadedAssets);
        Assert.Equal(1000, player.MaxHealth);
        Assert.Equal(1000, player.Health);

        // Leaving for a point outside the zone undoes all of it on the next frame, back to 200.
        player.Position = Town;
        Run(0.1);
        Assert.Null(Host.Timecycle);
        Assert.Equal(200, player.MaxHealth);
        Assert.Equal(200, player.Health);
    }

    [Fact]
    public void GhostCopCarAppearsAheadAt30sAndGoesAfter2s()
    {
        // Heading 90 faces -X in GTA, so the car is expected 20 units west of the player (-1434 -
        // 20 = -1454), at 0.1 above the ground height set on the next line.
        player.Heading = 90f;
        Host.GroundZ = 55f;
        // There is no car at 29.5 s but there is one at 30.5 s, so it appears between the two.
        Run(29.5);
        Assert.Empty(Scene.All(Cop));

        Run(1);
        Entity cop = Assert.Single(Scene.All(Cop));
        AssertNear(new Vector3(-1454f, 4609f, 55.1f), cop.Position);
        Assert.False(cop.HasGravity);
        Assert.False(cop.IsCollisionEnabled);

        // At 31.7 s the car is still there and at 32.7 s it is gone, which brackets its life at
        // about 2 s.
        Run(1.2);
        Assert.True(cop.Exists());
        Run(1);
        Assert.False(cop.Exists());
    }

    [Fact]
    public void EachRandomEventHappensAndEndsAfter3s()
    {
        // Each pass runs one 40 s event period and sorts what began by its signs. Which kind comes
        // is not fixed, so passes repeat, up to 40 times, until all three kinds have been seen.
        bool lanterns = false, flames = false, blood = false;
        for (int period = 0; period < 40 && !(lanterns && flames && blood); period++)
        {
            // One frame at noon resets the zone timer, so the next event is due 40 s after the
            // clock goes back to 23.
            Host.ClockHours = 12;
            Run(0.1);
            Host.ClockHours = 23;
            int earlier = Host.Effects.Count;
            Run(40.2);
            Entity[] ring = Scene.All(Lantern);
            // Only effects added during this pass count, because the list still holds earlier,
            // stopped ones.
            Effect[] started = Host.Effects.Skip(earlier).ToArray();
            if (ring.Length > 0)
            {
                lanterns = true;
                Assert.Equal(10, ring.Length);
                // Z is replaced by the forest's 56 so that only horizontal distance is measured:
                // each lantern stands on a 10-unit circle and 0.15 above the ground.
                Assert.All(ring, l => Assert.Equal(10f, new Vector3(l.Position.X, l.Position.Y, 56f).DistanceTo(Forest), 2));
                Assert.All(ring, l => Assert.Equal(56.15f, l.Position.Z, 2));
                Assert.True(player.IsOnFire);
            }
            else if (started.All(e => e.Looped))
            {
                // All is true on an empty sequence, so a pass that shows neither lanterns nor
                // effects lands here and is then held to the count of 3.
                flames = true;
                Assert.Equal(3, started.Length);
                Assert.All(started, e => Assert.Equal("ent_sht_flame", e.Name));
                // The flames sit 2 units north, west and east of the player at (-1434, 4609, 56),
                // each 0.3 higher.
                AssertNear(new Vector3(-1434f, 4611f, 56.3f), started[0].Position);
                AssertNear(new Vector3(-1436f, 4609f, 56.3f), started[1].Position);
                AssertNear(new Vector3(-1432f, 4609f, 56.3f), started[2].Position);
            }
            else
            {
                blood = true;
                // A blood event starts non-looped effects on the player's handle, with a name
                // taken from these four.
                Assert.Contains(started[0].Name, new[] { "blood_animal_maul", "td_blood_stab", "ent_sht_blood", "blood_fall" });
                Assert.All(started, e => Assert.Equal(player.Handle, e.EntityHandle));
            }

            // After 3.1 s more, every kind must be over: the lanterns removed, the fire out and no
            // effect active.
            Run(3.1);
            Assert.Empty(Scene.All(Lantern));
            Assert.False(player.IsOnFire);
            Assert.DoesNotContain(Host.Effects, e => e.Active);
            // This holds for the blood case only: within 3 s it has started eight effects of one
            // name and left the player ragdolled with velocity (0, -12, 4).
            if (!started.Any(e => e.Looped) && ring.Length == 0)
            {
                Assert.Equal(8, Host.Effects.Count - earlier);
                Assert.All(Host.Effects.Skip(earlier), e => Assert.Equal(started[0].Name, e.Name));
                Assert.True(player.IsRagdoll);
                AssertNear(new Vector3(0f, -12f, 4f), player.Velocity);
            }
        }
        Assert.True(lanterns && flames && blood);
    }

    [Fact]
    public void SkeletonBossAppearsAt150sTeleportsAndDrainsThePlayer()
    {
        // Run(150.1) is 1501 frames, just past the 150 s spawn, and the boss stands 10 units north
        // of the player.
        Run(150.1);
        Ped boss = (Ped)Assert.Single(Scene.All(Skeleton));
        Entity ghost = Assert.Single(Scene.All(Ghost));
        AssertNear(new Vector3(-1434f, 4619f, 56f), boss.Position);
        Assert.Equal(3000, boss.Health);
        Assert.Equal(0, boss.Alpha);
        Assert.True(boss.IsFireProof);
        Assert.False(boss.CanRagdoll);
        // The relationship group must equal the hash that GET_HASH_KEY gives for CIVMALE through
        // the native call.
        Assert.Equal(Function.Call<int>(Hash.GET_HASH_KEY, "CIVMALE"), boss.RelationshipGroup);
        Assert.Equal(80, ghost.Alpha);
        Assert.Same(boss, ghost.AttachedTo);
        int health = player.Health;

        // Over 5 s the player loses exactly 10 health. The boss is then 2 to 8 units away
        // horizontally and 0.1 above the ground, with its forward vector along the player-to-boss
        // direction, and the ghost prop follows 0.95 below it.
        Run(5);
        Assert.Equal(health - 10, player.Health);
        Vector3 away = boss.Position - player.Position;
        Assert.InRange(new Vector3(away.X, away.Y, 0f).DistanceTo(Vector3.Zero), 2f, 8f);
        Assert.Equal(56.1f, boss.Position.Z, 2);
        AssertNear(new Vector3(away.X, away.Y, 0f).Normalized, boss.ForwardVector);
        AssertNear(boss.Position + new Vector3(0f, 0f, -0.95f), ghost.Position);
    }

    [Fact]
    public void UnloadingRestoresTheWorld()
    {
        // This gets the boss up, then repeats a short trip out and back followed by 30.1 s in the
        // forest until a lantern event is under way. Abort then meets a burning player, the boss
        // and the lanterns at once.
        Run(150.1);
        for (int period = 0; period < 40 && Scene.All(Lantern).Length == 0; period++)
        {
            player.Position = Town;
            Run(0.1);
            player.Position = Forest;
            Run(30.1);
        }
        Assert.True(player.IsOnFire);
        Assert.Single(Scene.All(Skeleton));

        // Abort raises Aborted on each loaded script. Afterwards only the player may remain, with
        // health, fire, timecycle, effects and the core asset all undone.
        Host.Abort();
        Assert.Same(player, Assert.Single(Host.Entities));
        Assert.Equal(200, player.MaxHealth);
        Assert.Equal(200, player.Health);
        Assert.False(player.IsOnFire);
        Assert.Null(Host.Timecycle);
        Assert.DoesNotContain(Host.Effects, e => e.Active);
        Assert.DoesNotContain("core", Host.LoadedAssets);
    }

    [Fact]
    public void OnlyTheHoursFrom23To3Haunt()
    {
        // The hours run in this order in one world, so each frame also checks the switch between
        // haunted and plain hours: 22 and 4 lie outside the haunted hours, while 23 and 3 lie
        // inside.
        foreach (int hour in new[] { 22, 23, 3, 4 })
        {
            Host.ClockHours = hour;
            Run(0.1);
            bool haunted = hour == 23 || hour == 3;
            Assert.Equal(haunted ? "casino_hotel" : null, Host.Timecycle);
            Assert.Equal(haunted ? 1000 : 200, player.MaxHealth);
        }
    }

    [Fact]
    public void LeavingPausesZoneTimeWhileDayResetsIt()
    {
        // Zone time runs only in the forest: 25 s + 5.5 s = 30.5 s passes the 30 s cop time, while
        // the 10 s spent in town add nothing.
        Run(25);
        player.Position = Town;
        Run(10);
        player.Position = Forest;
        Run(5.5);
        Assert.Single(Scene.All(Cop));

        // One frame of daylight clears the car and resets zone time, so 25 s more at night gives
        // no car and 30.5 s does.
        Host.ClockHours = 12;
        Run(0.1);
        Assert.Empty(Scene.All(Cop));
        Host.ClockHours = 23;
        Run(25);
        Assert.Empty(Scene.All(Cop));
        Run(5.5);
        Assert.Single(Scene.All(Cop));
    }

    [Fact]
    public void BossKeepsItsHealthAcrossVisitsAndItsDeathEndsTheHaunting()
    {
        // This takes 1000 from the boss's 3000. Leaving removes the boss and its ghost, and coming
        // back brings a boss with the 2000 left, not a fresh one.
        Run(150.1);
        Assert.Single(Scene.All(Skeleton)).Health -= 1000;
        player.Position = Town;
        Run(0.1);
        Assert.Empty(Scene.All(Skeleton));
        Assert.Empty(Scene.All(Ghost));

        player.Position = Forest;
        Run(0.1);
        Entity boss = Assert.Single(Scene.All(Skeleton));
        Assert.Equal(2000, boss.Health);
        Assert.Single(Scene.All(Ghost));

        // At zero health the next frame removes everything but the player and undoes the haunting,
        // and 200 s more at night bring nothing back.
        boss.Health = 0;
        Run(0.1);
        Assert.Same(player, Assert.Single(Host.Entities));
        Assert.Null(Host.Timecycle);
        Assert.Equal(200, player.MaxHealth);
        Run(200);
        Assert.Same(player, Assert.Single(Host.Entities));
        Assert.Null(Host.Timecycle);
    }

    [Fact]
    public void EventsComeEvery40sOrEvery30sWhileTheBossLives()
    {
        // There is no sign at 39.8 s (398 frames) but there is one at 40.1 s, so the first event
        // falls between the two.
        Run(39.8);
        Assert.Equal(0, EventSigns());
        Run(0.3);
        Assert.NotEqual(0, EventSigns());

        // This runs to 150.1 s, when the boss is up. No change for the next 29.7 s followed by a
        // change by 30.1 s puts the next event about 30 s later, not 40.
        Run(110);
        Assert.Single(Scene.All(Skeleton));
        int signs = EventSigns();
        Run(29.7);
        Assert.Equal(signs, EventSigns());
        Run(0.4);
        Assert.NotEqual(signs, EventSigns());
    }
}
