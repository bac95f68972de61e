using System.Linq;
using GTA;
using GTA.Math;
using StandIn;

// Starts a new stand-in world with both scripts loaded, as the example host joins them.
public static class Scene
{
    public static Ped Start(Vector3 playerPosition)
    {
        Ped player = Host.NewWorld(playerPosition);
        // Every test runs both scripts, so each file's checks also hold with the other script
        // active.
        Host.Load(new HauntedForest());
        Host.Load(new HauntedMine());
        return player;
    }

    public static Entity[] All(string model)
    {
        return Host.Entities.Where(e => e.Model == model).ToArray();
    }
}
