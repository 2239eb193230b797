using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// Named-pipe listener (<c>\\.\pipe\dralelor-revit-&lt;pid&gt;</c>) plus a per-process
/// rendezvous file the MCP server reads to find us. Per-user DACL + reject
/// network. Holds up to <see cref="MaxConcurrentClients"/> connections in
/// parallel.
/// </summary>
public sealed class PipeServer : IDisposable
{
    // Upper bound on simultaneous pipe instances (one per attached client).
    internal const int MaxConcurrentClients = 32;

    // Per-instance I/O buffer, also used for the stream reader and writer.
    internal const int PipeBufferBytes = 65536;

    // Anchor-loop resilience constants. A failed WaitForConnectionAsync on the
    // anchor is followed by a backoff so the loop cannot spin; every Nth
    // consecutive failure the anchor instance is recreated.
    private const int AnchorRetryBackoffMs = 200;
    /// <summary>
    /// With the 200 ms backoff, a recreate happens after about one second of continuous failures (5
    /// × 200 ms). The counter is not reset by a recreate, so recreates fall at failures 5, 10, 15
    /// and so on.
    /// </summary>
    private const int AnchorRecreateEvery = 5; // recreate every Nth consecutive failure

    private readonly string _revitVersion;
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;

    public string PipeName { get; }

    // %APPDATA%\Dralelor\mcp\pipes — per-user directory of rendezvous files. Each
    // Revit process drops `<revit-pid>.json` here once it owns its pipe name;
    // the MCP server enumerates the directory to discover live pipes across
    // multiple Revit instances.
    public static string RendezvousDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Dralelor", "mcp", "pipes");
    private string RendezvousPath => Path.Combine(RendezvousDir, $"{Environment.ProcessId}.json");

    public PipeServer(string revitVersion)
    {
        _revitVersion = revitVersion;
        PipeName = $"dralelor-revit-{Environment.ProcessId}";
    }

    public void Start()
    {
        // Returns immediately. Claiming the name happens in the background, so SecurityAlert may
        // fire after Start returns.
        _acceptLoop = Task.Run(RunAsync);
    }

    /// <summary>
    /// Raised (on a background thread) when the pipe name is found to be owned
    /// by another process, or when additional instances of our own pipe are
    /// denied. Subscribers use it to alert the user.
    /// </summary>
    public static event Action<string>? SecurityAlert;

    private async Task RunAsync()
    {
        // The claim has to come before the additional-instance loop starts. An instance created
        // without FirstPipeInstance would make this claim fail with access denied and raise a
        // false alert.
        var anchor = await ClaimNameAsync().ConfigureAwait(false);
        // On failure no rendezvous file is written and nothing listens, so clients cannot discover
        // this process.
        if (anchor is null) return; // the name could not be claimed

        // Door B is now ON for this Revit session: the rendezvous file is the
        // external signal that lets an MCP backend find and attach to us.
        // It is only published once the name is actually ours.
        WriteRendezvous();
        CleanStaleRendezvousFiles();

        System.Diagnostics.Trace.TraceInformation(
            $"[Dralelor.Pipe] Listening on \\\\.\\pipe\\{PipeName} " +
            $"({MaxConcurrentClients} concurrent clients)");

        // The anchor keeps servicing connections for the whole process lifetime,
        // while further instances accept additional clients in parallel.
        await Task.WhenAll(
            ServeAnchorForeverAsync(anchor),
            AcceptAdditionalInstancesAsync()).ConfigureAwait(false);
    }

    // Create the first pipe instance, retrying on transient failures.
    // Returning the live instance is what "owns" the pipe name and makes it real.
    private async Task<NamedPipeServerStream?> ClaimNameAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // With FirstPipeInstance set, any existing instance of the name fails this with
                // access denied. Other failures are retried every 500 ms until cancellation.
                return CreateInstance(PipeName, first: true);
            }
            catch (UnauthorizedAccessException ex)
            {
                // ERROR_ACCESS_DENIED on a pipe name we expect to own: another
                // process is squatting the name. Refuse to listen (fail safe) and
                // surface a visible alert.
                System.Diagnostics.Trace.TraceError(
                    $"[Dralelor.Pipe] SECURITY: pipe name '{PipeName}' is already owned by another " +
                    $"process — refusing to listen. Door B is DISABLED for this session. ({ex.Message})");
                RaiseSecurityAlert(
                    $"{Brand.DisplayName} could not open its local agent channel because another process on this " +
                    $"machine already owns the name '{PipeName}'.\n\n" +
                    $"This can mean another program has claimed it, or that someone is attempting to impersonate " +
                    $"{Brand.DisplayName} to intercept agent traffic.\n\n" +
                    $"AI agent features (Claude Code / Claude Desktop) are disabled for this Revit session. " +
                    $"Your model is untouched. Restart Revit; if it recurs, contact support.");
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                // Transient create failure: back off and retry.
                System.Diagnostics.Trace.TraceWarning(
                    $"[Dralelor.Pipe] Anchor create failed: {ex.Message}");
                try { await Task.Delay(500, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return null; }
            }
        }
        // Reached only when cancellation is requested before the name is claimed.
        return null;
    }

    // The claim instance serves incoming connections one at a time for the whole
    // process lifetime, so the pipe name stays claimed. A failed wait disconnects
    // the instance and backs off; every AnchorRecreateEvery consecutive failures
    // the instance is replaced with a fresh one.
    private async Task ServeAnchorForeverAsync(NamedPipeServerStream anchor)
    {
        int consecutiveFailures = 0;
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await anchor.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                    consecutiveFailures = 0;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException ex)
                {
                    // Broken pipe on accept. Only the first few and every 100th
                    // failure are logged.
                    consecutiveFailures++;
                    // Logs failures 1, 2 and 3, then 100, 200 and so on, so a persistent fault
                    // cannot flood the trace.
                    if (consecutiveFailures <= 3 || consecutiveFailures % 100 == 0)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            $"[Dralelor.Pipe] Anchor wait failed (x{consecutiveFailures}): {ex.Message}");
                    }
                    // The instance must be disconnected before it can wait for a connection again.
                    SafeDisconnect(anchor);
                    if (consecutiveFailures % AnchorRecreateEvery == 0)
                    {
                        try
                        {
                            // The replacement is created before the old instance is disposed, so
                            // this path always holds an open instance of the name. It passes
                            // first: false because instances already exist.
                            var fresh = CreateInstance(PipeName, first: false);
                            anchor.Dispose();
                            anchor = fresh;
                            System.Diagnostics.Trace.TraceInformation(
                                $"[Dralelor.Pipe] Anchor instance recreated after broken waits.");
                        }
                        catch (Exception cex)
                        {
                            // Keep using the existing instance; a later
                            // recreate attempt may succeed.
                            System.Diagnostics.Trace.TraceWarning(
                                $"[Dralelor.Pipe] Anchor recreate failed: {cex.Message}");
                        }
                    }
                    try
                    {
                        await Task.Delay(AnchorRetryBackoffMs, _cts.Token).ConfigureAwait(false);
                        continue;
                    }
                    catch (OperationCanceledException) { return; }
                }

                consecutiveFailures = 0;
                // The anchor serves one client inline and is then disconnected and reused rather
                // than disposed. While it is busy, other clients are accepted by the additional
                // instances.
                await ServeConnectionAsync(anchor).ConfigureAwait(false);
                SafeDisconnect(anchor);
            }
        }
        finally
        {
            anchor.Dispose();
        }
    }

    private static void SafeDisconnect(NamedPipeServerStream anchor)
    {
        try
        {
            if (anchor.IsConnected)
            {
                anchor.Disconnect();
            }
        }
        catch (Exception dex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[Dralelor.Pipe] Anchor disconnect failed: {dex.Message}");
        }
    }

    // Loop that creates + waits + spawns for each additional concurrent client.
    // Per-iteration flow:
    //   1. Block in WaitForConnectionAsync until a client arrives.
    //   2. Fire-and-forget ServeAndDispose to its own Task.
    //   3. Loop, creating the next listening instance.
    // NamedPipeServerStreamAcl.Create with maxNumberOfServerInstances =
    // MaxConcurrentClients allows up to that many pipe instances to exist
    // simultaneously, each independently accepting clients.
    private async Task AcceptAdditionalInstancesAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            try
            {
                server = CreateInstance(PipeName, first: false);
                await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);

                // Hand off this connection's lifetime to a detached Task; the
                // outer loop immediately creates the next listening instance.
                // ServeAndDisposeAsync owns disposing `server` in its finally —
                // so we just clear the local reference here to avoid a
                // double-dispose.
                var serving = server;
                // Clearing the local keeps the finally block from disposing a stream the detached
                // task is still using.
                server = null;
                // Not awaited. ServeConnectionAsync catches serve errors itself, and this loop
                // goes straight on to create the next listening instance.
                _ = ServeAndDisposeAsync(serving);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (UnauthorizedAccessException ex)
            {
                // We own this name (the anchor proves it), yet secondary instances are
                // denied — treat it as interference and stop accepting.
                System.Diagnostics.Trace.TraceError(
                    $"[Dralelor.Pipe] SECURITY: access denied opening an additional instance of " +
                    $"'{PipeName}', which this process owns. ({ex.Message})");
                RaiseSecurityAlert(
                    $"{Brand.DisplayName}'s local agent channel could not open additional connections, " +
                    $"even though this Revit session owns it.\n\n" +
                    $"One AI client can still connect; additional clients cannot. This is unexpected and may " +
                    $"indicate interference with the channel. Restart Revit; if it recurs, contact support.");
                // Stops only this loop. The anchor task keeps serving because WhenAll waits for
                // both.
                break;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    $"[Dralelor.Pipe] Accept-loop error: {ex.Message}");
                // Brief backoff to avoid a tight loop on persistent failures
                // (e.g. all instances disposed during shutdown).
                try { await Task.Delay(500, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                // Disposes only an instance that was never handed off, after a failed wait or a
                // cancellation.
                server?.Dispose();
            }
        }
    }

    // Single point of NamedPipeServerStream creation: always go through the ACL
    // factory (async I/O + per-user DACL), so every accept-loop iteration gets
    // the same security envelope.
    //
    // `first` toggles FILE_FLAG_FIRST_PIPE_INSTANCE. Only the initial anchor
    // instance sets it: with that flag, creation fails with ERROR_ACCESS_DENIED
    // whenever an instance of the name already exists, so the additional
    // instances must not set it.
    internal static NamedPipeServerStream CreateInstance(string pipeName, bool first)
    {
        var options = PipeOptions.Asynchronous;
        if (first)
        {
            options |= PipeOptions.FirstPipeInstance;
        }
        // Every instance passes the same MaxConcurrentClients, which Windows requires for all
        // instances of one name. The limit includes the anchor: with 32 instances open, the next
        // create throws and the accept loop backs off 500 ms.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            MaxConcurrentClients,
            PipeTransmissionMode.Byte,
            options,
            inBufferSize: PipeBufferBytes,
            outBufferSize: PipeBufferBytes,
            pipeSecurity: BuildPipeSecurity());
    }

    private static void RaiseSecurityAlert(string message)
    {
        try
        {
            // Handlers run synchronously on the calling background thread.
            SecurityAlert?.Invoke(message);
        }
        catch (Exception ex)
        {
            // Never let a subscriber's exception break the security path.
            System.Diagnostics.Trace.TraceWarning(
                $"[Dralelor.Pipe] SecurityAlert handler threw (ignored): {ex.Message}");
        }
    }

    private async Task ServeConnectionAsync(NamedPipeServerStream stream)
    {
        // Track which client is on this connection.
        var conn = PipeConnections.Register(stream);
        System.Diagnostics.Trace.TraceInformation($"[Dralelor.Pipe] Client connected: {conn.Label} (conn #{conn.ConnId})");
        try
        {
            await ServeClientAsync(stream, conn).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning($"[Dralelor.Pipe] Client serve error: {ex.Message}");
        }
        finally
        {
            // Runs on every exit path, including serve errors, so connection tracking and gate
            // state are always released.
            PipeConnections.Unregister(conn.ConnId);
            WriteGate.OnConnectionClosed(conn.ConnId);
            System.Diagnostics.Trace.TraceInformation($"[Dralelor.Pipe] Client disconnected: {conn.Label}");
        }
    }

    private async Task ServeAndDisposeAsync(NamedPipeServerStream stream)
    {
        try
        {
            await ServeConnectionAsync(stream).ConfigureAwait(false);
        }
        finally
        {
            stream.Dispose();
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream stream, PipeConnectionInfo conn)
    {
        // Mark this async flow as belonging to this connection.
        PipeConnections.Current.Value = conn.ConnId;

        // leaveOpen is required because the anchor stream is reused after Disconnect. Neither the
        // reader nor the writer may close it; the caller owns the stream's lifetime.
        using var reader = new StreamReader(stream, new UTF8Encoding(false), false, bufferSize: PipeBufferBytes, leaveOpen: true);
        // No BOM, AutoFlush and a fixed "\n" mean each response reaches the client at once as one
        // plain newline-terminated line.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(false), bufferSize: PipeBufferBytes, leaveOpen: true)
        {
            AutoFlush = true,
            NewLine = "\n",
        };

        while (stream.IsConnected && !_cts.IsCancellationRequested)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                break;
            }

            // Null means the client closed its end.
            if (line is null) break;
            // Blank lines get no response. Every non-blank request line gets exactly one response
            // line, in order.
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Requests on one connection are handled one at a time: the next line is not read
            // until this response is written. An exception here ends the connection in
            // ServeConnectionAsync.
            var responseJson = await PipeDispatcher.DispatchAsync(line).ConfigureAwait(false);
            try
            {
                await writer.WriteLineAsync(responseJson).ConfigureAwait(false);
            }
            catch (IOException)
            {
                break;
            }
        }
    }

    // DACL: grant full control to the current user SID; explicitly DENY the
    // NETWORK SID.
    internal static PipeSecurity BuildPipeSecurity()
    {
        var security = new PipeSecurity();
        using var identity = WindowsIdentity.GetCurrent();
        var userSid = identity.User
            ?? throw new InvalidOperationException("Cannot resolve current user SID for the pipe ACL.");
        security.AddAccessRule(new PipeAccessRule(
            userSid,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // DENY-first category cannot be silently bypassed by an Allow at lower priority.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));

        return security;
    }

    private void WriteRendezvous()
    {
        try
        {
            Directory.CreateDirectory(RendezvousDir);
            var payload = JsonSerializer.Serialize(new
            {
                pipeName = PipeName,
                pid = Environment.ProcessId,
                revitVersion = _revitVersion,
                startedAt = DateTimeOffset.UtcNow.ToString("O"),
            });
            // Writing a temp file and then moving it means a reader never sees a partial file.
            // overwrite replaces a leftover file for the same process id.
            var tmpPath = RendezvousPath + ".tmp";
            File.WriteAllText(tmpPath, payload);
            File.Move(tmpPath, RendezvousPath, overwrite: true);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[Dralelor.Pipe] Rendezvous write failed: {ex.Message}");
        }
    }

    // Remove rendezvous files whose PIDs are no longer running. Called once
    // at startup; cheap on a directory of handful of files.
    private static void CleanStaleRendezvousFiles()
    {
        try
        {
            if (!Directory.Exists(RendezvousDir)) return;
            foreach (var path in Directory.GetFiles(RendezvousDir, "*.json"))
            {
                var fname = Path.GetFileNameWithoutExtension(path);
                // Only files named by a numeric process id are considered; anything else is left
                // alone.
                if (!int.TryParse(fname, out var pid)) continue;
                if (pid == Environment.ProcessId) continue;
                try
                {
                    // Throws ArgumentException only when no process has that id, so files of
                    // running processes are kept. Any other exception ends the whole scan through
                    // the outer catch.
                    System.Diagnostics.Process.GetProcessById(pid);
                }
                catch (ArgumentException)
                {
                    File.Delete(path);
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"[Dralelor.Pipe] Stale-file cleanup failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // Cancels first so the accept and serve loops stop, then removes the rendezvous file so
        // the pipe is no longer discoverable.
        _cts.Cancel();
        try
        {
            File.Delete(RendezvousPath);
        }
        catch (IOException)
        {
            // The file may be held open briefly by a reader; stale files are
            // removed by CleanStaleRendezvousFiles on the next Revit start.
        }
        catch (UnauthorizedAccessException)
        {
            // Same as IOException above. Stale files are handled at startup.
        }
        _cts.Dispose();
    }
}
