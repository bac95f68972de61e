// Stand-in for the GTA V game and Script Hook V .NET's host side: the world's state (clock, ground,
// entities, models, particle assets and effects, timecycle), the player, the scripts it ticks frame
// by frame, and a report of each change made to the world. No physics, rendering, AI or networking.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GTA;
using GTA.Math;

namespace StandIn
{
    public sealed class Effect
    {
        public int Handle;
        public string Asset;
        public string Name;
        public Vector3 Position;
        public int EntityHandle;
        public bool Looped;
        public bool Active;
    }

    public static class Host
    {
        private static readonly Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
        private static readonly List<Script> scripts = new List<Script>();
        private static int nextHandle;

        public static event Action<string> Changed;

        public static int GameTime { get; private set; }
        public static int ClockHours { get; set; }
        public static float GroundZ { get; set; }
        public static string Timecycle { get; private set; }
        public static Player Player { get; private set; }
        public static readonly HashSet<string> LoadedModels = new HashSet<string>();
        public static readonly HashSet<string> LoadedAssets = new HashSet<string>();
        public static readonly List<Effect> Effects = new List<Effect>();

        public static IEnumerable<Entity> Entities
        {
            get { return entities.Values.ToList(); }
        }

        // A new, empty world at game time 0, noon, ground at 0, with the player's ped at the given point.
        public static Ped NewWorld(Vector3 playerPosition)
        {
            entities.Clear();
            scripts.Clear();
            LoadedModels.Clear();
            LoadedAssets.Clear();
            Effects.Clear();
            nextHandle = 0;
            GameTime = 0;
            ClockHours = 12;
            GroundZ = playerPosition.Z;
            Timecycle = null;
            Player = new Player(new Ped("player_zero", playerPosition, 0f));
            return Player.Character;
        }

        public static void Load(Script script)
        {
            scripts.Add(script);
        }

        // One frame of the given length: game time advances, tasked peds walk, and each script
        // whose Interval has passed is ticked.
        public static void RunFrame(int ms)
        {
            GameTime += ms;
            foreach (Ped ped in Entities.OfType<Ped>())
            {
                ped.Walk(ms);
            }
            foreach (Script script in scripts)
            {
                if (GameTime - script.LastTickTime >= script.Interval)
                {
                    script.LastTickTime = GameTime;
                    script.RaiseTick();
                }
            }
        }

        // Lets the game run in real time for that long, about 60 frames a second.
        public static void Play(double seconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            long last = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(16);
                long now = clock.ElapsedMilliseconds;
                RunFrame((int)(now - last));
                last = now;
            }
        }

        public static void Abort()
        {
            foreach (Script script in scripts)
            {
                script.RaiseAborted();
            }
        }

        public static Prop PlaceProp(string model, Vector3 position)
        {
            return new Prop(model, position, 0f);
        }

        public static Entity Get(int handle)
        {
            Entity entity;
            return entities.TryGetValue(handle, out entity) ? entity : null;
        }

        internal static int Add(Entity entity)
        {
            entities[++nextHandle] = entity;
            Report("created #" + nextHandle + " " + entity.Model + " at " + entity.Position);
            return nextHandle;
        }

        internal static void Remove(Entity entity)
        {
            if (entities.Remove(entity.Handle)) Report("deleted " + entity + " at " + entity.Position);
        }

        internal static Effect StartEffect(string asset, string name, Vector3 position, int entityHandle, bool looped)
        {
            Effect effect = new Effect { Handle = Effects.Count + 1, Asset = asset, Name = name, Position = position, EntityHandle = entityHandle, Looped = looped, Active = looped };
            Effects.Add(effect);
            Report("effect " + effect.Handle + " " + asset + "/" + name + (looped ? " started at " + position : " on #" + entityHandle));
            return effect;
        }

        internal static void StopEffect(int handle)
        {
            Effect effect = Effects.FirstOrDefault(e => e.Handle == handle && e.Active);
            if (effect == null) return;
            effect.Active = false;
            Report("effect " + handle + " " + effect.Name + " stopped");
        }

        internal static void SetTimecycle(string modifier)
        {
            if (Timecycle != modifier) Report("timecycle " + (modifier ?? "cleared"));
            Timecycle = modifier;
        }

        internal static void Report(string change)
        {
            if (Changed != null) Changed(change);
        }
    }
}
