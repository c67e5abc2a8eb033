// Stand-in for the Crowd Control desktop app: a SimpleTCP server on 127.0.0.1:43384. It sends
// effect start requests and keeps every message the game sends (UTF-8 JSON, NUL-ended).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CrowdControl
{
    public sealed class CrowdControlServer : IDisposable
    {
        public const int DefaultPort = 43384;

        private readonly TcpListener _listener;
        private readonly List<string> _received = new();
        private readonly CancellationTokenSource _cts = new();
        private TcpClient? _client;
        private int _nextId;

        public CrowdControlServer(int port = DefaultPort)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Raised with each message the game sends, and with connection events.</summary>
        public event Action<string>? Output;

        public bool HasClient => _client?.Connected ?? false;

        public IReadOnlyList<string> Received
        {
            get { lock (_received) return _received.ToArray(); }
        }

        public void Start()
        {
            _listener.Start();
            _ = Task.Run(AcceptLoopAsync);
        }

        private async Task AcceptLoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
                catch { return; }
                _client?.Close();
                _client = client;
                Output?.Invoke("[cc] game connected");
                await ReadLoopAsync(client);
                if (_client == client) _client = null;
                Output?.Invoke("[cc] game disconnected");
            }
        }

        private async Task ReadLoopAsync(TcpClient client)
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                var stream = client.GetStream();
                int read;
                while ((read = await stream.ReadAsync(buffer, _cts.Token)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        if (buffer[i] != 0) { pending.Add(buffer[i]); continue; }
                        var json = Encoding.UTF8.GetString(pending.ToArray());
                        pending.Clear();
                        lock (_received) _received.Add(json);
                        Output?.Invoke("[cc] <- " + json);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>Sends a start request for an effect; returns its id, or 0 when no game is connected.</summary>
        public int SendStart(string code, long? durationMs = null, string viewer = "viewer")
        {
            var client = _client;
            if (client == null) return 0;
            var id = Interlocked.Increment(ref _nextId);
            // Every request here is a start (type 1) with a fresh GUID as requestID; this stub
            // never sends the test or stop requests that the Crowd Control app also sends.
            var request = new Dictionary<string, object>
            {
                ["id"] = id,
                ["code"] = code,
                ["viewer"] = viewer,
                ["type"] = 1,
                ["requestID"] = Guid.NewGuid().ToString(),
            };
            if (durationMs != null) request["duration"] = durationMs.Value;
            var json = JsonSerializer.Serialize(request);
            try
            {
                var bytes = Encoding.UTF8.GetBytes(json + "\0");
                lock (client) client.GetStream().Write(bytes);
            }
            catch
            {
                return 0;
            }
            Output?.Invoke("[cc] -> " + json);
            return id;
        }

        public void Dispose()
        {
            _cts.Cancel();
            _listener.Stop();
            _client?.Close();
        }
    }
}
