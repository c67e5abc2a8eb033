// Stand-in for the game with REFramework.NET: builds the stand-in world, loads the plug-in,
// runs frames, prints every change the plug-in makes to the world, and takes typed commands.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using StandIn;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "RE2DotNet-CC.dll");
            World.Changed += Console.WriteLine;
            World.Build();
            var host = new PluginHost(Assembly.LoadFrom(path));
            Console.WriteLine($"[host] loading {path}");
            host.Start();
            Console.WriteLine("[host] plug-in started; commands: player leon|claire|ada|sherry, hp N, kill N, menu, load, state, ui, key up|down|left|right|space|alt, quit");

            var commands = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string? line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
                commands.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            var last = DateTime.Now;
            while (!commands.IsCompleted)
            {
                // Frames run after each command or each 50 ms wait, not at the game's frame rate,
                // with the real elapsed seconds as delta time.
                if (commands.TryTake(out var line, 50))
                {
                    if (line.Trim() == "quit") break;
                    Console.WriteLine(host.Command(line) ?? $"[host] unknown command: {line}");
                }
                var now = DateTime.Now;
                host.Frame((float)(now - last).TotalSeconds);
                last = now;
            }
            host.Stop();
            Console.WriteLine("[host] plug-in unloaded");
        }
    }
}
