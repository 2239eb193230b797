using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// The one file of paired clients. It lives in %AppData%, because a pairing belongs to one user
/// on this machine.
///
/// CACHED: the file is read from disk once and then held in memory. Every save refreshes the
/// cache.
/// </summary>
internal static class PairedClientStore {
    private static readonly JsonSerializerOptions JsonOpts = new() {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    private static readonly object Lock = new();

    /// <summary>null = not yet read from disk.</summary>
    private static List<ClientPairing.PairedClient>? _cache;

    internal static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Brand.Name, "paired-clients.json");

    /// <summary>
    /// Hands out the cached list itself. Save swaps in a new list instead of changing it, so a list
    /// returned earlier never sees a later save.
    /// </summary>
    internal static IReadOnlyList<ClientPairing.PairedClient> All() {
        lock (Lock) {
            if (_cache != null) return _cache;
            try {
                // A missing file is cached as empty and not checked again until a save.
                if (!File.Exists(StorePath)) { _cache = new List<ClientPairing.PairedClient>(); return _cache; }
                // A file holding JSON null deserializes to null and also reads as empty.
                _cache = JsonSerializer.Deserialize<List<ClientPairing.PairedClient>>(
                    File.ReadAllText(StorePath), JsonOpts) ?? new List<ClientPairing.PairedClient>();
            } catch (Exception ex) {
                // An unreadable store must not invent a paired client. Reading it as EMPTY is the
                // safe direction — the failure is "asks a question", never "lets a stranger write".
                Trace.TraceWarning($"[{Brand.Name}.Pairing] Could not read {StorePath} ({ex.Message}) — treating as NO " +
                    "paired clients. Every client will confirm each write until this is resolved.");
                // The failure is cached too, so the file is not re-read until a save replaces the
                // cache.
                _cache = new List<ClientPairing.PairedClient>();
            }
            return _cache;
        }
    }

    internal static bool Save(IReadOnlyCollection<ClientPairing.PairedClient> clients) {
        lock (Lock) {
            try {
                string? dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(clients, JsonOpts));
                // The cache changes only after the write succeeds. It holds a copy, so later
                // changes to the caller's collection do not reach it.
                _cache = new List<ClientPairing.PairedClient>(clients);
                Trace.TraceInformation($"[{Brand.Name}.Pairing] {clients.Count} paired client(s) saved to {StorePath}");
                return true;
            } catch (Exception ex) {
                // Reported as a failure, so the caller does not claim a pairing that was not stored.
                Trace.TraceError($"[{Brand.Name}.Pairing] Could not save {StorePath}: {ex.Message}");
                // The cache keeps its previous contents.
                return false;
            }
        }
    }

    /// <summary>
    /// Grants pairing to the client presenting <paramref name="presentedKey"/> and persists it.
    /// Returns false when there is no usable key or the grant could not be persisted. The caller
    /// must report that as a refusal, not silently drop the grant. A positive
    /// <paramref name="grantTtlMinutes"/> makes the grant bounded, and the entry then expires
    /// <paramref name="horizonDays"/> from now.
    /// </summary>
    internal static bool Remember(PipeConnectionInfo conn, string presentedKey,
        int? grantTtlMinutes = null, double horizonDays = 7) {
        // One clock for every stamp in the same save.
        var nowUtc = DateTime.UtcNow;
        var client = ClientPairing.Pair(conn, presentedKey, nowUtc);
        if (client == null) return false;
        // Null, zero or negative leaves the grant as Pair returned it. With the default horizon, a
        // grant made at 10:00 UTC expires 7 days later at 10:00.
        if (grantTtlMinutes is > 0)
            client = client with {
                GrantTtlMinutes = grantTtlMinutes,
                ExpiresAtUtc = nowUtc.AddDays(horizonDays)
            };
        return Save(ClientPairing.Upsert(All(), client));
    }

    /// <summary>Forget one client by key hash.</summary>
    internal static bool Forget(string keyHash) => Save(ClientPairing.Revoke(All(), keyHash));

    /// <summary>Forget everyone.</summary>
    internal static bool ForgetAll() => Save(Array.Empty<ClientPairing.PairedClient>());

    /// <summary>Test-only: put the cache in a known state without touching the real store.</summary>
    internal static void SeedForTests(IReadOnlyCollection<ClientPairing.PairedClient> clients) {
        lock (Lock) _cache = new List<ClientPairing.PairedClient>(clients);
    }
}
