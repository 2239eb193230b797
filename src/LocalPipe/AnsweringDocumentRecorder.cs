using System.Threading;
using Dralelor.RevitPlugin.Models;

namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>Holds the identity of the document a command answered from, written and read across threads.</summary>
internal sealed class AnsweringDocumentRecorder
{
    /// <summary>The recorded identity, or null while nothing has been recorded.</summary>
    private AnsweredFrom? _identity;

    /// <summary>The recorded identity, or null while nothing has been recorded.</summary>
    internal AnsweredFrom? Identity => Volatile.Read(ref _identity);

    /// <summary>Replaces the recorded identity.</summary>
    internal void Set(AnsweredFrom identity) => Volatile.Write(ref _identity, identity);
}
