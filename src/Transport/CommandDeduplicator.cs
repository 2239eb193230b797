using System.Text.Json;

namespace Dralelor.RevitPlugin.Transport;

/// <summary>
/// A bounded window of seen keys, oldest evicted past the capacity.
/// This is transport redelivery suppression only.
/// </summary>
public sealed class CommandDeduplicator
{
    /// <summary>Keys remembered before the oldest is evicted.</summary>
    public const int Capacity = 512;

    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private readonly object _lock = new();

    /// <summary>
    /// True the first time a key is seen within the window, false on a repeat. Keys are never
    /// released on completion, only by eviction after 512 newer ones. Frame keys carry a req: or
    /// idem: prefix, so a request id and an idempotencyKey with the same text never collide.
    /// </summary>
    public bool TryBegin(string requestId)
    {
        // An empty id cannot be tracked; deduping on "" would collapse every request that lacks one.
        if (string.IsNullOrEmpty(requestId))
            return true;

        lock (_lock)
        {
            // Add returns false for a key already in the window, so the check and the insert are
            // one step under the lock.
            if (!_seen.Add(requestId))
                return false;

            _order.Enqueue(requestId);
            // The 513th distinct key evicts the oldest, after which that key can run again.
            while (_order.Count > Capacity)
                _seen.Remove(_order.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// Dedups a whole inbound frame.
    ///
    /// <para>For an <c>agent_dispatch</c> frame the key is its idempotencyKey when it carries one, so the
    /// same move delivered under a fresh request_id runs once. Any other frame, or one without a key, is
    /// keyed on its request_id.</para>
    /// </summary>
    public bool TryBeginFrame(string? action, string json, string? requestId) =>
        TryBegin(KeyFor(action == "agent_dispatch" ? ReadIdempotencyKey(json) : null, requestId));

    /// <summary>
    /// One window entry per command: the idempotencyKey when present, otherwise the request id,
    /// otherwise nothing to key on.
    /// </summary>
    internal static string? KeyFor(string? idempotencyKey, string? requestId) =>
        string.IsNullOrEmpty(idempotencyKey)
            ? (string.IsNullOrEmpty(requestId) ? null : "req:" + requestId)
            : "idem:" + idempotencyKey;

    /// <summary>The frame's own key, when it carries a string one; anything else reads as absent.</summary>
    internal static string? ReadIdempotencyKey(string json)
    {
        try
        {
            // Disposing returns the parser's pooled buffers. GetString copies the value out first,
            // so the result outlives the document.
            using var doc = JsonDocument.Parse(json);
            // A non-object root, a missing key, or a key that is not a string all read as absent,
            // and the frame falls back to its request_id.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("idempotencyKey", out var element)
                && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
        }
        catch (JsonException)
        {
            // An unreadable frame carries no key to dedup on.
            return null;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _seen.Clear();
            _order.Clear();
        }
    }

    public int Count
    {
        get { lock (_lock) return _seen.Count; }
    }
}
