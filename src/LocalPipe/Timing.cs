using System.Text.Json.Nodes;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>The result of one timed capture: wall time, payload bytes, path and a note.</summary>
public record CaptureResult(double Ms, long Bytes, string Path, string Note);

/// <summary>One ladder rung: outcome, wall time, payload bytes, detail.</summary>
public record LadderResult(string Ladder, bool Ok, double Ms, long Bytes, string Detail);
