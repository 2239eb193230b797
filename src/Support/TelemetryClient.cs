/*
 * Collects telemetry events in memory, appends them as JSON lines to a spool file under the plugin
 * log folder, and ships that spool to the ingest endpoint in batches from one background loop.
 * Emit only enqueues an envelope. The loop started by Initialize moves the queue to the spool,
 * posts the oldest lines, and removes them from the file when the post is accepted. A named mutex
 * guards the spool so other plugin processes in the same session can share it. Initialize must run
 * before Emit has any effect, and Shutdown drains whatever is still queued.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Net;

namespace Dralelor.RevitPlugin.Support
{
    // The consumer side of plugin telemetry. Best-effort by construction: Emit
    // can never throw into caller flow; events are written to a local spool and
    // shipped from there in batches, backing off on failure.
    public sealed class TelemetryClient
    {
        private const string IngestPath = "/api/plugin-telemetry/events";
        private const int FlushIntervalSec = 10;
        private const int MaxBackoffSec = 300;
        private const int MaxBatch = 100;
        /// <summary>
        /// When appending would exceed this cap, the oldest lines are dropped first: 1990 on disk
        /// plus 30 new keeps the newest 2000.
        /// </summary>
        private const int MaxSpoolLines = 2000;
        private const int MaxValueLen = 512;
        /// <summary>
        /// The "Local\" prefix makes the mutex visible to every process in the current Windows
        /// session.
        /// </summary>
        private const string SpoolMutexName = @"Local\Dralelor.TelemetrySpool";

        /// <summary>
        /// While this is false, Initialize marks the client locally disabled and starts no
        /// consumer, so every Emit returns at once.
        /// </summary>
        internal static readonly bool IngestAvailable = false;

        private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan SpoolMutexWait = TimeSpan.FromSeconds(2);
        // One client for the process.
        private static readonly HttpClient Http = PluginHttp.CreateClient();

        private static readonly Lazy<TelemetryClient> _instance =
            new Lazy<TelemetryClient>(() => new TelemetryClient());
        public static TelemetryClient Instance => _instance.Value;

        private readonly ConcurrentQueue<TelemetryEnvelope> _queue = new ConcurrentQueue<TelemetryEnvelope>();
        private CancellationTokenSource _cts;
        private Task _consumer;
        private volatile bool _started;
        private volatile bool _localEnabled = true;
        private volatile bool _serverEnabled = true;
        /// <summary>
        /// Counts failed posts in a row; it sets the backoff delay and any accepted post resets it
        /// to zero.
        /// </summary>
        private int _consecutiveFailures;
        private Uri _endpoint;
        private string _spoolPath = "";

        // JSON with the envelope's snake_case property names (records have no
        // per-property attribute) — computed once, reused for all serialization.
        internal static readonly JsonSerializerOptions CompactJson =
            new JsonSerializerOptions { WriteIndented = false };

        private TelemetryClient() { }

        /// <summary>
        /// Both flags must be on; either one turning off stops new events at Emit.
        /// </summary>
        public bool IsEnabled => _localEnabled && _serverEnabled;

        // raw config values; ingest availability and URL validity are decided
        // here, not by the caller.
        public void Initialize(string httpBaseUrl, bool localEnabled)
        {
            // Only the first call takes effect; later calls return even if the first one left
            // telemetry disabled.
            if (_started) return;
            _started = true;

            if (!IngestAvailable)
            {
                _localEnabled = false;
                return;
            }
            _localEnabled = localEnabled;

            try
            {
                // Because IngestPath starts with a slash, it replaces any path on the base URL; a
                // null or malformed base throws here and is caught below.
                _endpoint = new Uri(new Uri(httpBaseUrl), IngestPath);
                _spoolPath = Path.Combine(PluginLogger.LogFolder, "telemetry-spool.jsonl");
            }
            catch
            {
                _localEnabled = false; // unresolvable URL: no consumer, no spool
                return;
            }

            // A locally disabled client keeps its endpoint but never starts the loop, so nothing
            // is spooled or posted.
            if (!_localEnabled) return;

            _cts = new CancellationTokenSource();
            _consumer = Task.Run(() => ConsumerLoopAsync(_cts.Token));
        }

        public void SetServerEnabled(bool enabled) => _serverEnabled = enabled;

        public void Emit(string eventType,
                         IEnumerable<(string key, string value)> props = null)
        {
            // Events emitted before Initialize, or while either flag is off, are dropped rather
            // than held.
            if (!_started || !IsEnabled) return;
            try
            {
                var dict = new Dictionary<string, string>();
                if (props != null)
                {
                    foreach (var (k, v) in props)
                    {
                        // Null or empty keys are skipped, a repeated key keeps its last value, and
                        // each value is cut to 512 characters.
                        if (string.IsNullOrEmpty(k)) continue;
                        dict[k] = Truncate(v);
                    }
                }

                // Only the queue is touched here; serialization and file I/O happen later on the
                // consumer task, which keeps Emit cheap for the caller.
                _queue.Enqueue(new TelemetryEnvelope(
                    Guid.NewGuid().ToString(),
                    TelemetryContext.InstallId,
                    TelemetryContext.SessionId,
                    TelemetryContext.AttemptId,
                    eventType,
                    DateTime.UtcNow.ToString("o"),
                    PluginVersionInfo.Current.Version,
                    PluginVersionInfo.Current.CommitHash,
                    TelemetryContext.RevitVersion,
                    TelemetryContext.Os,
                    dict));
            }
            catch
            {
                // best-effort: telemetry never throws into the plugin
            }
        }

        // Cancels the loop and drains whatever is queued to the spool.
        public void Shutdown()
        {
            try
            {
                _cts?.Cancel();
                // Writes anything still queued to the spool so a later session can ship it; the
                // cancelled loop may drain at the same time, and the concurrent queue hands each
                // event to only one of them.
                DrainQueueToSpool();
            }
            catch { }
        }

        // ---- consumer ----

        private async Task ConsumerLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The queue goes to disk before posting, so the batch read next already
                    // includes this cycle's events.
                    DrainQueueToSpool();
                    await TryFlushSpoolAsync(ct);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[Telemetry] consumer cycle error: " + ex.Message);
                }

                // The delay doubles with each failure: one failure waits 20 s, two 40 s, three 80
                // s, four 160 s, and five or more reach the 300 s cap.
                var delaySec = _consecutiveFailures > 0
                    ? Math.Min(FlushIntervalSec * Math.Pow(2, _consecutiveFailures), MaxBackoffSec)
                    : FlushIntervalSec;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            // Runs after cancellation ends the delay, so events queued during the last cycle still
            // reach the spool.
            DrainQueueToSpool(); // final drain on shutdown
        }

        private void DrainQueueToSpool()
        {
            if (_queue.IsEmpty) return;
            var lines = new List<string>();
            while (_queue.TryDequeue(out var env))
            {
                try { lines.Add(SerializeEnvelope(env)); }
                catch { /* one bad event must not cost the rest */ }
            }
            if (lines.Count == 0) return;

            WithSpoolLock(() =>
            {
                // The whole file is rewritten under the lock instead of appended, so the cap can
                // trim the oldest lines in the same step.
                var existing = File.Exists(_spoolPath)
                    ? new List<string>(File.ReadAllLines(_spoolPath))
                    : new List<string>();
                existing.AddRange(lines);
                File.WriteAllLines(_spoolPath, TrimSpool(existing, MaxSpoolLines));
            });
        }

        private async Task TryFlushSpoolAsync(CancellationToken ct)
        {
            var batch = new List<string>();
            // Only the first 100 lines, which are the oldest, are read; a longer spool is shipped
            // over several cycles.
            WithSpoolLock(() =>
            {
                if (File.Exists(_spoolPath))
                    batch = File.ReadLines(_spoolPath).Take(MaxBatch).ToList();
            });
            if (batch.Count == 0) return;

            // Spooled lines are already JSON objects, so they are joined into the request body
            // without being parsed again.
            var body = BuildBatchBody(batch);
            if (await PostAsync(body, ct))
            {
                _consecutiveFailures = 0;
                WithSpoolLock(() =>
                {
                    if (!File.Exists(_spoolPath)) return;
                    // remove what was shipped; keep anything appended meanwhile
                    var all = File.ReadAllLines(_spoolPath).Skip(batch.Count).ToList();
                    File.WriteAllLines(_spoolPath, all);
                });
            }
            else
            {
                // The spool is left as it is on failure, so the same batch is retried after the
                // backoff delay.
                _consecutiveFailures++;
            }
        }

        private async Task<bool> PostAsync(string body, CancellationToken ct)
        {
            if (_endpoint == null) return false; // no endpoint: nothing to ship to
            try
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
                {
                    Content = new ByteArrayContent(bytes)
                };
                request.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // The linked source cancels the post on shutdown or after 10 s, whichever comes
                // first; any exception, cancellation included, returns false.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(PostTimeout);
                using var resp = await Http.SendAsync(request, cts.Token);

                var sc = (int)resp.StatusCode;
                // Any other status, 200 included, counts as a failure and keeps the batch in the
                // spool.
                return sc == 204 || sc == 400; // 400's batch will never succeed: drop it
            }
            catch
            {
                return false;
            }
        }

        private void WithSpoolLock(Action action)
        {
            if (string.IsNullOrEmpty(_spoolPath)) return;
            using var mutex = new Mutex(false, SpoolMutexName);
            bool owned = false;
            try
            {
                // Waits up to 2 s; if the lock is not obtained, the action is skipped without
                // telling the caller. An abandoned mutex still grants ownership, so the action
                // runs.
                try { owned = mutex.WaitOne(SpoolMutexWait); }
                catch (AbandonedMutexException) { owned = true; }
                if (owned) action();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[Telemetry] spool op failed: " + ex.Message);
            }
            finally
            {
                // Released only when owned, since ReleaseMutex throws on a thread that does not
                // own the mutex.
                if (owned) mutex.ReleaseMutex();
            }
        }

        // ---- helpers ----

        private static string Truncate(string value)
        {
            if (value == null) value = "";
            // Null becomes empty; a 600-character value keeps its first 512 characters.
            return value.Length <= MaxValueLen ? value : value.Substring(0, MaxValueLen);
        }

        internal static string SerializeEnvelope(TelemetryEnvelope env) =>
            JsonSerializer.Serialize(env, CompactJson);

        internal static string BuildBatchBody(IReadOnlyList<string> envelopeJsonLines) =>
            "{\"events\":[" + string.Join(",", envelopeJsonLines) + "]}";

        /// <summary>
        /// Keeps the last cap lines: 2020 lines with a cap of 2000 returns the items at indices 20
        /// through 2019.
        /// </summary>
        internal static List<string> TrimSpool(List<string> lines, int cap) =>
            lines.Count <= cap ? lines : lines.GetRange(lines.Count - cap, cap);

        /// <summary>
        /// Properties serialize under their declared names, so these snake_case parameters become
        /// the JSON field names written to the spool and sent to the server.
        /// </summary>
        internal sealed record TelemetryEnvelope(
            string event_id,
            string install_id,
            string session_id,
            string attempt_id,
            string event_type,
            string event_ts,
            string plugin_version,
            string commit_hash,
            string revit_version,
            string os,
            Dictionary<string, string> properties);
    }
}
