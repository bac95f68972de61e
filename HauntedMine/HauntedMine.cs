/*
 * Runs a timed set of scare events while the player is inside a circular zone, all driven by one
 * tick handler that polls the player's position and wall-clock deadlines. Each event keeps its own
 * fields for spawned entities, flags and `DateTime` cooldowns, so they run independently and can
 * overlap. Models and particle assets are requested on one tick and used on a later tick once
 * loaded, so every spawn path waits for the player to still be in range. Entering the zone raises
 * the player's health and leaving restores it. Leaving also cancels an active skeleton event, and
 * aborting the script deletes whatever is still spawned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using GTA;
using GTA.Math;
using GTA.Native;

public class HauntedMine : Script {
    /// <summary>
    /// Copied from one of the two fixed film-noir sets by RandomizeFilmNoirLocation; OnTick reads
    /// only these copies.
    /// </summary>
    Vector3 activeFilmTrigger, activeFilmSpawn, activeFilmTarget;
    float activeFilmHeading;

    /// <summary>
    /// The skeleton trigger and spawn currently in use, picked from set 1 or set 2 by
    /// RandomizeSkeletonLocation.
    /// </summary>
    Vector3 activeSkelTrigger, activeSkelSpawn;
    readonly Vector3 zoneCenter = new Vector3(-487.0f, 1985.0f, 124.0f);
    readonly float zoneRadius = 129.0f;

    /// <summary>
    /// wasInRange detects the tick on which the player enters or leaves the zone; baseMaxHealth
    /// keeps the pre-entry max health so it can be restored on exit.
    /// </summary>
    bool wasInRange = false;
    int baseMaxHealth = 200;

    /// <summary>
    /// Sound files are looked up beside the running assembly; a missing file is skipped silently.
    /// </summary>
    readonly string soundFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HauntedSounds");
    readonly string[] soundFiles = new string[] { "sound01.wav", "sound02.wav" };

    /// <summary>
    /// MinValue means the first deadline check passes at once, though zone entry overwrites it
    /// before that check runs.
    /// </summary>
    DateTime nextSoundTime = DateTime.MinValue;

    /// <summary>
    /// Each trap keeps its own cooldown, so touching one trap does not block the others.
    /// </summary>
    readonly List<FireTrap> fireTraps = new List<FireTrap>() {
        new FireTrap(new Vector3(-542.67f, 1970.65f, 126.97f)),
        new FireTrap(new Vector3(-559.05f, 1889.38f, 123.06f)),
        new FireTrap(new Vector3(-487.94f, 1894.51f, 120.13f))
    };
    readonly float fireRadius = 1.2f;
    /// <summary>
    /// While true, no trap is checked; the fire is stopped once fireEndTime passes.
    /// </summary>
    bool isPlayerOnFire = false;
    DateTime fireEndTime = DateTime.MinValue;

    readonly Vector3 propZonePos = new Vector3(-534.79f, 1923.17f, 124.27f);
    readonly Vector3 propSpawnPos = new Vector3(-538.69f, 1905.81f, 122.70f);
    readonly Model lanternModel = new Model("m24_2_prop_m42_lantern_01b");
    readonly Model ghostModel = new Model("m23_1_prop_m31_ghostzombie_01a");
    readonly float propZoneRadius = 1.0f;

    /// <summary>
    /// A non-null spawnedProp also marks that the prop event is running and waiting for
    /// propDeleteTime.
    /// </summary>
    Prop spawnedProp = null;
    DateTime propDeleteTime = DateTime.MinValue;
    DateTime nextPropAllowed = DateTime.MinValue;

    readonly Vector3 filmNoirTrigger1 = new Vector3(-542.95f, 1902.8f, 123.09f);
    readonly Vector3 filmNoirSpawn1 = new Vector3(-565.47f, 1886.02f, 122.6f);
    readonly Vector3 filmNoirTarget1 = new Vector3(-556.11f, 1891.17f, 122.6f);
    readonly float filmNoirHeading1 = 303.0f;

    readonly Vector3 filmNoirTrigger2 = new Vector3(-499.86f, 1893.59f, 120.85f);
    readonly Vector3 filmNoirSpawn2 = new Vector3(-481.09f, 1894.92f, 119.64f);
    readonly Vector3 filmNoirTarget2 = new Vector3(-491.98f, 1894.38f, 120.29f);
    readonly float filmNoirHeading2 = 91.37f;

    readonly Model filmNoirModel = new Model("u_m_o_filmnoir");
    readonly float filmNoirRadius = 2.0f;

    /// <summary>
    /// spawnedFilmNoir is cleared when it reaches its target; isFilmNoirRunning changes from false
    /// (frozen, waiting) to true once fire is found near it.
    /// </summary>
    Ped spawnedFilmNoir = null;
    bool isFilmNoirRunning = false;
    DateTime filmNoirSpawnTime = DateTime.MinValue;
    bool isFilmNoirSoundTriggered = false;
    DateTime nextFilmNoirAllowed = DateTime.MinValue;

    readonly Vector3 juggTriggerPos = new Vector3(-458.51f, 2001.05f, 123.54f);
    readonly Vector3 juggSpawnPos = new Vector3(-448.38f, 2011.73f, 122.9f);
    readonly Vector3 juggRunTarget = new Vector3(-455.24f, 2004.81f, 123.0f);
    readonly Model juggModel = new Model("u_m_y_juggernaut_01");
    readonly float juggTriggerRadius = 2.0f;

    /// <summary>
    /// isJuggernautFinished is never reset, so the juggernaut event runs at most once per script
    /// session.
    /// </summary>
    Ped spawnedJuggernaut = null;
    bool isJuggernautFinished = false;
    DateTime juggSpawnTime = DateTime.MinValue;
    bool isJuggOnFireTriggered = false;

    readonly Vector3 petrolTriggerPos = new Vector3(-454.6f, 2041.99f, 122.79f);
    readonly float petrolTriggerRadius = 2.0f;
    bool isPetrolAssetRequested = false;
    bool isPetrolFireFinished = false;
    /// <summary>
    /// Zero means the looped petrol effect was never started; OnAborted relies on this.
    /// </summary>
    int petrolPtfxHandle = 0;

    readonly Vector3 skelTriggerPos1 = new Vector3(-470.79f, 2080.15f, 120.27f);
    readonly Vector3 skelSpawnPos1 = new Vector3(-472.97f, 2090.6f, 119.6f);

    readonly Vector3 skelTriggerPos2 = new Vector3(-431.98f, 2062.78f, 121.03f);
    readonly Vector3 skelSpawnPos2 = new Vector3(-423.0f, 2064.89f, 120f);

    readonly Model skelModel = new Model("ig_skeleton_01");
    readonly float skelTriggerRadius = 2.0f;

    Ped spawnedSkeleton = null;
    bool isSkelEventActive = false;
    bool isSkelOnFireTriggered = false;
    DateTime skelSpawnTime = DateTime.MinValue;
    DateTime skelEventEndTime = DateTime.MinValue;
    DateTime nextSkelThrowTime = DateTime.MinValue;
    /// <summary>
    /// nextSkelEventAllowed is pushed 80 s ahead both when the event times out and when the player
    /// leaves the zone mid-event.
    /// </summary>
    DateTime nextSkelEventAllowed = DateTime.MinValue;
    DateTime nextSkelDamageTime = DateTime.MinValue;

    /// <summary>
    /// Handles of barrels that have already had their launch roll during this zone visit; cleared
    /// on exit so they can roll again next visit.
    /// </summary>
    readonly HashSet<int> launchedBarrels = new HashSet<int>();
    readonly Random random = new Random();
    DateTime nextLaunchAllowed = DateTime.MinValue;

    /// <summary>
    /// A fixed trap position with its own re-arm time.
    /// </summary>
    class FireTrap {
        public Vector3 Position;
        public DateTime NextAllowedTime;
        public FireTrap(Vector3 pos) { Position = pos; NextAllowedTime = DateTime.MinValue; }
    }

    /// <summary>
    /// Interval 5 asks for a tick about every 5 ms; the random picks ensure the active trigger
    /// fields hold a real location before the first tick.
    /// </summary>
    public HauntedMine() {
        Tick += OnTick;
        Aborted += OnAborted;
        Interval = 5;
        RandomizeSkeletonLocation();
        RandomizeFilmNoirLocation();
    }

    /// <summary>
    /// 50/50 pick between the two skeleton sets; called again after each event ends, so the next
    /// one may be at the other spot.
    /// </summary>
    void RandomizeSkeletonLocation() {
        if (random.Next(2) == 0) {
            activeSkelTrigger = skelTriggerPos1;
            activeSkelSpawn = skelSpawnPos1;
        } else {
            activeSkelTrigger = skelTriggerPos2;
            activeSkelSpawn = skelSpawnPos2;
        }
    }

    /// <summary>
    /// 50/50 pick of trigger, spawn, run target and heading as one set, so the four values always
    /// match the same location.
    /// </summary>
    void RandomizeFilmNoirLocation() {
        if (random.Next(2) == 0) {
            activeFilmTrigger = filmNoirTrigger1;
            activeFilmSpawn = filmNoirSpawn1;
            activeFilmTarget = filmNoirTarget1;
            activeFilmHeading = filmNoirHeading1;
        } else {
            activeFilmTrigger = filmNoirTrigger2;
            activeFilmSpawn = filmNoirSpawn2;
            activeFilmTarget = filmNoirTarget2;
            activeFilmHeading = filmNoirHeading2;
        }
    }

    /// <summary>
    /// Uniform pick over soundFiles; Next(Length) yields 0 or 1 for the two entries.
    /// </summary>
    void PlayRandomSound() {
        PlaySpecificSound(soundFiles[random.Next(soundFiles.Length)]);
    }

    /// <summary>
    /// Playback starts without blocking the tick; any exception from the path or player is
    /// swallowed, so a bad sound file never interrupts the events.
    /// </summary>
    void PlaySpecificSound(string fileName) {
        try {
            string path = Path.Combine(soundFolder, fileName);
            if (File.Exists(path)) {
                using (SoundPlayer player = new SoundPlayer(path)) {
                    player.Play();
                }
            }
        } catch {}
    }

    /// <summary>
    /// Each block below is independent and runs every tick; order matters only where noted.
    /// </summary>
    void OnTick(object sender, EventArgs e) {
        Ped playerPed = Game.Player.Character;
        // No player ped means no event can be evaluated this tick.
        if (playerPed == null || !playerPed.Exists()) return;

        // Zone test is a sphere of radius 129 around zoneCenter; health, ambient sounds and
        // barrels depend on it.
        if (playerPed.Position.DistanceTo(zoneCenter) <= zoneRadius) {
            if (!wasInRange) {
                // Saved before raising, so the restore on exit returns the player's own value, not
                // 200.
                baseMaxHealth = playerPed.MaxHealth;
                playerPed.MaxHealth = 2000;
                playerPed.Health = 2000;
                PlayRandomSound();
                nextSoundTime = DateTime.Now.AddMinutes(4.0);
                wasInRange = true;
            }

            // Ambient sound repeats every 4 minutes while the player stays inside.
            if (DateTime.Now >= nextSoundTime) {
                PlayRandomSound();
                nextSoundTime = DateTime.Now.AddMinutes(4.0);
            }

            if (DateTime.Now >= nextLaunchAllowed) {
                // Only wooden barrels within 2 units of the player are considered.
                var nearbyBarrels = World.GetNearbyProps(playerPed.Position, 2.0f, new Model("prop_wooden_barrel"));
                foreach (var barrel in nearbyBarrels) {
                    if (barrel == null || !barrel.Exists()) continue;
                    // The handle is recorded before the roll, so each barrel gets exactly one
                    // 1-in-3 chance per zone visit, whether it launches or not.
                    if (!launchedBarrels.Contains(barrel.Handle)) {
                        launchedBarrels.Add(barrel.Handle);
                        if (random.Next(3) == 0) {
                            // Flattened away-from-player direction plus straight up, normalized
                            // again: a barrel 1 unit east gives (1,0,0)+(0,0,1) = (1,0,1),
                            // normalized to about (0.707,0,0.707), then scaled by 40, so it flies
                            // out at 45 degrees.
                            Vector3 dir = barrel.Position - playerPed.Position;
                            dir.Z = 0;
                            dir = dir.Normalized + Vector3.WorldUp;
                            dir = dir.Normalized;
                            barrel.ApplyForce(dir * 40.0f, new Vector3(), ForceType.MaxForceRot2);
                            nextLaunchAllowed = DateTime.Now.AddSeconds(30.0);
                            // Stops after one launch so only one barrel moves per 30-second
                            // cooldown.
                            break;
                        }
                    }
                }
            }
        }
        else {
            if (wasInRange) {
                // Restores max health and clamps current health, so the 2000 boost cannot be
                // carried out of the zone.
                playerPed.MaxHealth = baseMaxHealth;
                if (playerPed.Health > baseMaxHealth) playerPed.Health = baseMaxHealth;
                wasInRange = false;
                launchedBarrels.Clear();
                
                // The skeleton event is cut short on exit with the same cooldown and re-pick as a
                // normal timeout.
                if (isSkelEventActive) {
                    if (spawnedSkeleton != null && spawnedSkeleton.Exists()) spawnedSkeleton.Delete();
                    spawnedSkeleton = null;
                    isSkelEventActive = false;
                    nextSkelEventAllowed = DateTime.Now.AddSeconds(80.0); 
                    RandomizeSkeletonLocation(); 
                }
            }
        }

        if (!isPlayerOnFire) {
            foreach (var trap in fireTraps) {
                // Example: stepping within 1.2 units of a trap burns the player for 3 s and
                // disarms that trap for 60 s.
                if (playerPed.Position.DistanceTo(trap.Position) <= fireRadius && DateTime.Now >= trap.NextAllowedTime) {
                    Function.Call(Hash.START_ENTITY_FIRE, playerPed);
                    isPlayerOnFire = true;
                    fireEndTime = DateTime.Now.AddSeconds(3.0);
                    trap.NextAllowedTime = DateTime.Now.AddSeconds(60.0);
                    break;
                }
            }
        } else if (DateTime.Now >= fireEndTime) {
            // Runs only after the 3 s burn; the player keeps burning across ticks until then.
            Function.Call(Hash.STOP_ENTITY_FIRE, playerPed);
            isPlayerOnFire = false;
        }

        if (spawnedProp == null) {
            if (playerPed.Position.DistanceTo(propZonePos) <= propZoneRadius && DateTime.Now >= nextPropAllowed) {
                // The model is re-rolled each tick while waiting to load, so either model may be
                // requested and the one spawned may differ from the first request.
                Model selectedModel = random.Next(2) == 0 ? lanternModel : ghostModel;
                if (!selectedModel.IsLoaded) {
                    selectedModel.Request();
                } else {
                    spawnedProp = World.CreateProp(selectedModel, propSpawnPos, false, false);
                    // The prop exists for about 1 s; the next branch deletes it and starts a 70 s
                    // cooldown.
                    propDeleteTime = DateTime.Now.AddSeconds(1.0);
                }
            }
        } else if (DateTime.Now >= propDeleteTime) {
            if (spawnedProp.Exists()) spawnedProp.Delete();
            spawnedProp = null;
            nextPropAllowed = DateTime.Now.AddSeconds(70.0);
        }

        // Re-enters spawning if the ped was removed by something else, as well as after a finished
        // run.
        if (spawnedFilmNoir == null || !spawnedFilmNoir.Exists()) {
            if (DateTime.Now >= nextFilmNoirAllowed && playerPed.Position.DistanceTo(activeFilmTrigger) <= filmNoirRadius) {
                if (!filmNoirModel.IsLoaded) {
                    filmNoirModel.Request();
                } else {
                    spawnedFilmNoir = World.CreatePed(filmNoirModel, activeFilmSpawn, activeFilmHeading);
                    if (spawnedFilmNoir != null && spawnedFilmNoir.Exists()) {
                        filmNoirSpawnTime = DateTime.Now;
                        isFilmNoirSoundTriggered = false;
                        spawnedFilmNoir.BlockPermanentEvents = true;
                        spawnedFilmNoir.MaxHealth = 50000;
                        spawnedFilmNoir.Health = 50000;
                        // Alpha 30 out of 255 leaves the ped mostly transparent.
                        Function.Call(Hash.SET_ENTITY_ALPHA, spawnedFilmNoir, 30, false);
                        Function.Call(Hash.SET_ENTITY_PROOFS, spawnedFilmNoir, true, false, true, true, true, true, true, true); 
                        // The ped stays frozen in place until a fire appears near it.
                        Function.Call(Hash.FREEZE_ENTITY_POSITION, spawnedFilmNoir, true);
                        isFilmNoirRunning = false;
                    }
                }
            }
        } else {
            // The sound fires once, half a second after spawn.
            if (!isFilmNoirSoundTriggered && DateTime.Now >= filmNoirSpawnTime.AddMilliseconds(500.0)) {
                PlaySpecificSound("sound05.wav");
                isFilmNoirSoundTriggered = true;
            }

            if (!isFilmNoirRunning) {
                // Counts fires within 2 units of the ped; any fire there sets it burning and
                // running.
                int nearbyFires = Function.Call<int>(Hash.GET_NUMBER_OF_FIRES_IN_RANGE, spawnedFilmNoir.Position.X, spawnedFilmNoir.Position.Y, spawnedFilmNoir.Position.Z, 2.0f); 
                if (nearbyFires > 0) {
                    isFilmNoirRunning = true;
                    Function.Call(Hash.START_ENTITY_FIRE, spawnedFilmNoir);
                    // Same proof call as at spawn except the second flag, now true, plus
                    // invincibility while it burns.
                    Function.Call(Hash.SET_ENTITY_PROOFS, spawnedFilmNoir, true, true, true, true, true, true, true, true); 
                    Function.Call(Hash.SET_ENTITY_INVINCIBLE, spawnedFilmNoir, true);
                    Function.Call(Hash.FREEZE_ENTITY_POSITION, spawnedFilmNoir, false);
                    spawnedFilmNoir.Task.ClearAll();
                    // Speed 4.0 toward the target; -1 is passed as the timeout.
                    Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, spawnedFilmNoir, activeFilmTarget.X, activeFilmTarget.Y, activeFilmTarget.Z, 4.0f, -1, 0.0f, 0.0f);
                }
            }
            // Within 1 unit of the target the run ends: delete, 120 s cooldown and a new random
            // location.
            if (isFilmNoirRunning && spawnedFilmNoir.Position.DistanceTo(activeFilmTarget) <= 1.0f) {
                spawnedFilmNoir.Delete();
                spawnedFilmNoir = null;
                nextFilmNoirAllowed = DateTime.Now.AddSeconds(120.0);
                RandomizeFilmNoirLocation();
            }
        }

        if (!isJuggernautFinished) {
            // Spawning needs the player inside the 2-unit trigger, but the run and cleanup below
            // continue even after the player walks away.
            if (playerPed.Position.DistanceTo(juggTriggerPos) <= juggTriggerRadius) {
                if (spawnedJuggernaut == null || !spawnedJuggernaut.Exists()) {
                    if (!juggModel.IsLoaded) {
                        juggModel.Request();
                    } else {
                        spawnedJuggernaut = World.CreatePed(juggModel, juggSpawnPos, 140.0f);
                        if (spawnedJuggernaut != null && spawnedJuggernaut.Exists()) {
                            PlaySpecificSound("sound04.wav");
                            spawnedJuggernaut.BlockPermanentEvents = true; 
                            spawnedJuggernaut.MaxHealth = 50000;
                            spawnedJuggernaut.Health = 50000;
                            Function.Call(Hash.SET_ENTITY_PROOFS, spawnedJuggernaut, true, false, true, true, true, true, true, true);
                            Function.Call(Hash.SET_ENTITY_ALPHA, spawnedJuggernaut, 30, false);
                            spawnedJuggernaut.Task.ClearAll();
                            // The juggernaut starts running immediately, unlike the film-noir ped,
                            // and is set on fire 500 ms later.
                            Function.Call(Hash.TASK_GO_STRAIGHT_TO_COORD, spawnedJuggernaut, juggRunTarget.X, juggRunTarget.Y, juggRunTarget.Z, 4.0f, -1, 0.0f, 0.0f);
                            juggSpawnTime = DateTime.Now;
                            isJuggOnFireTriggered = false;
                        }
                    }
                }
            }

            if (spawnedJuggernaut != null && spawnedJuggernaut.Exists()) {
                // Health is topped up every tick, so damage before the proofs change cannot kill
                // it.
                if (spawnedJuggernaut.IsAlive) spawnedJuggernaut.Health = 50000;
                if (!isJuggOnFireTriggered && DateTime.Now >= juggSpawnTime.AddMilliseconds(500.0)) {
                    Function.Call(Hash.START_ENTITY_FIRE, spawnedJuggernaut);
                    Function.Call(Hash.SET_ENTITY_PROOFS, spawnedJuggernaut, true, true, true, true, true, true, true, true); 
                    Function.Call(Hash.SET_ENTITY_INVINCIBLE, spawnedJuggernaut, true);
                    isJuggOnFireTriggered = true;
                }
                // Reaching the run target ends the event permanently via isJuggernautFinished.
                if (spawnedJuggernaut.Position.DistanceTo(juggRunTarget) <= 1.0f) {
                    spawnedJuggernaut.Delete();
                    spawnedJuggernaut = null;
                    isJuggernautFinished = true;
                }
            }
        }

        // Two-step load: the first tick in range requests the asset, a later tick in range starts
        // the looped effect once it has loaded, then the event never repeats.
        if (!isPetrolFireFinished && playerPed.Position.DistanceTo(petrolTriggerPos) <= petrolTriggerRadius) {
            if (!isPetrolAssetRequested) {
                Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, "scr_finale1");
                isPetrolAssetRequested = true;
            } else if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, "scr_finale1")) {
                Function.Call(Hash.USE_PARTICLE_FX_ASSET, "scr_finale1");
                // The fire is placed at fixed coordinates near, not at, the trigger point; the
                // returned handle is kept for removal in OnAborted.
                petrolPtfxHandle = Function.Call<int>(Hash.START_PARTICLE_FX_LOOPED_AT_COORD, "scr_fin_fire_petrol_trev", -457.72f, 2047.93f, 122.30f, 0.0f, 0.0f, 0.0f, 1.0f, false, false, false, false);
                isPetrolFireFinished = true;
            }
        }

        if (!isSkelEventActive) {
            // Requires both the 80 s cooldown and the player within 2 units of the active skeleton
            // trigger.
            if (DateTime.Now >= nextSkelEventAllowed && playerPed.Position.DistanceTo(activeSkelTrigger) <= skelTriggerRadius) {
                if (!skelModel.IsLoaded) {
                    skelModel.Request();
                } else {
                    spawnedSkeleton = World.CreatePed(skelModel, activeSkelSpawn, 198.3f);
                    if (spawnedSkeleton != null && spawnedSkeleton.Exists()) {
                        PlaySpecificSound("sound03.wav");
                        spawnedSkeleton.BlockPermanentEvents = true; 
                        spawnedSkeleton.MaxHealth = 50000;
                        spawnedSkeleton.Health = 50000;
                        Function.Call(Hash.SET_ENTITY_PROOFS, spawnedSkeleton, true, false, true, true, true, true, true, true); 
                        Function.Call(Hash.SET_ENTITY_ALPHA, spawnedSkeleton, 30, false);
                        // Collision is off and the ped is frozen, so it acts only as a visual that
                        // is repositioned by code below.
                        Function.Call(Hash.SET_ENTITY_COLLISION, spawnedSkeleton, false, false); 
                        Function.Call(Hash.FREEZE_ENTITY_POSITION, spawnedSkeleton, true);
                        isSkelEventActive = true;
                        skelSpawnTime = DateTime.Now;
                        isSkelOnFireTriggered = false;
                        // Timeline: event lasts 30 s, the player is thrown every 10 s and loses
                        // health every 1 s.
                        skelEventEndTime = DateTime.Now.AddSeconds(30.0);
                        nextSkelThrowTime = DateTime.Now.AddSeconds(10.0);
                        nextSkelDamageTime = DateTime.Now.AddSeconds(1.0);
                    }
                }
            }
        } else {
            if (spawnedSkeleton != null && spawnedSkeleton.Exists()) {
                // Like the other spawns, fire starts 500 ms after creation, with the second proof
                // flag then set to true.
                if (!isSkelOnFireTriggered && DateTime.Now >= skelSpawnTime.AddMilliseconds(500.0)) {
                    Function.Call(Hash.START_ENTITY_FIRE, spawnedSkeleton);
                    Function.Call(Hash.SET_ENTITY_PROOFS, spawnedSkeleton, true, true, true, true, true, true, true, true); 
                    Function.Call(Hash.SET_ENTITY_INVINCIBLE, spawnedSkeleton, true);
                    isSkelOnFireTriggered = true;
                }

                // When the player gets 10 or more units away, the skeleton is moved 6 units in
                // front of them, turned to face them.
                if (playerPed.Position.DistanceTo(spawnedSkeleton.Position) >= 10.0f) {
                    spawnedSkeleton.Position = playerPed.Position + (playerPed.ForwardVector * 6.0f);
                    spawnedSkeleton.Heading = playerPed.Heading + 180.0f;
                }

                if (DateTime.Now >= nextSkelDamageTime) {
                    // Example: 25 per second across the 30 s event is about 30 hits, roughly 750
                    // health, well under the 2000 given in the zone.
                    playerPed.Health -= 25;
                    nextSkelDamageTime = DateTime.Now.AddSeconds(1.0);
                }
            }

            // The throw does not check the skeleton, so it still happens if the ped was removed
            // early but the event is active.
            if (DateTime.Now >= nextSkelThrowTime) {
                playerPed.CanRagdoll = true;
                Function.Call(Hash.SET_PED_TO_RAGDOLL, playerPed, 2000, 2000, 0, true, true, false);
                // Pushes the player backward and slightly upward while ragdolled for 2000 ms.
                playerPed.ApplyForce(-playerPed.ForwardVector * 20.0f + Vector3.WorldUp * 5.0f, new Vector3(), ForceType.MaxForceRot2);
                nextSkelThrowTime = DateTime.Now.AddSeconds(10.0);
            }

            // Timeout cleanup mirrors the zone-exit path: delete, 80 s cooldown, new random
            // location.
            if (DateTime.Now >= skelEventEndTime) {
                if (spawnedSkeleton != null && spawnedSkeleton.Exists()) spawnedSkeleton.Delete();
                spawnedSkeleton = null;
                isSkelEventActive = false;
                nextSkelEventAllowed = DateTime.Now.AddSeconds(80.0); 
                RandomizeSkeletonLocation(); 
            }
        }
    }

    /// <summary>
    /// Deletes each spawned entity still present and stops the petrol loop if it was started.
    /// </summary>
    void OnAborted(object sender, EventArgs e) {
        if (spawnedProp != null && spawnedProp.Exists()) spawnedProp.Delete();
        if (spawnedFilmNoir != null && spawnedFilmNoir.Exists()) spawnedFilmNoir.Delete();
        if (spawnedJuggernaut != null && spawnedJuggernaut.Exists()) spawnedJuggernaut.Delete();
        if (spawnedSkeleton != null && spawnedSkeleton.Exists()) spawnedSkeleton.Delete(); 
        if (petrolPtfxHandle != 0) Function.Call(Hash.REMOVE_PARTICLE_FX, petrolPtfxHandle, false);
    }
}
