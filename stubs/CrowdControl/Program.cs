// Stand-in for the Crowd Control desktop app. Each typed line `code [durationMs]` sends a start
// request to the connected game; every message the game sends is printed on one line.
using System;

namespace CrowdControl
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new CrowdControlServer();
            server.Output += Console.WriteLine;
            server.Start();
            Console.WriteLine($"[cc] listening on 127.0.0.1:{CrowdControlServer.DefaultPort}; type: code [durationMs], or quit");
            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                if (parts[0] == "quit") break;
                long? duration = parts.Length > 1 && long.TryParse(parts[1], out var ms) ? ms : null;
                if (server.SendStart(parts[0], duration) == 0)
                    Console.WriteLine("[cc] no game connected");
            }
        }
    }
}
