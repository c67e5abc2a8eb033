/*
 * Keeps a background loop connected to a local TCP endpoint, splits the incoming bytes at each
 * NUL, parses each piece as a CCRequest and raises OnRequestReceived for type 1 requests that
 * carry a code. Responses and menu visibility messages are serialized, ended with a NUL and
 * written under one lock. Start must run first; until a connection exists _stream is null and
 * sends are dropped. Stop cancels the loop and closes the socket, and Close clears the shared
 * client and stream after every attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RE2DotNet_CC
{
    /// <summary>
    /// TCP client of the Crowd Control app (SimpleTCP): UTF-8 JSON messages, each ended by one NUL
    /// byte. While the app is not there, it retries every few seconds.
    /// </summary>
    public class CCConnection : IDisposable
    {
        public const string Host = "127.0.0.1";
        public const int Port = 43384;
        /// <summary>
        /// Pause after a failed connect or a dropped connection before the next attempt.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Lets only one write run at a time, so the bytes of two messages never interleave on the
        /// stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private CancellationTokenSource? _cts;
        private TcpClient? _client;
        private NetworkStream? _stream;

        public event Action<CCRequest>? OnRequestReceived;

        public bool IsConnected => _client?.Connected ?? false;

        public void Start()
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Fire and forget; RunAsync catches the exceptions from connecting and reading itself.
            _ = Task.Run(() => RunAsync(token));
        }

        public void Stop()
        {
            // Cancel before Close so the read that Close interrupts is treated as a stop and
            // swallowed, not logged as a retry.
            _cts?.Cancel();
            Close();
        }

        public void Dispose()
        {
            Stop();
            _cts?.Dispose();
            _sendLock.Dispose();
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh client for each attempt, since a closed TcpClient cannot connect
                    // again.
                    var client = new TcpClient();
                    await client.ConnectAsync(Host, Port, token);
                    _client = client;
                    _stream = client.GetStream();
                    Logger.LogInfo($"CCConnection: Connected to Crowd Control at {Host}:{Port}");
                    // Returns when the peer closes; an exception thrown by an OnRequestReceived
                    // handler also lands in the catches below and leads to a reconnect.
                    await ReadLoopAsync(_stream, token);
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    Logger.LogInfo($"CCConnection: Not connected ({ex.Message}), retrying");
                }
                catch
                {
                }
                // Runs after every attempt, so SendAsync stops writing to a dead stream.
                Close();
                try { await Task.Delay(RetryDelay, token); } catch { }
            }
        }

        private async Task ReadLoopAsync(NetworkStream stream, CancellationToken token)
        {
            // Collects bytes across reads, so a message split over two reads, or a UTF-8 character
            // split between them, is decoded only once it is whole.
            var pending = new List<byte>();
            var buffer = new byte[4096];
            while (!token.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(buffer, token);
                if (read == 0) return;
                for (var i = 0; i < read; i++)
                {
                    if (buffer[i] != 0)
                    {
                        pending.Add(buffer[i]);
                        continue;
                    }
                    // A NUL ends the message; two NULs in a row give an empty string, which the
                    // deserializer rejects and HandleMessage logs.
                    var json = Encoding.UTF8.GetString(pending.ToArray());
                    pending.Clear();
                    // Handlers run on the read loop, so no more data is read until they return.
                    HandleMessage(json);
                }
            }
        }

        private void HandleMessage(string json)
        {
            try
            {
                var request = JsonSerializer.Deserialize<CCRequest>(json);
                // Only type 1 with a non-null code is passed on; everything else is dropped
                // silently.
                if (request?.Code != null && request.Type == 1)
                    OnRequestReceived?.Invoke(request);
            }
            catch (JsonException ex)
            {
                Logger.LogError($"CCConnection: Bad message - {ex.Message}");
            }
        }

        private void Close()
        {
            try { _client?.Close(); } catch { }
            _client = null;
            _stream = null;
        }

        public Task SendResponseAsync(CCResponse response) => SendAsync(JsonSerializer.Serialize(response));

        /// <summary>Shows (status 128) or hides (129) the given effects in Crowd Control's menu.</summary>
        public Task SendMenuVisibilityAsync(IEnumerable<string> effectCodes, bool visible) =>
            SendAsync(JsonSerializer.Serialize(new
            {
                id = 0,
                ids = effectCodes.ToArray(),
                status = visible ? (int)CCStatus.Visible : (int)CCStatus.NotVisible,
                type = (int)CCResponseType.EffectClass
            }));

        private async Task SendAsync(string json)
        {
            // Reads the field once so a Close on the loop's thread cannot null it mid-write; null
            // means not connected and the message is dropped.
            var stream = _stream;
            if (stream == null) return;
            var bytes = Encoding.UTF8.GetBytes(json + "\0");
            await _sendLock.WaitAsync();
            try
            {
                await stream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                Logger.LogError($"CCConnection: Send failed - {ex.Message}");
            }
            finally
            {
                // Released in finally so a failed write does not block later sends.
                _sendLock.Release();
            }
        }
    }

    public class CCRequest
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("viewer")] public string? Viewer { get; set; }
        [JsonPropertyName("type")] public int Type { get; set; }
        [JsonPropertyName("duration")] public long Duration { get; set; }
        [JsonPropertyName("requestID")] public string? RequestID { get; set; }
    }

    public class CCResponse
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("requestID")] public string? RequestID { get; set; }
        [JsonPropertyName("status")] public int Status { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("timeRemaining")] public long TimeRemaining { get; set; }
        [JsonPropertyName("type")] public int ResponseType { get; set; }
    }

    /// <summary>Status values of the Crowd Control protocol.</summary>
    public enum CCStatus
    {
        /// <summary>
        /// These numbers go on the wire as ints, so they must not change.
        /// </summary>
        Success = 0,
        Failure = 1,
        Unavailable = 2,
        Retry = 3,
        Paused = 6,
        Resumed = 7,
        Stopped = 8,
        Visible = 128,
        NotVisible = 129,
    }

    /// <summary>The statuses an effect answers with; the same numbers as CCStatus.</summary>
    public enum CCResponseStatus
    {
        Success = 0,
        Failure = 1,
        Unavailable = 2,
        Retry = 3,
    }

    /// <summary>The effect results HandleRequest reads; the same numbers as CCStatus.</summary>
    public enum EffectStatus
    {
        Success = 0,
        Failed = 1,
        Unavailable = 2,
        Retry = 3,
    }

    public enum CCResponseType
    {
        Effect = 0,
        EffectClass = 1,
    }
}
