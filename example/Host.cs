using System;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;

namespace MimicExample
{
    /// <summary>
    /// The host's part, played with the stand-ins: the mod loader (finds and starts the mod), the game
    /// (frames, the player's camera, the world's boxes and the bots) and the player's hands on the menu.
    /// </summary>
    public sealed class Host
    {
        public const float FrameSeconds = 0.1f;

        public Host()
        {
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Physics.ClearBoxes();
            BotManager.All.Clear();
            Page.Root = new Page("Root", Color.white);
            Camera.main = new GameObject("Player").AddComponent<Camera>();
            Player.position = new Vector3(0f, 1.6f, 0f);
            Player.forward = new Vector3(0f, 0f, 1f);
        }

        public MelonMod Mod { get; private set; }
        public Transform Player => Camera.main.transform;

        /// <summary>A floor whose top lies just under the bots' feet, so rays between the player and a bot don't graze it.</summary>
        public void AddFloor() => Physics.AddBox(new Vector3(0f, -0.55f, 0f), new Vector3(200f, 1f, 200f));

        public Bot AddBot(Vector3 position)
        {
            var body = new GameObject("Bot " + BotManager.All.Count);
            body.transform.position = position;
            body.AddComponent<Renderer>();
            var bot = body.AddComponent<Bot>();
            BotManager.All.Add(bot);
            return bot;
        }

        /// <summary>Like the loader: finds the mod through the assembly's MelonInfo attribute and starts it.</summary>
        public void Start(string scene)
        {
            var info = Assembly.Load("MimicMod").GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.OnInitializeMelon();
            Mod.OnLateInitializeMelon();
            Mod.OnSceneWasLoaded(0, scene);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.time += FrameSeconds;
                Time.unscaledTime += FrameSeconds;
                Mod.OnUpdate();
            }
        }

        public void Quit() => Mod.OnDeinitializeMelon();

        /// <summary>The element at a path of names such as "Mimic > AI Control > Save All Data Now".</summary>
        public Element Find(string path)
        {
            Element current = Page.Root;
            foreach (var name in path.Split('>').Select(n => n.Trim()))
            {
                current = (current as Page)?.Elements.FirstOrDefault(e => e.Name == name)
                    ?? throw new ArgumentException("No menu element at '" + path + "'.");
            }
            return current;
        }

        public void Press(string path)
        {
            if (Find(path) is not FunctionElement function) throw new ArgumentException("'" + path + "' is not a function.");
            function.Press();
        }

        /// <summary>Sets a bool (true/false) or an enum (a member's name) and calls its callback, as the menu does.</summary>
        public void Set(string path, string value)
        {
            switch (Find(path))
            {
                case BoolElement toggle when bool.TryParse(value, out bool on): toggle.Set(on); break;
                case EnumElement choice when Enum.IsDefined(choice.Value.GetType(), value): choice.Set((Enum)Enum.Parse(choice.Value.GetType(), value)); break;
                default: throw new ArgumentException("'" + path + "' can't take the value '" + value + "'.");
            }
        }
    }
}
