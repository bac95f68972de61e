// Stand-in for SHVDN's GTA.Script, GTA.Game and GTA.Player: only the members the Haunted scripts call.
// The stand-in's Host raises Tick and Aborted, as Script Hook V .NET does in the game.
using System;
using System.Threading;
using StandIn;

namespace GTA
{
    public abstract class Script
    {
        internal int LastTickTime;

        public event EventHandler Tick;
        public event EventHandler Aborted;

        public int Interval { get; set; }

        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        internal void RaiseTick()
        {
            if (Tick != null) Tick(this, EventArgs.Empty);
        }

        internal void RaiseAborted()
        {
            if (Aborted != null) Aborted(this, EventArgs.Empty);
        }
    }

    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        public Ped Character { get; private set; }
    }

    public static class Game
    {
        public static Player Player
        {
            get { return Host.Player; }
        }

        public static int GameTime
        {
            get { return Host.GameTime; }
        }
    }
}
