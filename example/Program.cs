/*
 * Builds a floor, one wall box and two bots through Host, starts the mod, then turns each input
 * line into one command. The first word picks the action and the rest of the trimmed line is its
 * argument. Menu commands hand a " > " path to the host, player and bot commands move objects
 * directly, and "frames" steps the simulation. Argument, format and index errors are printed and
 * the loop goes on, and both end of input and "quit" finish in host.Quit.
 */
using System;
using System.Globalization;
using System.Linq;
using BoneLib.BoneMenu;
using ThirdEyeBonelabMod.Bots;
using UnityEngine;

namespace MimicExample
{
    /// <summary>Starts the mod in a small world and reads the player's commands from standard input, one a line.</summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new Host();
            host.AddFloor();
            // The wall goes straight into Physics' static box list and spans x −1.5 to 1.5, y 0 to
            // 2 and z 2.75 to 3.25, so Raycast and CheckSphere report it.
            Physics.AddBox(new Vector3(0f, 1f, 3f), new Vector3(3f, 2f, 0.5f));
            host.AddBot(new Vector3(-4f, 0f, 12f));
            host.AddBot(new Vector3(5f, 0f, 15f));
            Console.WriteLine("World: floor, a wall at (0, 1, 3), player at " + host.Player.position + " facing +z.");
            PrintBots();
            host.Start("SampleScene");

            string line;
            // ReadLine gives null once input ends, which leaves the loop and reaches host.Quit
            // below, so piped input shuts down the same way "quit" does.
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // rest keeps the inner spaces of the argument, so a path such as "Mimic > AI
                // Control" arrives whole; for "press  A > B" it is "A > B".
                string rest = line.Trim().Substring(words[0].Length).Trim();
                try
                {
                    switch (words[0])
                    {
                        case "quit": host.Quit(); return;
                        case "menu": PrintPage(Page.Root, ""); break;
                        case "press": host.Press(rest); break;
                        case "set":
                            // Splitting at the last '=' lets the path hold '=' while the value
                            // cannot: "set A > B = true" gives path "A > B" and value "true".
                            int equals = rest.LastIndexOf('=');
                            if (equals < 0) throw new ArgumentException("Use: set A > B > C = VALUE");
                            host.Set(rest.Substring(0, equals).Trim(), rest.Substring(equals + 1).Trim());
                            break;
                        // A non-numeric or empty count makes int.Parse throw FormatException,
                        // which the catch below prints.
                        case "frames": host.Frames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                        case "player":
                            // Three numbers move the player and keep its facing. Six also set
                            // forward, which Transform normalizes, so "player 0 1 0 0 0 5" faces
                            // +z.
                            var p = Numbers(words, 3, 6);
                            host.Player.position = new Vector3(p[0], p[1], p[2]);
                            if (p.Length == 6) host.Player.forward = new Vector3(p[3], p[4], p[5]);
                            break;
                        case "bot":
                            var b = Numbers(words, 4, 4);
                            // The first number is cast to an index into BotManager.All, dropping
                            // any fraction (1.9 picks bot 1). The other three become the bot's new
                            // position.
                            BotManager.All[(int)b[0]].transform.position = new Vector3(b[1], b[2], b[3]);
                            break;
                        case "bots": PrintBots(); break;
                        // Passes build index 0 and the rest of the line as the scene name, as a
                        // level load would report them.
                        case "scene": host.Mod.OnSceneWasLoaded(0, rest); break;
                        default: throw new ArgumentException("Unknown command '" + words[0] + "'.");
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException)
                {
                    // Only exceptions that match the filter above are printed here. Other types
                    // are not caught by this loop.
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            host.Quit();
        }

        /// <summary>
        /// Accepts exactly fewest or most numbers after the command word and parses them with the
        /// invariant culture, so "1.5" reads the same under any locale. "player 1 2" fails with
        /// "'player' takes 3 or 6 numbers.". The result leaves out the command word, so "bot 1 0 0
        /// 5" gives [1, 0, 0, 5].
        /// </summary>
        private static float[] Numbers(string[] words, int fewest, int most)
        {
            if (words.Length - 1 != fewest && words.Length - 1 != most) throw new ArgumentException("'" + words[0] + "' takes " + fewest + (most > fewest ? " or " + most : "") + " numbers.");
            return words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
        }

        private static void PrintBots()
        {
            for (int i = 0; i < BotManager.All.Count; i++)
            {
                var bot = BotManager.All[i];
                // visible is true only when every renderer found on the bot is enabled, and also
                // when it has none, since All is true on an empty sequence.
                Console.WriteLine("Bot " + i + ": position " + bot.transform.position + ", mode " + bot.mode + ", goal " + bot.goal
                    + ", visible " + bot.GetComponentsInChildren<Renderer>(true).All(r => r.enabled).ToString().ToLowerInvariant());
            }
        }

        /// <summary>
        /// Walks the tree depth first without printing the page it is given. Each name is the
        /// parent path plus " &gt; ", the same path form that press and set take. Elements that are
        /// not pages, bools or enums are listed as functions.
        /// </summary>
        private static void PrintPage(Page page, string path)
        {
            foreach (var element in page.Elements)
            {
                string name = path + element.Name;
                switch (element)
                {
                    case Page child: Console.WriteLine("[page] " + name); PrintPage(child, name + " > "); break;
                    case BoolElement toggle: Console.WriteLine("[bool] " + name + " = " + toggle.Value.ToString().ToLowerInvariant()); break;
                    case EnumElement choice: Console.WriteLine("[enum] " + name + " = " + choice.Value); break;
                    default: Console.WriteLine("[function] " + name); break;
                }
            }
        }
    }
}
