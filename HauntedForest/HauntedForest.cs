/*
 * Adds a timed haunting to a fixed forest zone during the in-game hours 23:00 to 03:59, driven
 * entirely by the OnTick handler. Each tick measures elapsed game milliseconds and adds them to
 * zone timers only while the player is inside the zone and the clock is in that window. Those
 * timers schedule a sound, a short-lived prop, random events and a skeleton boss.
 * HandleTimedEvents later tears down whatever those steps started once its timestamp expires.
 * Leaving the zone pauses the haunting and keeps progress, leaving the time window resets it, and
 * killing the boss stops the script for good.
 */
using System;
using System.IO;
using System.Media;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

public class HauntedForest : Script
{
    // --- CONFIGURATION ---
    private readonly Vector3 zoneCenter = new Vector3(-1434f, 4609f, 56f);
    /// <summary>
    /// The zone test in OnTick uses full 3D distance, so height above or below the center also
    /// counts toward the 250 m limit.
    /// </summary>
    private readonly float zoneRadius = 250f;

    // --- STATE VARIABLES ---
    private bool isInHauntedZone = false;
    /// <summary>
    /// Each flag below marks a step that has already run, so OnTick can repeat its checks every
    /// frame without starting the same step twice.
    /// </summary>
    private bool timecycleActive = false;
    private bool ghostCopTriggered = false;
    private bool soundPlayed = false;
    /// <summary>
    /// Created once on first playback and reused after that; OnAborted disposes of it.
    /// </summary>
    private SoundPlayer spookySoundPlayer = null;

    // --- PLAYER HEALTH VARIABLES ---
    private int originalMaxHealth = 200;
    private int originalHealth = 200;
    /// <summary>
    /// Guards the saved originals, so the boosted 1000 health is not recorded as the player's
    /// original values on later ticks.
    /// </summary>
    private bool healthModified = false;

    // --- GHOST COP PROPS ---
    private readonly List<Prop> ghostCops = new List<Prop>();
    private bool ghostCopsSpawned = false;
    /// <summary>
    /// Spawn timestamps are in Game.GameTime milliseconds, and HandleTimedEvents compares them with
    /// the current time to decide when cleanup is due.
    /// </summary>
    private int ghostCopsSpawnTime = 0;

    // --- FIRE EFFECT ---
    private bool fireActive = false;
    private int fireStartTime = 0;

    // --- RANDOM EVENTS ---
    private readonly Random random = new Random();
    private readonly string[] bloodEffects = { "blood_animal_maul", "td_blood_stab", "ent_sht_blood", "blood_fall" };
    private bool isBloodFxActive = false;
    private string chosenBloodEffect = "";
    private int bloodFxStartTime = 0;
    /// <summary>
    /// Left at 0 when a sequence starts, so the first blood effect fires on the next timed check.
    /// </summary>
    private int lastBloodFxSpawnTime = 0;

    // --- LANTERN PROPS ---
    private readonly List<Prop> lanterns = new List<Prop>();
    private bool lanternsSpawned = false;
    private int lanternsSpawnTime = 0;

    // --- FLAME EFFECTS ---
    private readonly List<int> flameFxHandles = new List<int>();
    private bool flameFxActive = false;
    private int flameFxStartTime = 0;

    // --- SKELETON BOSS ---
    private bool skeletonSpawned = false;
    private Ped skeletonPed = null;
    private Prop skeletonProp = null;
    private int lastSkeletonDamageTime = 0;
    /// <summary>
    /// Game time at which the boss next teleports; it is set 2000 to 4000 ms ahead because
    /// Random.Next excludes its upper bound of 4001.
    /// </summary>
    private int nextSkeletonTpTime = 0;

    // --- ACCUMULATED TIME TRACKERS ---
    private int lastTickTime = 0;
    /// <summary>
    /// Zone time grows only on ticks spent inside the zone during the time window; the event timer
    /// is reset on its own after each event and when the boss spawns.
    /// </summary>
    private int accumulatedZoneTime = 0;
    private int accumulatedSpookyEventTime = 0;

    // --- RE-SPAWN PERSISTENCE ---
    private int savedSkeletonHealth = 3000;
    /// <summary>
    /// Once set, this flag is never cleared, so OnTick returns at its first line for the rest of
    /// this script instance.
    /// </summary>
    private bool isSkeletonDefeated = false;

    public HauntedForest()
    {
        // Tick drives all of the haunting logic, and Aborted undoes its changes when the script is
        // stopped.
        Tick += OnTick;
        Aborted += OnAborted;
    }

    /// <summary>
    /// Probes for ground starting 10 m above the given point, then from a height of 1000, and falls
    /// back to the input Z if neither probe finds ground.
    /// </summary>
    private float GetGroundZ(Vector3 pos)
    {
        OutputArgument outputZ = new OutputArgument();
        if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, pos.Z + 10f, outputZ, false, false))
        {
            return outputZ.GetResult<float>();
        }
        // Final fallback: search from Z=1000
        if (Function.Call<bool>(Hash.GET_GROUND_Z_FOR_3D_COORD, pos.X, pos.Y, 1000f, outputZ, false, false))
        {
            return outputZ.GetResult<float>();
        }
        return pos.Z;
    }

    /// <summary>
    /// Tries a path under the application base directory first, then the same path relative to the
    /// working directory, and does nothing if neither file exists.
    /// </summary>
    private void PlaySpookySound()
    {
        try
        {
            // Attempt to find sound06.wav relative to the script execution path (.\scripts\HauntedSounds\)
            string soundPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts", "HauntedSounds", "sound06.wav");
            if (!File.Exists(soundPath))
            {
                soundPath = Path.Combine("scripts", "HauntedSounds", "sound06.wav");
            }

            if (File.Exists(soundPath))
            {
                // The player is loaded once and kept, so later calls only replay the same file.
                if (spookySoundPlayer == null)
                {
                    spookySoundPlayer = new SoundPlayer(soundPath);
                    spookySoundPlayer.Load();
                }
                spookySoundPlayer.Play();
            }
        }
        catch (Exception)
        {
            // Silently catch playback errors
        }
    }

    /// <summary>
    /// Only undoes the change when this script boosted health and the player is alive; otherwise
    /// the flag stays set so a later call can still restore it.
    /// </summary>
    private void RestorePlayerHealth(Ped playerPed)
    {
        if (healthModified && playerPed != null && playerPed.Exists() && playerPed.IsAlive)
        {
            playerPed.MaxHealth = originalMaxHealth;
            // Clamps the restored health to the restored maximum; for example, 200 saved health
            // with a 200 maximum gives back exactly 200.
            playerPed.Health = Math.Min(originalHealth, originalMaxHealth);
            healthModified = false;
        }
    }

    /// <summary>
    /// Called every frame; these checks split into three branches: in the window and inside the
    /// zone the haunting advances, in the window and outside the zone it pauses, and outside the
    /// window it resets.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        if (isSkeletonDefeated) return;

        Ped playerPed = Game.Player.Character;

        if (playerPed == null || !playerPed.Exists()) return;

        Vector3 playerPos = playerPed.Position;
        
        int currentGameTime = Game.GameTime;
        // The first tick has no previous timestamp and counts as 0 ms; after that, ticks at 5000
        // and 5016 add 16 ms.
        int elapsedMs = (lastTickTime == 0) ? 0 : (currentGameTime - lastTickTime);
        lastTickTime = currentGameTime;

        // Check time restriction (23:00 to 04:00)
        int currentHour = Function.Call<int>(Hash.GET_CLOCK_HOURS);
        // The window wraps past midnight, so hours 23, 0, 1, 2 and 3 pass and hour 4 fails.
        bool isInTimeWindow = currentHour >= 23 || currentHour < 4;

        // Check forest zone
        bool isInsideZoneNow = playerPos.DistanceTo(zoneCenter) <= zoneRadius;

        if (isInTimeWindow)
        {
            if (isInsideZoneNow)
            {
                if (!isInHauntedZone)
                {
                    isInHauntedZone = true;
                }

                // The request is repeated each tick until the asset reports loaded; the particle
                // helpers skip spawning until then.
                if (!Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"))
                {
                    Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "core");
                }

                if (!timecycleActive)
                {
                    Function.Call(Hash.SET_TIMECYCLE_MODIFIER, "casino_hotel");
                    timecycleActive = true;
                }

                if (isSkeletonDefeated)
                {
                    HandleTimedEvents(playerPed);
                    return;
                }

                // Initialize player stats
                if (!healthModified)
                {
                    // The originals are captured just before the boost so RestorePlayerHealth can
                    // put them back on pause, reset or abort.
                    originalMaxHealth = playerPed.MaxHealth;
                    originalHealth = playerPed.Health;
                    playerPed.MaxHealth = 1000;
                    playerPed.Health = 1000;
                    healthModified = true;
                }

                // Both timers use the same delta, but only the zone timer drives the one-time
                // milestones at 20 s, 30 s and 150 s.
                accumulatedZoneTime += elapsedMs;
                accumulatedSpookyEventTime += elapsedMs;

                // Play spooky sound exactly 20s of accumulated time
                if (!soundPlayed && accumulatedZoneTime >= 20000)
                {
                    PlaySpookySound();
                    soundPlayed = true;
                }

                // Respawn the Skeleton Boss after the player has left and re-entered the zone
                if (skeletonSpawned && skeletonPed == null && !isSkeletonDefeated)
                {
                    // A spawned boss that has no live reference was removed by PauseHauntedState,
                    // so it is recreated with the health it had when it was removed.
                    SpawnSkeletonBoss(playerPed);
                    if (skeletonPed != null && skeletonPed.Exists())
                    {
                        skeletonPed.Health = savedSkeletonHealth;
                    }
                }

                // Spawn the Ghost Cop Car at 30s of accumulated zone time
                if (!ghostCopTriggered && accumulatedZoneTime >= 30000)
                {
                    SpawnGhostCop(playerPed);
                    ghostCopTriggered = true;
                }

                // Trigger random spooky event every exactly 30s (if Skeleton Boss is present) or 40s (if not)
                int eventThreshold = (skeletonPed != null && skeletonPed.Exists() && skeletonPed.IsAlive) ? 30000 : 40000;
                if (accumulatedSpookyEventTime >= eventThreshold)
                {
                    TriggerRandomEvent(playerPed);
                    accumulatedSpookyEventTime = 0; // Reset random event timer
                }

                // Spawn Skeleton Boss exactly at 150s (2.5m) of accumulated zone time
                if (!skeletonSpawned && accumulatedZoneTime >= 150000)
                {
                    SpawnSkeletonBoss(playerPed);
                    skeletonSpawned = true;
                    // Resetting the event timer here delays the next random event by a full
                    // interval after the boss appears.
                    accumulatedSpookyEventTime = 0; // Reset spooky events so blood effect doesn't collide
                }

                // Manage Skeleton Boss logic if spawned and alive
                if (skeletonPed != null && skeletonPed.Exists())
                {
                    if (skeletonPed.IsAlive)
                    {
                        ManageSkeletonBoss(playerPed);
                    }
                    else
                    {
                        // Skeleton is killed!
                        isSkeletonDefeated = true;
                        // A dead boss ends the haunting: the reset restores health and removes
                        // effects, and the defeated flag stops all later ticks.
                        ResetHauntedState(playerPed);
                    }
                }
            }
            else
            {
                // Pausing keeps the zone timers, the one-time flags and the boss's saved health,
                // so re-entering resumes where the player left off.
                if (isInHauntedZone)
                {
                    isInHauntedZone = false;
                }

                // Pause and hide effects, but keep skeleton alive
                PauseHauntedState(playerPed);
            }
        }
        else
        {
            // Outside the time window the reset runs on every tick, but its guards and emptied
            // lists leave nothing to undo after the first call; the timed cleanup that follows
            // then also finds nothing active.
            if (isInHauntedZone)
            {
                isInHauntedZone = false;
            }

            // Wipe entirely because we entered safe hours
            ResetHauntedState(playerPed);
        }

        // Manage timed cleanups
        HandleTimedEvents(playerPed);
    }

    /// <summary>
    /// Each of the three events is equally likely, since random.Next(3) returns 0, 1 or 2.
    /// </summary>
    private void TriggerRandomEvent(Ped playerPed)
    {
        switch (random.Next(3))
        {
            case 0:
                SpawnLanternsAroundPlayer(playerPed);
                break;
            case 1:
                TriggerFlameEvent(playerPed);
                break;
            case 2:
                StartBloodEffectSequence();
                break;
        }
    }

    /// <summary>
    /// Runs once per zone session at 30 s; the prop is removed about 2 s later by
    /// HandleTimedEvents.
    /// </summary>
    private void SpawnGhostCop(Ped playerPed)
    {
        // Removes any earlier prop first so the list only ever tracks the newest one.
        DeleteGhostCops();

        // Spawn 1 Ghost Cop Car at fixed position +20m ahead relative to player
        Model copModel = new Model("m24_1_prop_m41_ghost_cop_01a");
        if (copModel.IsValid)
        {
            copModel.Request();
            while (!copModel.IsLoaded) Script.Wait(0);

            // The offset is relative to the ped, so 20 m along the Y axis places the prop ahead of
            // where the player faces.
            Vector3 offsetPos = playerPed.GetOffsetPosition(new Vector3(0f, 20f, 0f));
            offsetPos.Z = GetGroundZ(offsetPos) + 0.1f; // slight clearance

            // Uses the player's rotation so the prop lines up with the player's facing.
            Prop copProp = World.CreateProp(copModel, offsetPos, playerPed.Rotation, false, false);
            if (copProp != null && copProp.Exists())
            {
                SetupGhostProp(copProp);
                ghostCops.Add(copProp);
            }

            ghostCopsSpawned = true;
            ghostCopsSpawnTime = Game.GameTime;
            copModel.MarkAsNoLongerNeeded();
        }
    }

    /// <summary>
    /// Only arms the sequence; HandleTimedEvents spawns the effect repeatedly and applies the push
    /// when it ends.
    /// </summary>
    private void StartBloodEffectSequence()
    {
        chosenBloodEffect = bloodEffects[random.Next(bloodEffects.Length)];
        isBloodFxActive = true;
        bloodFxStartTime = Game.GameTime;
        lastBloodFxSpawnTime = 0;
    }

    /// <summary>
    /// Fires one non-looped particle effect attached to the player at a small offset, with a scale
    /// of 1.5; it is skipped when the core asset has not loaded.
    /// </summary>
    private void SpawnSinglePtfx(Ped playerPed, string effectName)
    {
        if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"))
        {
            Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core");
            Function.Call(Hash.START_PARTICLE_FX_NON_LOOPED_ON_ENTITY,
                effectName,
                playerPed.Handle,
                0f, 2f, 0.3f,
                0f, 0f, 0f,
                1.5f,
                false, false, false
            );
        }
    }

    // --- RANDOM EVENTS ACTIONS ---

    private void SpawnLanternsAroundPlayer(Ped playerPed)
    {
        // Clears any previous ring so repeated events never stack lanterns.
        DeleteLanterns();

        Model lanternModel = new Model("m24_2_prop_m42_lantern_01b");
        if (lanternModel.IsValid)
        {
            lanternModel.Request();
            while (!lanternModel.IsLoaded) Script.Wait(0);

            Vector3 playerPos = playerPed.Position;
            float radius = 10f;
            // Ten lanterns on a 10 m circle around the player, each snapped to the ground.
            int count = 10;

            for (int i = 0; i < count; i++)
            {
                // The angle steps 36 degrees at a time; for i = 3 that is 108 degrees, giving
                // offsets of about -3.09 m in X and 9.51 m in Y.
                float angle = i * (360f / count) * (float)(Math.PI / 180.0);
                float x = playerPos.X + (float)Math.Cos(angle) * radius;
                float y = playerPos.Y + (float)Math.Sin(angle) * radius;
                float z = GetGroundZ(new Vector3(x, y, playerPos.Z));

                Vector3 spawnPos = new Vector3(x, y, z + 0.15f);
                Prop lantern = World.CreateProp(lanternModel, spawnPos, Vector3.Zero, false, false);
                if (lantern != null && lantern.Exists())
                {
                    // Gravity and collision are turned off both through the wrapper properties and
                    // by direct native calls.
                    lantern.HasGravity = false;
                    lantern.IsCollisionEnabled = false;
                    Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, lantern.Handle, false);
                    Function.Call(Hash.SET_ENTITY_COLLISION, lantern.Handle, false, false);

                    lanterns.Add(lantern);
                }
            }

            lanternsSpawned = true;
            lanternsSpawnTime = Game.GameTime;
            lanternModel.MarkAsNoLongerNeeded();
        }

        // Set player on fire locally
        Function.Call(Hash.START_ENTITY_FIRE, playerPed);
        // The fire is stopped after 3 s by HandleTimedEvents; it is started even if the lantern
        // model is invalid.
        fireActive = true;
        fireStartTime = Game.GameTime;
    }

    /// <summary>
    /// Starts three looped flame effects at fixed offsets from the player and keeps their handles
    /// so StopFlameFx can end them after 3 s.
    /// </summary>
    private void TriggerFlameEvent(Ped playerPed)
    {
        // Low flame particles in front of and beside the player
        if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"))
        {
            // Stops any flames still running so only one set of handles is tracked.
            StopFlameFx();

            Vector3 frontPos = playerPed.GetOffsetPosition(new Vector3(0f, 2f, 0.3f));
            Vector3 backLeftPos = playerPed.GetOffsetPosition(new Vector3(-2f, 0f, 0.3f));
            Vector3 backRightPos = playerPed.GetOffsetPosition(new Vector3(2f, 0f, 0.3f));

            Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core");
            // Each looped effect needs its own USE_PARTICLE_FX_ASSET call just before it, which is
            // why that call is repeated three times.
            int fxFront = Function.Call<int>(Hash.START_PARTICLE_FX_LOOPED_AT_COORD,
                "ent_sht_flame", frontPos.X, frontPos.Y, frontPos.Z, 0f, 0f, 0f, 2f, false, false, false, false
            );

            Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core");
            int fxBackLeft = Function.Call<int>(Hash.START_PARTICLE_FX_LOOPED_AT_COORD,
                "ent_sht_flame", backLeftPos.X, backLeftPos.Y, backLeftPos.Z, 0f, 0f, 0f, 2f, false, false, false, false
            );

            Function.Call(Hash.USE_PARTICLE_FX_ASSET, "core");
            int fxBackRight = Function.Call<int>(Hash.START_PARTICLE_FX_LOOPED_AT_COORD,
                "ent_sht_flame", backRightPos.X, backRightPos.Y, backRightPos.Z, 0f, 0f, 0f, 2f, false, false, false, false
            );

            // Handles are stored in the order front, left, right; StopFlameFx stops each one that
            // is not -1.
            flameFxHandles.Add(fxFront);
            flameFxHandles.Add(fxBackLeft);
            flameFxHandles.Add(fxBackRight);
            flameFxActive = true;
            flameFxStartTime = Game.GameTime;
        }
    }

    // --- SKELETON BOSS ACTIONS ---

    private void SpawnSkeletonBoss(Ped playerPed)
    {
        // Deletes any existing boss pair so a respawn never leaves an extra copy behind.
        if (skeletonPed != null && skeletonPed.Exists()) skeletonPed.Delete();
        if (skeletonProp != null && skeletonProp.Exists()) skeletonProp.Delete();

        Model skeletonModel = new Model("ig_skeleton_01");
        Model ghostProp = new Model("m23_1_prop_m31_ghostzombie_01a");

        if (skeletonModel.IsValid && ghostProp.IsValid)
        {
            skeletonModel.Request();
            ghostProp.Request();

            // Yields one frame per pass until both models are loaded, which pauses this tick's
            // remaining work.
            while (!skeletonModel.IsLoaded || !ghostProp.IsLoaded)
            {
                Script.Wait(0);
            }

            // The boss appears 10 m ahead of the player, at the player's own height rather than on
            // the ground.
            Vector3 offsetPos = playerPed.GetOffsetPosition(new Vector3(0f, 10f, 0f));

            skeletonPed = World.CreatePed(skeletonModel, offsetPos, playerPed.Heading);
            if (skeletonPed != null && skeletonPed.Exists())
            {
                // The 3000 set here matches the default of savedSkeletonHealth, so a boss that is
                // never paused keeps its full starting health.
                skeletonPed.MaxHealth = 3000;
                skeletonPed.Health = 3000;
                skeletonPed.HasGravity = false;
                Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, skeletonPed.Handle, false);
                // Alpha 0 hides the ped model, so the semi-transparent attached prop is what the
                // player sees.
                Function.Call(Hash.SET_ENTITY_ALPHA, skeletonPed.Handle, 0, false);
                Function.Call(Hash.SET_PED_SUFFERS_CRITICAL_HITS, skeletonPed.Handle, false);
                skeletonPed.IsFireProof = true;
                Function.Call(Hash.SET_ENTITY_PROOFS, skeletonPed.Handle, false, true, false, false, false, false, false, false);
                skeletonPed.CanRagdoll = false;
                Function.Call(Hash.SET_PED_CAN_RAGDOLL, skeletonPed.Handle, false);
                skeletonPed.BlockPermanentEvents = true;

                // Relationship: put the skeleton in the civilian male group
                int groupHash = Function.Call<int>(Hash.GET_HASH_KEY, "CIVMALE");
                // The group hash is looked up from its name every time the boss spawns.
                Function.Call(Hash.SET_PED_RELATIONSHIP_GROUP_HASH, skeletonPed.Handle, groupHash);

                // Attach ghostzombie prop
                skeletonProp = World.CreateProp(ghostProp, offsetPos, Vector3.Zero, false, false);
                if (skeletonProp != null && skeletonProp.Exists())
                {
                    Function.Call(Hash.SET_ENTITY_ALPHA, skeletonProp.Handle, 80, false);
                    skeletonProp.HasGravity = false;
                    Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, skeletonProp.Handle, false);
                    skeletonProp.IsCollisionEnabled = false;
                    Function.Call(Hash.SET_ENTITY_COLLISION, skeletonProp.Handle, false, false);

                    // Attaching to the ped makes the prop follow every teleport, and the -0.95 Z
                    // offset lowers it below the ped's root.
                    Function.Call(Hash.ATTACH_ENTITY_TO_ENTITY,
                        skeletonProp.Handle,
                        skeletonPed.Handle,
                        0, // BoneIndex 0 (root)
                        0f, 0f, -0.95f, // Lower the prop below the root
                        0f, 0f, 0f,
                        false, false, false, false,
                        2,
                        true
                    );
                }

                // Schedules the first teleport 2 to 4 seconds after spawning.
                nextSkeletonTpTime = Game.GameTime + random.Next(2000, 4001);
            }

            skeletonModel.MarkAsNoLongerNeeded();
            ghostProp.MarkAsNoLongerNeeded();
        }
    }

    /// <summary>
    /// Called every tick while the boss is alive; it teleports the boss, turns it and drains player
    /// health on separate timers.
    /// </summary>
    private void ManageSkeletonBoss(Ped playerPed)
    {
        // Teleport around player randomly
        if (Game.GameTime >= nextSkeletonTpTime)
        {
            TeleportSkeletonAroundPlayer(playerPed);
            // Reschedules from the current time, so late ticks push back the following teleport
            // rather than firing several at once.
            nextSkeletonTpTime = Game.GameTime + random.Next(2000, 4001);
        }

        // Face the player
        if (skeletonPed != null && skeletonPed.Exists())
        {
            // The heading comes from the skeleton-to-player vector, and 180 degrees is added to it
            // before assigning.
            float dx = playerPed.Position.X - skeletonPed.Position.X;
            float dy = playerPed.Position.Y - skeletonPed.Position.Y;
            float angle = Function.Call<float>(Hash.GET_HEADING_FROM_VECTOR_2D, dx, dy);
            skeletonPed.Heading = angle + 180f;
        }

        // Damage player every 2 seconds
        if (Game.GameTime - lastSkeletonDamageTime >= 2000)
        {
            if (playerPed.Health > 0)
            {
                // 5 health every 2 s, floored at 0; against the boosted 1000 health that would
                // take 200 hits, about 400 s.
                playerPed.Health = Math.Max(0, playerPed.Health - 5);
            }
            lastSkeletonDamageTime = Game.GameTime;
        }
    }

    private void TeleportSkeletonAroundPlayer(Ped playerPed)
    {
        if (skeletonPed == null || !skeletonPed.Exists()) return;

        float angleRad = (float)(random.NextDouble() * Math.PI * 2.0);
        // NextDouble gives 0 up to but not including 1, so a draw of 0.5 puts the boss 5 m from
        // the player.
        float dist = (float)(random.NextDouble() * 6.0) + 2.0f; // 2.0 to 8.0 meters away

        float x = (float)Math.Cos(angleRad) * dist;
        float y = (float)Math.Sin(angleRad) * dist;

        Vector3 playerPos = playerPed.Position;
        // The height starts at the player's Z before being snapped to the ground, so the ground
        // probe starts near the player's level.
        Vector3 tpPos = new Vector3(playerPos.X + x, playerPos.Y + y, playerPos.Z);

        // Find ground Z coordinate to keep the skeleton on the ground
        tpPos.Z = GetGroundZ(tpPos) + 0.1f;

        // Set entity coordinates only
        skeletonPed.Position = tpPos;
    }

    /// <summary>
    /// Runs when a blood sequence ends; it ragdolls the player for 1500 ms and pushes them backward
    /// and upward.
    /// </summary>
    private void TriggerPushEvent(Ped playerPed)
    {
        // Ragdoll and throw the player backward
        playerPed.Ragdoll(1500, RagdollType.Normal);
        // Backward is the negated forward vector at 12 m/s, plus 4 m/s of upward speed.
        playerPed.Velocity = (-playerPed.ForwardVector * 12f) + new Vector3(0f, 0f, 4f);
    }

    /// <summary>
    /// Turns off gravity and collision on the prop in both ways, so it neither falls nor blocks the
    /// player.
    /// </summary>
    private void SetupGhostProp(Prop prop)
    {
        if (prop != null && prop.Exists())
        {
            prop.HasGravity = false;
            prop.IsCollisionEnabled = false;
            Function.Call(Hash.SET_ENTITY_HAS_GRAVITY, prop.Handle, false);
            Function.Call(Hash.SET_ENTITY_COLLISION, prop.Handle, false, false);
        }
    }

    /// <summary>
    /// Runs every tick after the zone logic, and also after a pause or reset, ending each effect
    /// once its duration has passed.
    /// </summary>
    private void HandleTimedEvents(Ped playerPed)
    {
        // Delete ghost cop cars after 2 seconds
        if (ghostCopsSpawned && Game.GameTime - ghostCopsSpawnTime >= 2000)
        {
            DeleteGhostCops();
        }

        // Stop fire after 3 seconds
        if (fireActive && Game.GameTime - fireStartTime >= 3000)
        {
            StopFire(playerPed);
        }

        // Manage Blood Effect / PTFX sequence (0.4s interval for 3.0s)
        if (isBloodFxActive)
        {
            // Spawn at most one blood effect every 0.4s
            if (Game.GameTime - lastBloodFxSpawnTime >= 400)
            {
                // Repeats the chosen effect every 400 ms; with frequent ticks, a 3000 ms sequence
                // fires about eight times.
                SpawnSinglePtfx(playerPed, chosenBloodEffect);
                lastBloodFxSpawnTime = Game.GameTime;
            }

            // The end check runs after the spawn check, so the last burst can still appear on the
            // tick the sequence ends.
            if (Game.GameTime - bloodFxStartTime >= 3000)
            {
                isBloodFxActive = false;
                // The push is applied only when a sequence runs its full 3 s; pausing or resetting
                // clears the flag first and skips it.
                TriggerPushEvent(playerPed);
            }
        }

        // Delete lanterns after 3 seconds
        if (lanternsSpawned && Game.GameTime - lanternsSpawnTime >= 3000)
        {
            DeleteLanterns();
        }

        // Stop flame particle vfx after 3.0 seconds
        if (flameFxActive && Game.GameTime - flameFxStartTime >= 3000)
        {
            StopFlameFx();
        }
    }

    /// <summary>
    /// Deletes only props that still exist, then always clears the list and the flag, so calling it
    /// on an empty list is harmless.
    /// </summary>
    private void DeleteGhostCops()
    {
        foreach (Prop cop in ghostCops)
        {
            if (cop != null && cop.Exists())
            {
                cop.Delete();
            }
        }
        ghostCops.Clear();
        ghostCopsSpawned = false;
    }

    private void DeleteLanterns()
    {
        foreach (Prop lantern in lanterns)
        {
            if (lantern != null && lantern.Exists())
            {
                lantern.Delete();
            }
        }
        lanterns.Clear();
        lanternsSpawned = false;
    }

    /// <summary>
    /// Stops each stored looped handle except -1, then forgets all of them.
    /// </summary>
    private void StopFlameFx()
    {
        foreach (int fx in flameFxHandles)
        {
            // Handles equal to -1 are skipped because they are not valid effects.
            if (fx != -1)
            {
                Function.Call(Hash.STOP_PARTICLE_FX_LOOPED, fx, false);
            }
        }
        flameFxHandles.Clear();
        flameFxActive = false;
    }

    /// <summary>
    /// The fire is stopped only while this script's fire flag is set, and the flag is cleared even
    /// if the player ped is gone.
    /// </summary>
    private void StopFire(Ped playerPed)
    {
        if (fireActive && playerPed != null && playerPed.Exists())
        {
            Function.Call(Hash.STOP_ENTITY_FIRE, playerPed);
        }
        fireActive = false;
    }

    /// <summary>
    /// Undoes player-facing changes but keeps timers and the one-time flags; a live boss has its
    /// health saved before deletion so it can return on re-entry.
    /// </summary>
    private void PauseHauntedState(Ped playerPed)
    {
        RestorePlayerHealth(playerPed);

        if (timecycleActive)
        {
            Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER);
            timecycleActive = false;
        }

        DeleteGhostCops();
        DeleteLanterns();
        StopFlameFx();
        StopFire(playerPed);
        isBloodFxActive = false;

        // Pause skeleton logic but do not over-write the persistent variables
        if (skeletonPed != null && skeletonPed.Exists())
        {
            if (skeletonPed.IsAlive)
            {
                // Saving here is what lets the respawn in OnTick restore a damaged boss rather
                // than a full 3000-health one.
                savedSkeletonHealth = skeletonPed.Health;
                skeletonPed.Delete();
            }
            // The reference is cleared even for a dead boss, which OnTick then reads as needing a
            // respawn while skeletonSpawned stays true.
            skeletonPed = null;
        }
        if (skeletonProp != null && skeletonProp.Exists())
        {
            skeletonProp.Delete();
        }
        skeletonProp = null;
    }

    /// <summary>
    /// Does everything PauseHauntedState does, and also clears the spawn flags, zone timers and
    /// saved boss health so the next visit starts over.
    /// </summary>
    private void ResetHauntedState(Ped playerPed)
    {
        RestorePlayerHealth(playerPed);

        if (timecycleActive)
        {
            Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER);
            timecycleActive = false;
        }

        DeleteGhostCops();
        DeleteLanterns();
        StopFlameFx();
        StopFire(playerPed);
        isBloodFxActive = false;

        // Cleanup Skeleton Boss
        if (skeletonPed != null && skeletonPed.Exists())
        {
            skeletonPed.Delete();
        }
        skeletonPed = null;
        skeletonSpawned = false;

        if (skeletonProp != null && skeletonProp.Exists())
        {
            skeletonProp.Delete();
        }
        skeletonProp = null;

        // With both timers at 0, the sound, prop and boss milestones count again from the next
        // entry.
        accumulatedZoneTime = 0;
        accumulatedSpookyEventTime = 0;
        ghostCopTriggered = false;
        soundPlayed = false;
        // Brings saved health back to the starting maximum so a fresh boss is not spawned already
        // damaged.
        savedSkeletonHealth = 3000;
    }

    /// <summary>
    /// Runs when the script stops; it reverses every change still active, including the cached
    /// sound player and the loaded particle asset.
    /// </summary>
    private void OnAborted(object sender, EventArgs e)
    {
        if (Game.Player != null && Game.Player.Character != null && Game.Player.Character.Exists())
        {
            RestorePlayerHealth(Game.Player.Character);
            StopFire(Game.Player.Character);
        }

        if (timecycleActive)
        {
            Function.Call(Hash.CLEAR_TIMECYCLE_MODIFIER);
        }

        DeleteGhostCops();
        DeleteLanterns();
        StopFlameFx();

        // Cleanup Skeleton Boss
        if (skeletonProp != null && skeletonProp.Exists()) skeletonProp.Delete();
        skeletonProp = null;
        if (skeletonPed != null && skeletonPed.Exists()) skeletonPed.Delete();
        skeletonPed = null;

        isBloodFxActive = false;

        if (spookySoundPlayer != null)
        {
            // The player is disposed and set to null so no later call uses a released instance.
            spookySoundPlayer.Dispose();
            spookySoundPlayer = null;
        }

        // Release PTFX asset
        if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "core"))
        {
            // The core asset is released only if it is loaded, because OnTick requested it while
            // the player was in the zone.
            Function.Call(Hash.REMOVE_NAMED_PTFX_ASSET, "core");
        }
    }
}
