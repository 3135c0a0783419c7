// The example plays the host: it boots the stand-in game, loads the plugin as BepInEx's
// chainloader does, enters the world (the other game joins, the local player spawns), and then
// reads one input a line; after each line the game runs for half a second.
using System;
using System.Globalization;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        private static int s_shownLines;

        public static void Main(string[] args)
        {
            ValheimHost.Boot();
            ValheimHost.LoadPlugin<global::Disguise.Disguise>();
            ValheimHost.EnterWorld("Vigdis");
            PlayerLoop.Run(0.5f);
            ShowConsole();
            System.Console.WriteLine("Ready: type a console command (disguise help), tab <text>, wait <seconds> or quit.");

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                System.Console.WriteLine("> " + line);
                if (line == "quit")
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
                    string text = line.Length > 4 ? line.Substring(4) : string.Empty;
                    System.Console.WriteLine("  " + string.Join("  ", ValheimHost.Terminal.TabOptions(text)));
                    PlayerLoop.Run(0.5f);
                    break;
                case "wait":
                    PlayerLoop.Run(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                default:
                    ValheimHost.Terminal.TryRunCommand(line);
                    PlayerLoop.Run(0.5f);
                    break;
            }
        }

        /// <summary>The console lines written since the last look.</summary>
        private static void ShowConsole()
        {
            var buffer = ValheimHost.Terminal.m_chatBuffer;
            for (; s_shownLines < buffer.Count; s_shownLines++)
                System.Console.WriteLine("  | " + buffer[s_shownLines]);
        }
    }
}
