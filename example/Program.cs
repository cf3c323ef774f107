// The example host: loads the plug-in, then plays the game's events read from standard input, one command a line.
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Commands commands = new Commands(Session.Load());
            // A fixed seed, so that the same commands give the same run.
            UnityEngine.Random.InitState(1);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                commands.Run(line);
            }
        }
    }
}
