namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// One live pipe connection as the registry saw it: who connected, when, and what the client said
/// about itself. An immutable row; <see cref="PipeConnections.Snapshot"/> hands out copies.
/// </summary>
/// <param name="ConnId">The registry's id for the connection, greater than zero.</param>
/// <param name="Label">Display label: the client's image and pid, or <c>conn #N</c> when unknown.</param>
/// <param name="ClientPid">The client process id; 0 when it is unknown or the peer has exited.</param>
/// <param name="ClientImage">The client process's image name, when it could be read.</param>
/// <param name="ConnectedAtUtc">When the connection was accepted.</param>
/// <param name="Declared">What the client declared in <c>client_hello</c>, if it sent one.</param>
/// <param name="PresentedKey">The raw pairing key the client presented, if any.</param>
internal sealed record PipeConnectionInfo(
    long ConnId,
    string Label,
    uint ClientPid,
    string? ClientImage,
    DateTime ConnectedAtUtc,
    ClientDeclaredIdentity? Declared = null,
    string? PresentedKey = null);
