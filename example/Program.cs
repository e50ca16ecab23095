// Starts the plug-in in the example host, prints what it registered, and shuts it down.
// Usage: dotnet run --project example -- [config folder]
using System;
using System.IO;
using CyriBex.Core;

namespace CyriBex.Farming.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            ExampleHost.Start(folder);
            foreach (string line in ExampleHost.Report()) Console.WriteLine(line);
            bool started = ModuleLife.Of("farming") == ModuleLife.State.Started;
            ExampleHost.Stop();
            return started ? 0 : 1;
        }
    }
}
