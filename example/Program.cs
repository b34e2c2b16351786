/*
 * Starts the example host: boots the game with the mod (flags --no-tools, --no-bundle,
 * --bundle-without=NAME[,NAME], --headless, --pools, --no-mixer, --no-particle-shaders), then reads
 * lines from standard input until `quit` or the end of input, running each and printing what the
 * game shows. The end of input quits too, so the plug-in is always destroyed.
 */
using System;

namespace DrainTarPit.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try { options = HostOptions.Parse(args); }
            catch (ArgumentException e)
            {
                System.Console.Error.WriteLine(e.Message);
                return 2;
            }
            Host host = Host.Boot(options, System.Console.WriteLine);
            host.TakeOutput();
            string line;
            while (!host.Quit && (line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;
                System.Console.WriteLine("> " + line);
                host.Do(line);
            }
            host.Shutdown();
            return 0;
        }
    }
}
