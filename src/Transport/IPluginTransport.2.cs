using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dralelor.RevitPlugin.Transport
{
    /// <summary>
    /// Closed outcome vocabulary for a cancellation request.
    /// </summary>
    public enum CancelOutcome
    {
        /// <summary>
        /// The target request was cancelled before it committed.
        /// </summary>
        Cancelled,
        /// <summary>
        /// Cancelled only covers a request stopped before commit; a request past commit gets this
        /// value instead.
        /// </summary>
        AlreadyCommitted,
        UnknownRequest,
    }

    /// <summary>
    /// Transport abstraction: OpenAsync(url, token) / SendAsync(message) /
    /// ReceiveAsync() returning the next server message as raw JSON /
    /// CloseAsync().
    /// </summary>
    public interface IPluginTransport : System.IDisposable
    {
        string Name { get; }

        bool IsOpen { get; }

        /// <summary>
        /// Connects to the server url with the given bearer token and returns
        /// the server's first application frame.
        /// </summary>
        Task<string> OpenAsync(string serverUrl, string token, CancellationToken ct);

        Task SendAsync(string json, CancellationToken ct);

        /// <summary>
        /// Returns the next complete application-message payload pushed by
        /// the server as raw JSON text.
        /// </summary>
        Task<string> ReceiveAsync(CancellationToken ct);

        /// <summary>
        /// No CancellationToken here, so a caller cannot bound the close through this interface.
        /// </summary>
        Task CloseAsync();

        /// <summary>
        /// Transport-local diagnostic properties.
        /// </summary>
        IReadOnlyList<(string Key, string Value)> DiagnosticProps { get; }

        /// <summary>
        /// The most recent connection attempt URL; null until the first
        /// connect attempt.
        /// </summary>
        string LastAttemptUrl { get; }
    }
}
