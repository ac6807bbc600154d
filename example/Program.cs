using System;

namespace Example
{
    /// <summary>
    /// The start: `host` or `client` [port]. Loads the mod and the round, connects, then runs one
    /// command a line from stdin and prints the status line after each.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool host = args.Length == 0 || args[0] != "client";
            ushort port = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)7777;
            var round = Round.Load(port);
            if (!round.Connect(host))
            {
                Console.WriteLine($"Could not connect to a host on port {port}.");
                return 1;
            }
            string line;
            while ((line = Console.ReadLine()) != null && round.Run(line))
            {
                Console.WriteLine(round.Status());
            }
            round.Quit();
            return 0;
        }
    }
}
