using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Dralelor.RevitPlugin.Net;

/// <summary>
/// Happy Eyeballs connect. Resolves every address the hostname has, interleaves AAAA and
/// A candidates, and races their connects with a staggered head start: each candidate gets
/// 250ms to itself before the next one joins, so a working first path stays as fast as a
/// plain connect and a broken one only costs the head start instead of the whole TCP timeout.
///
/// Used as SocketsHttpHandler.ConnectCallback, so it applies to every HttpClient built
/// by PluginHttp.
/// </summary>
internal static class HappyEyeballs
{
    /// <summary>
    /// Each candidate gets this long alone before the next one starts. With three stalled
    /// candidates, the third starts at 500 ms.
    /// </summary>
    public static readonly TimeSpan AttemptDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// RFC 8305 section 4: interleave address families, starting with IPv6; addresses of
    /// any other family are dropped.
    /// </summary>
    internal static IReadOnlyList<IPAddress> Interleave(IReadOnlyList<IPAddress> addresses)
    {
        // Addresses that are neither IPv6 nor IPv4 match neither branch below, so they are
        // dropped.
        var v6 = new List<IPAddress>();
        var v4 = new List<IPAddress>();
        foreach (var a in addresses)
        {
            if (a.AddressFamily == AddressFamily.InterNetworkV6) v6.Add(a);
            else if (a.AddressFamily == AddressFamily.InterNetwork) v4.Add(a);
        }
        var ordered = new List<IPAddress>(v6.Count + v4.Count);
        var first = v6;
        var second = v4;
        // Alternates by index, then appends the longer list's tail. For example, v6 [a, b, c] and
        // v4 [d] give a, d, b, c. An empty input gives an empty list.
        for (var i = 0; i < Math.Max(first.Count, second.Count); i++)
        {
            if (i < first.Count) ordered.Add(first[i]);
            if (i < second.Count) ordered.Add(second[i]);
        }
        return ordered;
    }

    /// <summary>
    /// Connects a stream via Happy Eyeballs. Returns the connected socket with Nagle off so that
    /// small writes are not held back waiting for a full segment.
    /// </summary>
    internal static async Task<Socket> ConnectAsync(string host, int port, CancellationToken ct)
    {
        IReadOnlyList<IPAddress> candidates;
        // An IP literal skips DNS and becomes the only candidate.
        if (IPAddress.TryParse(host, out var literal))
        {
            candidates = [literal];
        }
        else
        {
            var resolved = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            candidates = Interleave(resolved);
        }

        // Zero usable addresses report HostNotFound. A single address connects directly, with no
        // head-start delay.
        if (candidates.Count == 0) throw new SocketException((int)SocketError.HostNotFound);
        if (candidates.Count == 1) return await ConnectOneAsync(candidates[0], port, ct).ConfigureAwait(false);

        // Linked so that caller cancellation stops every attempt. The finally block can then
        // cancel the losers without touching the caller's token.
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var attempts = new List<Task<Socket>>(candidates.Count);
        Socket? winner = null;
        try
        {
            for (var i = 0; i < candidates.Count; i++)
            {
                attempts.Add(ConnectOneAsync(candidates[i], port, raceCts.Token));
                // Wakes when any attempt finishes or the head start runs out. An attempt that
                // fails early also ends the wait, so the next candidate starts at once.
                var next = await Task.WhenAny(Task.WhenAny(attempts), Task.Delay(AttemptDelay, raceCts.Token)).ConfigureAwait(false);
                // Only the attempt branch produces a Task<Task<Socket>>. When the delay branch
                // wins, the loop moves on to start the next candidate.
                if (next is Task<Task<Socket>> finished)
                {
                    var task = await finished.ConfigureAwait(false);
                    if (task.IsCompletedSuccessfully)
                    {
                        winner = task.Result;
                        break;
                    }
                }
            }

            // Every candidate has started by now. Completed attempts are removed so WhenAny keeps
            // waiting on the rest.
            while (winner == null && attempts.Count > 0)
            {
                var task = await Task.WhenAny(attempts).ConfigureAwait(false);
                attempts.Remove(task);
                if (task.IsCompletedSuccessfully)
                {
                    winner = task.Result;
                    break;
                }

                if (attempts.Count == 0)
                {
                    // Every candidate failed. Throw the original exception rather than a merged one.
                    await task.ConfigureAwait(false);
                }
            }

            if (winner == null) throw new SocketException((int)SocketError.HostUnreachable);
            return winner;
        }
        finally
        {
            // Cancel the remaining attempts and dispose any socket that connected but did not win.
            raceCts.Cancel();
            // The continuation disposes every attempt that connected but is not the winner. If the
            // method threw and winner is null, that means all of them.
            foreach (var task in attempts)
            {
                _ = task.ContinueWith(
                    t =>
                    {
                        if (t.IsCompletedSuccessfully && !ReferenceEquals(t.Result, winner)) t.Result.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    private static async Task<Socket> ConnectOneAsync(IPAddress address, int port, CancellationToken ct)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true,
        };
        try
        {
            // On failure or cancellation the socket is disposed before rethrowing, so a losing
            // attempt leaves no open handle.
            await socket.ConnectAsync(new IPEndPoint(address, port), ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    internal static void TraceResolution(string host, IReadOnlyList<IPAddress> ordered) =>
        Trace.TraceInformation(
            $"[Dralelor.Net] {host} -> {string.Join(", ", ordered)} (racing, {AttemptDelay.TotalMilliseconds:F0}ms head start)");
}
