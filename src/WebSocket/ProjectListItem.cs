namespace Dralelor.RevitPlugin.WebSocket;

/// <summary>One project the local plugin can target (<paramref name="Id"/>)
/// and its human-readable <paramref name="Name"/>.</summary>
public sealed record ProjectListItem(string Id, string Name);
