/*
 * Command-line entry point that checks the arguments and passes the .xmind path and output
 * directory to one of two converters, returning that converter's exit code.
 */
using System;

namespace Xmind2UnityConfigCore
{
    /// <summary>
    /// Example: Example &lt;file.xmind&gt; &lt;outDir&gt; [--typed|--debug]; the exit code is the call's
    /// return value.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <file.xmind> <outDir> [--typed|--debug]");
                return 1;
            }

            // An empty output path makes XMindTypeExt.ToUnity write next to the .xmind file.
            var outDirPath = args.Length > 1 ? args[1] : "";
            var mode = args.Length > 2 ? args[2] : "";
            // Any other third argument, or none, falls through to TopicExt.
            if (mode == "--typed" || mode == "--debug")
                return XMindTypeExt.ToUnity(args[0], outDirPath, mode == "--debug");
            return TopicExt.ToUnity(args[0], outDirPath);
        }
    }
}
