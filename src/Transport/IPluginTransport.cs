/*
 * Defines the contract each plugin transport meets: open with a server URL and token, send and
 * receive JSON text, report state and diagnostics, and close. It also defines an exception for a
 * missing auth reply.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Dralelor.RevitPlugin.Transport
{
	public interface IPluginTransport : IDisposable
	{
		string Name { get; }

		bool IsOpen { get; }

		IReadOnlyList<(string Key, string Value)> DiagnosticProps { get; }

		string LastAttemptUrl { get; }

		Task<string> OpenAsync(string serverUrl, string token, CancellationToken ct);

		Task SendAsync(string json, CancellationToken ct);

		Task<string> ReceiveAsync(CancellationToken ct);

		Task CloseAsync();
	}

	/// <summary>
	/// Each constructor records one kind of detail, either a timeout flag or a close code and
	/// reason; the parameterless one leaves all three at their defaults.
	/// </summary>
	public sealed class AuthResponseMissingException : Exception
	{
		public bool TimedOut { get; }

		public int? CloseCode { get; }

		public string CloseReason { get; }

		public AuthResponseMissingException()
			: base("No auth response received")
		{
		}

		public AuthResponseMissingException(bool timedOut)
			: base("No auth response received")
		{
			this.TimedOut = timedOut;
		}

		public AuthResponseMissingException(int? closeCode, string closeReason)
			: base("No auth response received")
		{
			this.CloseCode = closeCode;
			this.CloseReason = closeReason;
		}
	}
}
