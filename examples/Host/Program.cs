// Starts the plugin in its host: `Host [world file] [--client]`, then reads the player's input
// from standard input, a line each, until it ends.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GreydwarfWorkersHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<string> files = new List<string>(args);
            // Remove both tests for the --client flag and strips it wherever it appears, so the
            // first remaining argument, if any, is the world file; without one, world.txt beside
            // the executable is read.
            bool client = files.Remove("--client");
            string worldFile = files.Count > 0 ? files[0] : Path.Combine(AppContext.BaseDirectory, "world.txt");
            GameHost host = GameHost.Start(File.ReadAllLines(worldFile), client);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // At most two parts are kept, so "click Toggle map tracking" gives the command
                // click and the label "Toggle map tracking"; mouse and go split that rest again on
                // single spaces.
                string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                switch (words[0])
                {
                    case "look":
                        Console.Write(host.Look());
                        break;
                    case "click":
                        host.Click(words[1]);
                        break;
                    case "wait":
                        host.Wait(Number(words[1]));
                        break;
                    case "mouse":
                        string[] point = words[1].Split(' ');
                        Input.mousePosition = new Vector3(Number(point[0]), Number(point[1]), 0f);
                        host.RunFrames(1);
                        break;
                    case "go":
                        string[] target = words[1].Split(' ');
                        host.Go(Number(target[0]), Number(target[1]));
                        break;
                    default:
                        // Any other word is taken as a KeyCode name, e.g. F4 or Escape; Enum.Parse
                        // throws on a name that is not one, which ends the program.
                        host.Press(Enum.Parse<KeyCode>(words[0]));
                        break;
                }
            }

            return 0;
        }

        private static float Number(string text)
        {
            return float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
