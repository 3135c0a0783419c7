// The example plays the host: it boots the stand-in game, loads the plugin as BepInEx's
// chainloader does, enters the world (the other game joins, the local player spawns), and then
// reads one input a line; after each line the game runs for half a second.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// How many lines of the terminal's chat buffer have already been printed; it persists
        /// across calls, so each ShowConsole prints only what came after.
        /// </summary>
        private static int s_shownLines;

        public static void Main(string[] args)
        {
            // The order matters: the game is booted before the plugin loads, and the world is
            // entered after, so the plugin sees the same startup sequence it would in the game.
            ValheimHost.Boot();
            ValheimHost.LoadPlugin<global::Disguise.Disguise>();
            ValheimHost.EnterWorld("Vigdis");
            PlayerLoop.Run(0.5f);
            ShowConsole();
            System.Console.WriteLine("Ready: type a console command (disguise help), tab <text>, peer, wait <seconds> or quit.");

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // Only the line's end is cut: "tab disguise " completes after the space.
                line = line.TrimStart().TrimEnd('\r', '\n');
                if (line.Trim().Length == 0)
                    continue;
                System.Console.WriteLine("> " + line);
                // The line is compared after trimming, so "quit " with trailing spaces also ends
                // the loop, and the world is still saved below.
                if (line.Trim() == "quit")
                    break;
                Run(line);
                ShowConsole();
            }
            ValheimHost.Quit();
            System.Console.WriteLine("World saved, plugin unloaded.");
        }

        private static void Run(string line)
        {
            string[] words = line.Split(' ');
            switch (words[0])
            {
                case "tab":
                    // The text is everything after "tab ", with its trailing spaces kept. For
                    // example, "tab disguise " passes "disguise " and asks for the next word,
                    // while a bare "tab" passes an empty string.
                    string text = line.Length > 4 ? line.Substring(4) : string.Empty;
                    System.Console.WriteLine("  " + string.Join("  ", ValheimHost.Terminal.TabOptions(text)));
                    PlayerLoop.Run(0.5f);
                    break;
                case "press":
                    // Every key named on the line is held down in the same single frame and then
                    // released together. For example, "press LeftShift W" makes both keys down at
                    // once.
                    KeyCode[] keys = words.Skip(1).Select(Key).ToArray();
                    foreach (KeyCode key in keys)
                        Input.Press(key);
                    PlayerLoop.Frame();
                    foreach (KeyCode key in keys)
                        Input.Release(key);
                    PlayerLoop.Run(0.5f);
                    break;
                case "hold":
                    // "hold <key> <seconds>" keeps the key down while the game runs for that many
                    // seconds of frames, then releases it.
                    Input.Press(Key(words[1]));
                    PlayerLoop.Run(float.Parse(words[2], CultureInfo.InvariantCulture));
                    Input.Release(Key(words[1]));
                    PlayerLoop.Run(0.5f);
                    break;
                case "scroll":
                    // The scroll amount is set before one frame runs, so that frame's update reads
                    // it.
                    Input.mouseScrollDelta = new Vector2(0f, float.Parse(words[1], CultureInfo.InvariantCulture));
                    PlayerLoop.Frame();
                    PlayerLoop.Run(0.5f);
                    break;
                case "peer":
                    System.Console.Write(ValheimHost.PeerGame.Describe());
                    break;
                case "wait":
                    PlayerLoop.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    System.Console.Write(WorldView.Describe() + Ui.Describe());
                    break;
                default:
                    // UI words (click, type, choose, hover, drag) are tried first; any other line
                    // is run as a console command.
                    if (!Ui.Handle(line))
                        ValheimHost.Terminal.TryRunCommand(line);
                    PlayerLoop.Run(0.5f);
                    break;
            }
        }

        /// <summary>
        /// Key names are matched without regard to case, so "leftshift" works. An unknown name
        /// throws from Enum.Parse.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>The console lines written since the last look.</summary>
        private static void ShowConsole()
        {
            var buffer = ValheimHost.Terminal.m_chatBuffer;
            // If the buffer ever has fewer lines than s_shownLines, nothing prints until it grows
            // past that count again.
            for (; s_shownLines < buffer.Count; s_shownLines++)
                System.Console.WriteLine("  | " + buffer[s_shownLines]);
        }
    }
}
