// Stand-in for SHVDN's GTA.World and GTA.Model: only the members the Haunted scripts call,
// creating and finding entities in the stand-in world kept by the Host.
using System.Linq;
using GTA.Math;
using StandIn;

namespace GTA
{
    public struct Model
    {
        public Model(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsValid
        {
            get { return !string.IsNullOrEmpty(Name); }
        }

        public bool IsLoaded
        {
            get { return Host.LoadedModels.Contains(Name); }
        }

        public void Request()
        {
            // The model counts as loaded at once, unlike the game, which loads it over later
            // frames.
            if (IsValid) Host.LoadedModels.Add(Name);
        }

        public void MarkAsNoLongerNeeded()
        {
            Host.LoadedModels.Remove(Name);
        }
    }

    public static class World
    {
        public static Prop CreateProp(Model model, Vector3 position, Vector3 rotation, bool dynamic, bool placeOnGround)
        {
            if (!model.IsValid) return null;
            // The ground is one flat height here, not the map's surface.
            if (placeOnGround) position.Z = Host.GroundZ;
            return new Prop(model.Name, position, rotation.Z);
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            return CreateProp(model, position, Vector3.Zero, dynamic, placeOnGround);
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading)
        {
            return model.IsValid ? new Ped(model.Name, position, heading) : null;
        }

        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models)
        {
            return Host.Entities.OfType<Prop>()
                .Where(p => p.Position.DistanceTo(position) <= radius && models.Any(m => m.Name == p.Model))
                .ToArray();
        }
    }
}
