using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Text;

namespace Dralelor.RevitPlugin.Logging;

public static class PluginLogger
{
    public static string LogFilePath { get; private set; } = "";
    public static string LogFolder   { get; private set; } = "";

    /// <summary>
    /// This is 5,242,880 bytes. A file exactly at the cap is not rotated.
    /// </summary>
    private const long MAX_LOG_SIZE_BYTES = 5 * 1024 * 1024; // 5 MB
    private const int CHECK_EVERY_N_WRITES = 100;

    private static bool _initialized = false;

    // ── Connect-events ring ──
    // Same disk dir as plugin.log; one UTC line per notable connect event,
    // newest 50 kept via read-modify-rewrite. Pre-init callers drop the
    // ring line silently (PluginLogger not up yet).
    private const int ConnectRingMaxLines = 50;
    public static string ConnectEventsPath { get; private set; } = "";
    private static readonly object _connectRingLock = new();

    public static void Initialize()
    {
        // Calling this again after success does nothing. If startup failed, _initialized stays
        // false and a later call retries.
        if (_initialized) return;

        try
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDir = Path.Combine(localApp, "Autodesk", "Revit", "Dralelor");
            Directory.CreateDirectory(logDir);

            LogFolder = logDir;
            LogFilePath = Path.Combine(logDir, "plugin.log");
            ConnectEventsPath = Path.Combine(logDir, "connect-events.log");

            // Rotate BEFORE the writer opens the file.
            RotateIfOversized(LogFilePath);

            // The listener calls this after a fallback reopen so LogFilePath keeps naming the file
            // actually written.
            void OnPathChanged(string path) => LogFilePath = path;

            StreamWriter writer;
            try
            {
                writer = OpenSharedAppend(LogFilePath);
            }
            catch
            {
                // Another process still holds the file. Fall back to a per-process file
                // so this process can still log — diagnostics must never go dark.
                LogFilePath = Path.Combine(logDir, $"plugin-{Environment.ProcessId}.log");
                // Example: process 4812 writes plugin-4812.log. If this open also throws, the
                // outer catch leaves the logger uninitialised.
                writer = OpenSharedAppend(LogFilePath);
            }

            var listener = new TimestampedFileTraceListener(
                writer,
                LogFilePath,
                MAX_LOG_SIZE_BYTES,
                CHECK_EVERY_N_WRITES,
                OnPathChanged);
            Trace.Listeners.Add(listener);
            // With AutoFlush set, every trace record reaches disk immediately, at the cost of a
            // flush per write.
            Trace.AutoFlush = true;

            _initialized = true;
            Trace.TraceInformation("[Dralelor] Logger initialized → " + LogFilePath);
            // This runs only after the listener is attached, so warnings from the sweep can reach
            // the log.
            SweepStaleDiagnosticTempFiles();
        }
        catch { /* Never throw — logging is a side-channel */ }
    }

    /// <summary>
    /// Opens a log file for appending with ReadWrite sharing so other tools can
    /// still open the log while this process writes to it.
    /// </summary>
    internal static StreamWriter OpenSharedAppend(string path)
    {
        // AppendData with FileMode.Append gives a write-only append handle. ReadWrite sharing also
        // lets another instance append to the same file.
        return new StreamWriter(
            FileSystemAclExtensions.Create(
                new FileInfo(path),
                FileMode.Append,
                FileSystemRights.AppendData,
                FileShare.ReadWrite,
                4096,
                FileOptions.None,
                null),
            new UTF8Encoding(false),
            65536) { AutoFlush = true };
    }

    /// <summary>
    /// Emit one machine-greppable structured event (see <see cref="StructuredLogLine"/>
    /// for the grammar). Goes to plugin.log always. <paramref name="ring"/> also appends
    /// to the 50-line connect-events ring, <paramref name="profileLog"/> to the profile log,
    /// and <paramref name="telemetry"/> forwards the event to the telemetry client.
    /// </summary>
    public static void LogEvent(
        string eventType,
        IEnumerable<(string Key, string Value)>? props = null,
        string? msg = null,
        bool ring = false,
        bool profileLog = false,
        bool telemetry = true)
    {
        try
        {
            // Session and attempt ids come from the live TelemetryContext at call time.
            string line = StructuredLogLine.Build(eventType, props, msg);
            Trace.TraceInformation(line);
            // The ring gets the same payload without the severity prefix, stamped in UTC instead
            // of local time.
            if (ring) AppendConnectEvent(line);
            if (profileLog) Support.ProfileLog.Append(line);
            // Alongside plugin.log, never instead.
            if (telemetry) Support.TelemetryClient.Instance.Emit(eventType, props);
        }
        catch { /* never throw — diagnostics are a side-channel */ }
    }

    /// <summary>Append one timestamped payload to <see cref="ConnectEventsPath"/>, keep the newest
    /// <see cref="ConnectRingMaxLines"/> lines. Never throws.</summary>
    internal static void AppendConnectEvent(string payload)
    {
        // This is empty until Initialize runs, so events logged before that are dropped from the
        // ring.
        if (string.IsNullOrEmpty(ConnectEventsPath)) return;
        try
        {
            string line = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z] {payload}";
            // The lock serialises ring rewrites only inside this process. Another process
            // rewriting the same file is not coordinated.
            lock (_connectRingLock)
            {
                var lines = File.Exists(ConnectEventsPath)
                    ? new List<string>(File.ReadAllLines(ConnectEventsPath))
                    : new List<string>();
                lines.Add(line);
                // Example: 50 lines on disk plus the new one makes 51, so the oldest single line
                // is dropped.
                if (lines.Count > ConnectRingMaxLines)
                    lines.RemoveRange(0, lines.Count - ConnectRingMaxLines);
                // The whole file is rewritten on each event, which the 50-line cap keeps small.
                File.WriteAllLines(ConnectEventsPath, lines);
            }
        }
        catch { /* best-effort — never disturb a connect */ }
    }

    /// <summary>Sweep diagnostic temp files older than a day, so files still in use are left alone.</summary>
    private static void SweepStaleDiagnosticTempFiles()
    {
        try
        {
            // This is a one-day cutoff on the last write time. A file still being written keeps a
            // recent timestamp and survives.
            var cutoffUtc = DateTime.UtcNow - TimeSpan.FromDays(1);
            foreach (var file in Directory.EnumerateFiles(
                         Path.GetTempPath(),
                         "dralelor-diag-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                        File.Delete(file);
                }
                catch
                {
                    // File may still be held open — never fail startup.
                }
            }
        }
        catch { /* best-effort — never fail startup */ }
    }

    /// <summary>
    /// Moves a log past the size cap to <c>.1</c> (replacing an older backup) before it is
    /// opened. NEVER throws or blocks startup.
    /// </summary>
    private static void RotateIfOversized(string logPath)
    {
        try
        {
            if (!File.Exists(logPath)) return;
            var fi = new FileInfo(logPath);
            if (fi.Length <= MAX_LOG_SIZE_BYTES) return;

            string backupPath = logPath + ".1";
            // Only one backup is kept. The previous .1 is deleted before the move.
            if (File.Exists(backupPath)) File.Delete(backupPath);
            File.Move(logPath, backupPath);
        }
        catch { /* never throw — rotation is best-effort */ }
    }

    /// <summary>
    /// A <see cref="TextWriterTraceListener"/> that prefixes every record with a wall-clock
    /// timestamp and severity, and checks the on-disk size every N writes to rotate the file.
    /// </summary>
    /// <remarks>
    /// A failing rotation is not silent: it writes one <c>log_rotation_deferred</c> Warning per
    /// deferral episode and backs off <see cref="DEFERRED_RETRY_CHECKS"/> checks before
    /// re-attempting. Every rotation branch writes at most ONE record, so a rotation can never
    /// recurse into itself.
    /// </remarks>
    internal sealed class TimestampedFileTraceListener : TextWriterTraceListener
    {
        /// <summary>
        /// Size checks between re-attempts after a FAILED rotation; the retry interval is
        /// CHECK_EVERY_N_WRITES × DEFERRED_RETRY_CHECKS writes (~1e4 with the defaults).
        /// </summary>
        internal const int DEFERRED_RETRY_CHECKS = 100;

        private readonly long _maxBytes;
        private readonly int _checkEvery;

        // The path is NOT readonly: after a failed reopen the per-process fallback path
        // is reported back through _onPathChanged.
        private readonly Action<string>? _onPathChanged;
        private string _path;
        /// <summary>
        /// This is updated with Interlocked because trace calls can come from several threads.
        /// </summary>
        private long _writeCount;

        // Write count from which the next rotation attempt is allowed after a failure.
        private long _nextAttemptAt;

        // One-shot per deferral episode: set on the first failed rotation (trace
        // emitted), cleared on the next success.
        private bool _deferralLogged;

        private readonly object _rotationLock = new();

        internal TimestampedFileTraceListener(
            StreamWriter writer,
            string path,
            long maxBytes,
            int checkEvery,
            Action<string>? onPathChanged = null)
            : base(writer)
        {
            _path = path;
            _maxBytes = maxBytes;
            _checkEvery = checkEvery;
            _onPathChanged = onPathChanged;
        }

        /// <summary>The file this listener currently appends to — after a fallback this is the
        /// per-process file, not the original path.</summary>
        internal string CurrentPath => _path;

        public override void TraceEvent(
            TraceEventCache? eventCache,
            string source,
            TraceEventType eventType,
            int id)
        {
            // Every overload routes through WriteFormatted, so each record gets the prefix and
            // counts toward the size check.
            WriteFormatted(eventType, string.Empty);
        }

        public override void TraceEvent(
            TraceEventCache? eventCache,
            string source,
            TraceEventType eventType,
            int id,
            string? message)
        {
            WriteFormatted(eventType, message ?? string.Empty);
        }

        public override void TraceEvent(
            TraceEventCache? eventCache,
            string source,
            TraceEventType eventType,
            int id,
            string? format,
            params object?[]? args)
        {
            string formatted;
            if (format is null)
            {
                formatted = string.Empty;
            }
            else if (args is null || args.Length == 0)
            {
                formatted = format;
            }
            else
            {
                try
                {
                    // A format string that doesn't match the args falls back to the raw format
                    // instead of throwing out of a trace call.
                    formatted = string.Format(format, args);
                }
                catch (FormatException)
                {
                    formatted = format;
                }
            }

            WriteFormatted(eventType, formatted);
        }

        public override void Write(string? message)
        {
            // Each Write becomes its own prefixed line. Partial writes are not joined.
            WriteFormatted(TraceEventType.Verbose, message ?? string.Empty);
        }

        public override void WriteLine(string? message)
        {
            WriteFormatted(TraceEventType.Verbose, message ?? string.Empty);
        }

        private void WriteFormatted(TraceEventType eventType, string message)
        {
            // The record is written before counting, so a record that triggers a rotation lands in
            // the old file.
            base.WriteLine(FormatLine(eventType, message));

            long count = Interlocked.Increment(ref _writeCount);
            // Example: with a value of 100, size checks happen at writes 100, 200, 300 and so on.
            // _nextAttemptAt starts at 0, so the first check always runs.
            if (count % _checkEvery != 0)
            {
                return;
            }

            // Always-armed size check with a backoff after a FAILED rotation: a failed
            // rotation schedules _nextAttemptAt forward, so rotation is retried once the
            // blocker clears instead of being a one-shot.
            if (count >= Interlocked.Read(in _nextAttemptAt))
                TryRotateInSession(count);
        }

        // Pure: timestamp prefix and upper-cased severity.
        private static string FormatLine(TraceEventType eventType, string message)
        {
            // This uses local wall-clock time with the invariant culture, unlike the UTC stamps in
            // the ring and audit files.
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            return $"[{ts}] [{eventType.ToString().ToUpperInvariant()}] {message}";
        }

        /// <summary>
        /// Size-check + rotate. Called ONLY every <see cref="CHECK_EVERY_N_WRITES"/> writes
        /// (never once per write), which bounds this type's I/O to one FileInfo metadata read
        /// per N writes while healthy. Every rotation branch writes at most ONE record.
        /// </summary>
        private void TryRotateInSession(long writeCount)
        {
            try
            {
                // This is a cheap check without the lock. Most checks end here while the file is
                // under the cap.
                var fileInfo = new FileInfo(_path);
                if (!fileInfo.Exists || fileInfo.Length <= _maxBytes)
                {
                    return;
                }

                lock (_rotationLock)
                {
                    // The size is checked again under the lock because another thread may have
                    // rotated in the meantime.
                    fileInfo = new FileInfo(_path);
                    if (fileInfo.Length <= _maxBytes)
                    {
                        return;
                    }

                    // Flush before closing so buffered lines stay in the file being moved.
                    Flush();
                    // Release our own handle so the move below can succeed.
                    Writer?.Close();

                    // Move, then open a new handle. If another process holds the file,
                    // the move fails and the rotation is deferred to a later check.
                    string? rotateFailure = null;
                    try
                    {
                        File.Move(_path, _path + ".1", overwrite: true);
                    }
                    catch (IOException blocked)
                    {
                        rotateFailure = blocked.GetType().Name;
                    }
                    catch (UnauthorizedAccessException blocked)
                    {
                        rotateFailure = blocked.GetType().Name;
                    }

                    // The writer was closed above, so it is reopened whether or not the move
                    // succeeded.
                    Writer = ReopenAfterRotation();

                    if (rotateFailure is null)
                    {
                        // A success ends the deferral episode, so the next failure logs a fresh
                        // warning.
                        _deferralLogged = false;
                        // No trace of a successful rotation: it would be a recursive log event.
                        return;
                    }

                    // Example: a failure at write 300 blocks the next attempt until write 300 +
                    // 100 × 100 = 10,300.
                    System.Threading.Interlocked.Exchange(
                        ref _nextAttemptAt,
                        writeCount + ((long)_checkEvery * DEFERRED_RETRY_CHECKS));

                    // One Warning per deferral episode; a record every retry interval would be noise.
                    if (_deferralLogged)
                    {
                        return;
                    }

                    _deferralLogged = true;
                    // base.WriteLine skips WriteFormatted, so this warning isn't counted and can't
                    // trigger another rotation.
                    base.WriteLine(FormatLine(
                        TraceEventType.Warning,
                        string.Create(
                            System.Globalization.CultureInfo.InvariantCulture,
                            $"[Dralelor] evt=log_rotation_deferred reason={rotateFailure} sizeBytes={fileInfo.Length} retryAfterWrites={(long)_checkEvery * DEFERRED_RETRY_CHECKS} (another process holds {Path.GetFileName(_path)}; appending past the limit)")));
                }
            }
            catch (IOException)
            {
                // Best-effort — never destabilise the host.
            }
            catch (UnauthorizedAccessException)
            {
                // ACL denial — the file simply stays past the cap.
            }
        }

        /// <summary>
        /// (Re)open the stream on the current path. If the open itself is refused, fall back to a
        /// per-process file (the <c>Initialize</c> fallback shape) rather than leaving a
        /// closed stream, which would kill all further logging. As a last resort
        /// <c>StreamWriter.Null</c> discards the data so the record path never throws.
        /// </summary>
        private StreamWriter ReopenAfterRotation()
        {
            try
            {
                return PluginLogger.OpenSharedAppend(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Example: plugin.log becomes plugin-4812.log. An existing fallback file gains a
                // second suffix, giving plugin-4812-4812.log.
                string dir = Path.GetDirectoryName(_path) ?? ".";
                _path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(_path)}-{Environment.ProcessId}.log");
                // Keeps PluginLogger.LogFilePath pointing at the file now written.
                _onPathChanged?.Invoke(_path);
                try
                {
                    return PluginLogger.OpenSharedAppend(_path);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                    // From here on, records are discarded silently until the process restarts.
                    return StreamWriter.Null;
                }
            }
        }
    }
}
