/*
 * Reads the --seed and --client flags, builds one Game, then feeds it standard input line by line
 * until end of input, echoing each line so the output reads as a transcript.
 */
using System;

namespace Example
{
    /// <summary>
    /// The start: `dotnet run --project example [-- --seed N] [--client]`, then one command a line.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int seedAt = Array.IndexOf(args, "--seed");
            // Without --seed the tick count is used, so runs differ; --seed must be followed by an
            // integer.
            int seed = seedAt >= 0 ? int.Parse(args[seedAt + 1]) : Environment.TickCount;
            var game = new Game(AppContext.BaseDirectory, seed, Array.IndexOf(args, "--client") >= 0);
            Console.WriteLine("Ready. Commands: land N, endround, leave, disconnect, hold NAME VALUE, credits N, look M, use M, press KEYS SECONDS, wait SECONDS, status, luck X, die, recv NAME VALUES, sent, gift Y");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                game.Run(line);
            }
        }
    }
}
