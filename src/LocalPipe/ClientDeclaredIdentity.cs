namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// What a client said about itself in <c>client_hello</c> (each value at most 80 characters).
/// Cosmetic: it labels the client and never grants anything.
/// </summary>
internal sealed record ClientDeclaredIdentity(string? Kind, string? Label, string? Workspace);
