// Stand-in for SHVDN's GTA.Entity, GTA.Ped, GTA.Prop and Ped.Task: the members the Haunted scripts call,
// over an entity of the stand-in world that keeps its own state and reports each change to the Host.
using System;
using GTA.Math;
using StandIn;

namespace GTA
{
    public enum RagdollType
    {
        Normal
    }

    public enum ForceType
    {
        MaxForceRot2
    }

    public abstract class Entity
    {
        private Vector3 position;
        private float heading;
        private int health = 200;
        private int maxHealth = 200;
        private bool isOnFire;
        private Vector3 velocity;

        internal Entity(string model, Vector3 position, float heading)
        {
            Model = model;
            this.position = position;
            Heading = heading;
            HasGravity = true;
            IsCollisionEnabled = true;
            Alpha = 255;
            Handle = Host.Add(this);
        }

        public int Handle { get; private set; }
        public string Model { get; private set; }
        public int Alpha { get; internal set; }
        public bool HasGravity { get; set; }
        public bool IsCollisionEnabled { get; set; }
        public bool IsFireProof { get; set; }
        public bool IsInvincible { get; internal set; }
        public bool IsPositionFrozen { get; internal set; }
        public Entity AttachedTo { get; private set; }
        public Vector3 LastForce { get; private set; }

        public bool Exists()
        {
            return Host.Get(Handle) == this;
        }

        public void Delete()
        {
            Host.Remove(this);
        }

        public Vector3 Position
        {
            get { return AttachedTo != null ? AttachedTo.Position + position : position; }
            set { position = value; }
        }

        public Vector3 Rotation
        {
            // Pitch and roll are always 0 here, unlike the game, which reports the entity's real
            // rotation.
            get { return new Vector3(0f, 0f, heading); }
        }

        // Degrees, 0 along +Y, counter-clockwise, as in the game.
        public float Heading
        {
            get { return heading; }
            set { heading = ((value % 360f) + 360f) % 360f; }
        }

        public Vector3 ForwardVector
        {
            get
            {
                double h = heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(h), (float)System.Math.Cos(h), 0f);
            }
        }

        public Vector3 GetOffsetPosition(Vector3 offset)
        {
            Vector3 forward = ForwardVector;
            Vector3 right = new Vector3(forward.Y, -forward.X, 0f);
            return Position + right * offset.X + forward * offset.Y + Vector3.WorldUp * offset.Z;
        }

        public int Health
        {
            get { return health; }
            set { Report(ref health, value, "health"); }
        }

        public int MaxHealth
        {
            get { return maxHealth; }
            set { Report(ref maxHealth, value, "max health"); }
        }

        public bool IsAlive
        {
            get { return health > 0; }
        }

        public bool IsOnFire
        {
            get { return isOnFire; }
            internal set
            {
                if (isOnFire != value) Host.Report(this + (value ? " catches fire" : " fire out"));
                isOnFire = value;
            }
        }

        public Vector3 Velocity
        {
            get { return velocity; }
            // The velocity is only stored and reported, and nothing moves, unlike in the game.
            set { velocity = value; Host.Report(this + " pushed, velocity " + value); }
        }

        public void ApplyForce(Vector3 direction, Vector3 rotation, ForceType forceType)
        {
            // Only the direction is recorded. The rotation and force type are ignored and the
            // entity does not move, unlike the game's physics push.
            LastForce = direction;
            Host.Report(this + " force " + direction);
        }

        internal void AttachTo(Entity parent, Vector3 offset)
        {
            position = offset;
            AttachedTo = parent;
        }

        private void Report(ref int field, int value, string name)
        {
            if (field != value) Host.Report(this + " " + name + " " + value);
            field = value;
        }

        public override string ToString()
        {
            return "#" + Handle + " " + Model;
        }
    }

    public sealed class Prop : Entity
    {
        internal Prop(string model, Vector3 position, float heading) : base(model, position, heading)
        {
        }
    }

    public sealed class Ped : Entity
    {
        private int ragdollEndTime = int.MinValue;

        internal Ped(string model, Vector3 position, float heading) : base(model, position, heading)
        {
            CanRagdoll = true;
            SuffersCriticalHits = true;
            Task = new TaskInvoker();
        }

        public bool CanRagdoll { get; set; }
        public bool BlockPermanentEvents { get; set; }
        public bool SuffersCriticalHits { get; internal set; }
        public int RelationshipGroup { get; internal set; }
        public TaskInvoker Task { get; private set; }

        public bool IsRagdoll
        {
            get { return Host.GameTime < ragdollEndTime; }
        }

        public void Ragdoll(int duration, RagdollType ragdollType)
        {
            if (!CanRagdoll) return;
            ragdollEndTime = Host.GameTime + duration;
            Host.Report(this + " ragdolls for " + duration + " ms");
        }

        // Walks one frame toward the task's point, unless frozen; the task ends on arrival.
        internal void Walk(int ms)
        {
            if (Task.Target == null || IsPositionFrozen) return;
            Vector3 toTarget = Task.Target.Value - Position;
            float step = Task.Speed * ms / 1000f;
            if (toTarget.DistanceTo(Vector3.Zero) <= step)
            {
                Position = Task.Target.Value;
                Task.ClearAll();
            }
            else
            {
                Position = Position + toTarget.Normalized * step;
            }
        }
    }

    public sealed class TaskInvoker
    {
        public Vector3? Target { get; internal set; }
        public float Speed { get; internal set; }

        public void ClearAll()
        {
            Target = null;
        }
    }
}
