// Stand-in for SHVDN's GTA.Native (Function, Hash, InputArgument, OutputArgument): the natives the
// Haunted scripts call, each acting on the stand-in world kept by the Host.
using System;
using System.Linq;
using GTA.Math;
using StandIn;

namespace GTA.Native
{
    public enum Hash
    {
        ATTACH_ENTITY_TO_ENTITY,
        CLEAR_TIMECYCLE_MODIFIER,
        FREEZE_ENTITY_POSITION,
        GET_CLOCK_HOURS,
        GET_GROUND_Z_FOR_3D_COORD,
        GET_HASH_KEY,
        GET_HEADING_FROM_VECTOR_2D,
        GET_NUMBER_OF_FIRES_IN_RANGE,
        HAS_NAMED_PTFX_ASSET_LOADED,
        REMOVE_NAMED_PTFX_ASSET,
        REMOVE_PARTICLE_FX,
        REQUEST_NAMED_PTFX_ASSET,
        SET_ENTITY_ALPHA,
        SET_ENTITY_COLLISION,
        SET_ENTITY_HAS_GRAVITY,
        SET_ENTITY_INVINCIBLE,
        SET_ENTITY_PROOFS,
        SET_PED_CAN_RAGDOLL,
        SET_PED_RELATIONSHIP_GROUP_HASH,
        SET_PED_SUFFERS_CRITICAL_HITS,
        SET_PED_TO_RAGDOLL,
        SET_TIMECYCLE_MODIFIER,
        START_ENTITY_FIRE,
        START_PARTICLE_FX_LOOPED_AT_COORD,
        START_PARTICLE_FX_NON_LOOPED_ON_ENTITY,
        STOP_ENTITY_FIRE,
        STOP_PARTICLE_FX_LOOPED,
        TASK_GO_STRAIGHT_TO_COORD,
        USE_PARTICLE_FX_ASSET
    }

    public class InputArgument
    {
        internal object Value;

        internal InputArgument(object value)
        {
            Value = value;
        }

        public static implicit operator InputArgument(int value)
        {
            return new InputArgument(value);
        }

        public static implicit operator InputArgument(float value)
        {
            return new InputArgument(value);
        }

        public static implicit operator InputArgument(bool value)
        {
            return new InputArgument(value);
        }

        public static implicit operator InputArgument(string value)
        {
            return new InputArgument(value);
        }

        public static implicit operator InputArgument(Entity value)
        {
            return new InputArgument(value.Handle);
        }
    }

    public class OutputArgument : InputArgument
    {
        public OutputArgument() : base(null)
        {
        }

        public T GetResult<T>()
        {
            return (T)Value;
        }
    }

    public static class Function
    {
        private static string particleAsset;

        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            return (T)Invoke(hash, arguments);
        }

        private static object Invoke(Hash hash, InputArgument[] a)
        {
            Entity entity = a.Length > 0 && a[0].Value is int ? Host.Get((int)a[0].Value) : null;
            Ped ped = entity as Ped;
            switch (hash)
            {
                case Hash.GET_CLOCK_HOURS:
                    return Host.ClockHours;
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                    // The ground is one flat height everywhere. A query below it fails, and any
                    // other query gets that height whatever its X and Y are, unlike the game,
                    // which probes the map.
                    if (Float(a[2]) < Host.GroundZ) return false;
                    a[3].Value = Host.GroundZ;
                    return true;
                case Hash.GET_HASH_KEY:
                    return Joaat((string)a[0].Value);
                case Hash.GET_HEADING_FROM_VECTOR_2D:
                    double heading = System.Math.Atan2(-Float(a[0]), Float(a[1])) * 180.0 / System.Math.PI;
                    return (float)((heading + 360.0) % 360.0);
                case Hash.GET_NUMBER_OF_FIRES_IN_RANGE:
                    Vector3 center = new Vector3(Float(a[0]), Float(a[1]), Float(a[2]));
                    return Host.Entities.Count(e => e.IsOnFire && e.Position.DistanceTo(center) <= Float(a[3]));
                case Hash.REQUEST_NAMED_PTFX_ASSET:
                    // The asset counts as loaded at once, unlike the game, which loads it over
                    // later frames.
                    Host.LoadedAssets.Add((string)a[0].Value);
                    return null;
                case Hash.HAS_NAMED_PTFX_ASSET_LOADED:
                    return Host.LoadedAssets.Contains((string)a[0].Value);
                case Hash.REMOVE_NAMED_PTFX_ASSET:
                    Host.LoadedAssets.Remove((string)a[0].Value);
                    return null;
                case Hash.USE_PARTICLE_FX_ASSET:
                    // The asset stays set for every later effect, whereas the game applies it only
                    // to the next particle call.
                    particleAsset = (string)a[0].Value;
                    return null;
                case Hash.START_PARTICLE_FX_NON_LOOPED_ON_ENTITY:
                    Entity target = Host.Get((int)a[1].Value);
                    Host.StartEffect(particleAsset, (string)a[0].Value, target.Position, target.Handle, false);
                    return true;
                case Hash.START_PARTICLE_FX_LOOPED_AT_COORD:
                    Vector3 at = new Vector3(Float(a[1]), Float(a[2]), Float(a[3]));
                    return Host.StartEffect(particleAsset, (string)a[0].Value, at, 0, true).Handle;
                case Hash.STOP_PARTICLE_FX_LOOPED:
                case Hash.REMOVE_PARTICLE_FX:
                    Host.StopEffect((int)a[0].Value);
                    return null;
                case Hash.SET_TIMECYCLE_MODIFIER:
                    Host.SetTimecycle((string)a[0].Value);
                    return null;
                case Hash.CLEAR_TIMECYCLE_MODIFIER:
                    Host.SetTimecycle(null);
                    return null;
                case Hash.START_ENTITY_FIRE:
                case Hash.STOP_ENTITY_FIRE:
                    entity.IsOnFire = hash == Hash.START_ENTITY_FIRE;
                    return null;
                case Hash.SET_ENTITY_HAS_GRAVITY:
                    entity.HasGravity = (bool)a[1].Value;
                    return null;
                case Hash.SET_ENTITY_COLLISION:
                    entity.IsCollisionEnabled = (bool)a[1].Value;
                    return null;
                case Hash.SET_ENTITY_ALPHA:
                    entity.Alpha = (int)a[1].Value;
                    return null;
                case Hash.SET_ENTITY_PROOFS:
                    // Only the fire flag is kept, and the other proofs the game sets are dropped.
                    entity.IsFireProof = (bool)a[2].Value;
                    return null;
                case Hash.SET_ENTITY_INVINCIBLE:
                    entity.IsInvincible = (bool)a[1].Value;
                    return null;
                case Hash.FREEZE_ENTITY_POSITION:
                    entity.IsPositionFrozen = (bool)a[1].Value;
                    return null;
                case Hash.SET_PED_SUFFERS_CRITICAL_HITS:
                    ped.SuffersCriticalHits = (bool)a[1].Value;
                    return null;
                case Hash.SET_PED_CAN_RAGDOLL:
                    ped.CanRagdoll = (bool)a[1].Value;
                    return null;
                case Hash.SET_PED_RELATIONSHIP_GROUP_HASH:
                    ped.RelationshipGroup = (int)a[1].Value;
                    return null;
                case Hash.SET_PED_TO_RAGDOLL:
                    ped.Ragdoll((int)a[1].Value, RagdollType.Normal);
                    return null;
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                    // The bone and rotation arguments are ignored, and the offset is not turned
                    // with the parent, unlike in the game.
                    entity.AttachTo(Host.Get((int)a[1].Value), new Vector3(Float(a[3]), Float(a[4]), Float(a[5])));
                    return null;
                case Hash.TASK_GO_STRAIGHT_TO_COORD:
                    ped.Task.Target = new Vector3(Float(a[1]), Float(a[2]), Float(a[3]));
                    ped.Task.Speed = Float(a[4]);
                    return null;
            }
            // Any native not listed here throws, where the game would run it.
            throw new NotSupportedException(hash.ToString());
        }

        private static float Float(InputArgument argument)
        {
            return Convert.ToSingle(argument.Value);
        }

        // The game's string hash (Jenkins one-at-a-time over the lower-case string).
        private static int Joaat(string text)
        {
            uint hash = 0;
            foreach (char c in text.ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }
    }
}
