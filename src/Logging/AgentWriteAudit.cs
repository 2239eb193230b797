using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.Logging;

/// <summary>
/// Local, tamper-evident evidence chain for every Revit document write the agent runs.
/// Records are appended as NDJSON lines to a per-user file under
/// `%LOCALAPPDATA%\Autodesk\Revit\Dralelor\`.
/// v1 = hash CHAIN ONLY (no per-line HMAC); seq + chain make tampering, deletion and
/// reordering of earlier rows detectable.
/// Best-effort: an I/O failure must never break the write it records.
/// </summary>
public static class AgentWriteAudit
{
    /// <summary>
    /// One audit record. Order is the canonical hash pre-image — do not reorder.
    /// </summary>
    public sealed record AuditEntry(
        long Seq,
        string Ts,
        string RequestId,
        string Undo,
        string Mode,
        string Summary,
        int Changed,
        string PrevHash,
        string Hash);

    /// <summary>
    /// One static lock per process serialises seeding, hashing, appending and advancing the
    /// sequence and hash, so two writes never get the same seq or prevHash.
    /// </summary>
    private static readonly object Lock = new();
    // Named per-session mutex shared by every process that appends to the audit file. Created
    // lazily under Lock so a failure to open it stays inside Record's catch.
    private static System.Threading.Mutex? _fileMutex;
    // The file's length just after this process's last append; -1 until then.
    private static long _lengthAfterLastAppend = -1;
    /// <summary>
    /// Compact output keeps each record on a single line, which Verify, Find and seeding all rely
    /// on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
    };

    /// <summary>
    /// This is the prevHash of the first row (seq 0) and the value Verify starts from. It has the
    /// same 64-character length as a real hash.
    /// </summary>
    public const string GenesisHash =
        "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>
    /// Stays empty until the first Record call seeds the state.
    /// </summary>
    public static string AuditFilePath { get; private set; } = "";

    // Field separator for the canonical pre-image: ASCII Unit Separator — cannot appear in
    // any realistic summary/requestId/undo string, so the joined pre-image is unambiguous.
    private const char FieldSep = '\x1F';
    /// <summary>
    /// Seeding happens lazily on the first Record call, not when the class is loaded, so a process
    /// that never writes never touches the file.
    /// </summary>
    private static bool _seeded;
    private static long _nextSeq;
    private static string _lastHash = GenesisHash;

    /// <summary>
    /// Append one audit record. Returns the entry that was written, or null when recording failed.
    /// </summary>
    public static AuditEntry? Record(
        string requestId,
        string undo,
        string mode,
        string summary,
        int changed)
    {
        bool held = false;
        try
        {
            lock (Lock)
            {
                held = AcquireFileMutex();
                // Re-read the tail only when another process has appended since this one last did,
                // so its rows are chained.
                if (_seeded && new FileInfo(AuditFilePath) is var file && (!file.Exists || file.Length != _lengthAfterLastAppend))
                    _seeded = false;
                EnsureSeeded();
                // The timestamp string is hashed exactly as formatted. Stored rows carry their own
                // Ts, so verifying an old row never depends on this format.
                string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                long seq = _nextSeq;
                string prev = _lastHash;

                string line = BuildLine(seq, ts, requestId, undo, mode, summary, changed, prev);

                // Append first, then advance the state. If the append throws, _nextSeq and
                // _lastHash stay unchanged, and the next attempt reuses the same seq and prevHash.
                File.AppendAllText(AuditFilePath, line + "\n", new UTF8Encoding(false));
                _lengthAfterLastAppend = new FileInfo(AuditFilePath).Length;

                // Advance chain state
                _lastHash = ExtractHash(line);
                _nextSeq++;

                // PrevHash and Hash in the returned entry are the values now stored in the file.
                return new AuditEntry(seq, ts, requestId, undo, mode, summary, changed, prev, _lastHash);
            }
        }
        catch (Exception ex)
        {
            // A failure is only traced, and the caller gets null. The recorded write goes ahead
            // either way.
            System.Diagnostics.Trace.TraceWarning(
                "[AgentWriteAudit] Failed to record write '" + undo + "': " + ex.Message);
            return null;
        }
        finally
        {
            if (held) _fileMutex!.ReleaseMutex();
        }
    }

    // Must be called under Lock. Returns true once this thread owns the file mutex.
    private static bool AcquireFileMutex()
    {
        _fileMutex ??= new System.Threading.Mutex(false, "Local\\Dralelor.RevitPlugin.AgentWriteAudit");
        try
        {
            return _fileMutex.WaitOne();
        }
        catch (System.Threading.AbandonedMutexException)
        {
            // The previous owner exited without releasing; ownership passes to this thread.
            return true;
        }
    }

    /// <summary>
    /// Compute the canonical hash for one audit row: SHA-256 (lower hex) over the
    /// <see cref="FieldSep"/>-joined pre-image seq, ts, requestId, undo, mode, summary, changed,
    /// prevHash. The pre-image INCLUDES prevHash so altering, reordering, or removing any
    /// earlier entry breaks every later hash.
    /// </summary>
    public static string ComputeHash(
        long seq, string ts, string requestId, string undo,
        string mode, string summary, int changed, string prevHash)
    {
        // Field order and separator must match for every row ever written. Any change makes Verify
        // reject all existing rows.
        string preimage = string.Join(
            FieldSep,
            seq.ToString(),
            ts,
            requestId,
            undo,
            mode,
            summary,
            changed.ToString(),
            prevHash);
        var bytes = Encoding.UTF8.GetBytes(preimage);
        // ToHexString returns upper case. Lowercasing gives 64 lower-hex characters, the same form
        // as GenesisHash and the prefixes AuditEntryRef formats.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>Serialize one record as a compact (non-indented) NDJSON line with the hash fields.</summary>
    public static string BuildLine(
        long seq, string ts, string requestId, string undo,
        string mode, string summary, int changed, string prevHash)
    {
        string hash = ComputeHash(seq, ts, requestId, undo, mode, summary, changed, prevHash);
        var entry = new AuditEntry(seq, ts, requestId, undo, mode, summary, changed, prevHash, hash);
        // No naming policy is set, so the JSON keeps the record's property names. Verify, Find and
        // ExtractHash deserialize with default options and depend on those names.
        return JsonSerializer.Serialize(entry, JsonOpts);
    }

    /// <summary>
    /// Verify a sequence of raw audit lines. Returns <c>(true, -1)</c> when the chain is
    /// intact, <c>(false, firstBadSeq)</c> when an unreadable row or a chain or hash mismatch
    /// is found. Never called on the write path.
    /// </summary>
    public static (bool Ok, long FirstBadSeq) Verify(System.Collections.Generic.IEnumerable<string> lines)
    {
        string expectedPrev = GenesisHash;
        long expectedSeq = 0;
        foreach (var raw in lines)
        {
            // Blank lines are skipped here, matching EnsureSeeded, which leaves them out of the
            // sequence count.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            AuditEntry? entry;
            try
            {
                entry = JsonSerializer.Deserialize<AuditEntry>(raw);
            }
            catch (JsonException)
            {
                // An unreadable row has no Seq of its own, so it is reported at the position it
                // would hold (rows before it plus one).
                return (false, expectedSeq);
            }
            if (entry is null)
            {
                return (false, expectedSeq);
            }
            // The link check comes before the recompute, so a row cut out of the middle is
            // reported at the first row after the gap.
            if (entry.PrevHash != expectedPrev)
            {
                return (false, entry.Seq);
            }
            string computed = ComputeHash(
                entry.Seq, entry.Ts, entry.RequestId, entry.Undo,
                entry.Mode, entry.Summary, entry.Changed, entry.PrevHash);
            if (computed != entry.Hash)
            {
                return (false, entry.Seq);
            }
            // Only a fully verified row moves the expected link forward.
            expectedPrev = entry.Hash;
            expectedSeq++;
        }
        return (true, -1);
    }

    // Must be called under Lock.
    private static void EnsureSeeded()
    {
        if (_seeded) return;
        // This is the same folder PluginLogger uses for plugin.log.
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Autodesk", "Revit", "Dralelor");
        Directory.CreateDirectory(root);
        AuditFilePath = Path.Combine(root, "agent-writes.audit");

        if (File.Exists(AuditFilePath))
        {
            // The next seq continues from the count of non-blank lines. Example: 12 rows on disk
            // means the next row gets seq 12.
            var allLines = File.ReadAllLines(AuditFilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            _nextSeq = allLines.Count;
            // If the tail can't be parsed, the hash stays at genesis while seq keeps counting, so
            // a new chain segment starts mid-file.
            _lastHash = GenesisHash;
            if (allLines.Count > 0)
            {
                // Only the tail hash matters for forward continuity.
                try
                {
                    var tail = allLines[^1];
                    _lastHash = ExtractHash(tail);
                }
                catch (Exception  ex)
                {
                    // Tail parse failed — the next row chains from the genesis hash.
                    System.Diagnostics.Trace.TraceWarning(
                        "[AgentWriteAudit] Prior audit tail unreadable; starting new chain segment: " + ex.Message);
                }
            }
        }
        // This is set even when the tail was unreadable, so the file is read again only after
        // another process appends to it.
        _seeded = true;
    }

    /// <summary>
    /// Extracts the hash field from an audit line. A null deserialize result throws rather than
    /// silently resetting <c>_lastHash</c> to <c>GenesisHash</c>.
    /// </summary>
    private static string ExtractHash(string line)
    {
        // This throws on malformed JSON as well as on null. In Record that sends the failure to
        // the catch before the state moves on.
        var entry = JsonSerializer.Deserialize<AuditEntry>(line)
            ?? throw new InvalidDataException("audit line deserialized to null");
        return entry.Hash;
    }
}
