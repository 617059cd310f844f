// The start: registers the game's scenes (built in code, as the scene files would hold them), then
// hands over to the stand-in's player loop, fed by an input script.
using System;
using System.IO;
using UnityStandIn;

namespace TopDown.Play
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = null;
            int seed = 0;
            string prefs = "playerprefs.json";
            string script = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--scene": scene = args[++i]; break;
                    case "--seed": seed = int.Parse(args[++i]); break;
                    case "--prefs": prefs = args[++i]; break;
                    default: script = args[i]; break;
                }
            }
            Scenes.Register();
            Host.Boot(typeof(TopDown.Core.PlayerController).Assembly, scene, seed, prefs);
            using TextReader input = script != null ? File.OpenText(script) : Console.In;
            Host.RunScript(input, Console.Out);
            return 0;
        }
    }
}
