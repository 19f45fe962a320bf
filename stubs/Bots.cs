// Stand-in for the other mod whose AI bots this mod steers (not served by any registry here). A bot is a
// component with a mode and a goal; it does not move by itself: the host or a test moves it.
using System.Collections.Generic;
using UnityEngine;

namespace ThirdEyeBonelabMod.Bots
{
    public enum BotMode { Stand, Brain, Follow, Wander, Fists, Run }

    public sealed class Bot : Component
    {
        public BotMode mode { get; private set; }
        public Vector3 goal;
        public void SetMode(BotMode newMode) => mode = newMode;
    }

    public static class BotManager
    {
        public static List<Bot> All { get; } = new();
    }
}
