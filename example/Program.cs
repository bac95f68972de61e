// Example host: plays Script Hook V .NET's part for the two Haunted scripts in the stand-in game,
// driven by commands read from standard input.
using System;
using System.Globalization;
using System.IO;
using GTA;
using GTA.Math;
using StandIn;

public static class Program
{
    private const string Usage = "usage: hour H | goto X Y Z [HEADING] | barrel X Y Z | hurt HANDLE AMOUNT | wait SECONDS | quit";

    public static void Main()
    {
        // Trimming the trailing separator makes GetDirectoryName yield the folder above the
        // executable's folder, and that folder becomes the working directory.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        // Each change is stamped with game time in seconds, so GameTime 1500 prints as "[    1.500
        // s]".
        Host.Changed += change => Console.WriteLine("[{0,9:0.000} s] {1}", Host.GameTime / 1000.0, change);
        // NewWorld clears the script list, so it must run before the scripts are loaded.
        Ped player = Host.NewWorld(Vector3.Zero);
        Host.Load(new HauntedForest());
        Host.Load(new HauntedMine());
        Console.WriteLine(Usage);

        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            float[] n = new float[words.Length];
            for (int i = 1; i < words.Length; i++)
            {
                // n[i] holds word i as a number. If any argument fails to parse, the words are
                // emptied, so the line gets the usage message.
                if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) words = new string[0];
            }
            // The command is the verb plus its argument count: "goto 1 2 3 90" becomes "goto 4",
            // and a wrong count falls through to usage.
            string command = words.Length > 0 ? words[0] + " " + (words.Length - 1) : "";
            if (command == "hour 1")
            {
                Host.ClockHours = (int)n[1];
            }
            else if (command == "goto 3" || command == "goto 4")
            {
                player.Position = new Vector3(n[1], n[2], n[3]);
                // After "goto 3", n has only four slots, so the heading is kept.
                player.Heading = n.Length > 4 ? n[4] : player.Heading;
                // The ground height follows the player's Z.
                Host.GroundZ = n[3];
            }
            else if (command == "barrel 3")
            {
                Host.PlaceProp("prop_wooden_barrel", new Vector3(n[1], n[2], n[3]));
            }
            else if (command == "hurt 2" && Host.Get((int)n[1]) != null)
            {
                Entity target = Host.Get((int)n[1]);
                // Invincible targets take no damage. Health is not clamped here, so it can drop
                // below 0.
                if (!target.IsInvincible) target.Health -= (int)n[2];
            }
            else if (command == "wait 1")
            {
                // Play blocks while frames run in real time.
                Host.Play(n[1]);
                Console.WriteLine("player at {0} heading {1:0}, health {2}/{3}, {4}", player.Position, player.Heading,
                    player.Health, player.MaxHealth, player.IsOnFire ? "on fire" : "not on fire");
            }
            else
            {
                Console.WriteLine(Usage);
            }
        }
        Console.WriteLine("unloading scripts");
        Host.Abort();
    }
}
