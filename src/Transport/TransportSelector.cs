/*
 * Converts the transport setting between text and TransportPreference and builds the matching
 * transport. It also decides when a failed upgrade attempt should move Auto to HTTP polling.
 */
using System;
using System.Net.WebSockets;
using Dralelor.RevitPlugin.Settings;

namespace Dralelor.RevitPlugin.Transport
{
	public static class TransportSelector
	{
		public static TransportPreference Parse(string raw)
		{
			// Trims and lowercases the input; null, empty or unknown text gives Auto.
			string text = raw?.Trim().ToLowerInvariant();
			string a = text;
			switch (a)
			{
				case "http":
					return TransportPreference.Http;
				case "websocket":
				case "ws":
					return TransportPreference.WebSocket;
				default:
					return TransportPreference.Auto;
			}
		}

		public static string ToSettingValue(TransportPreference p)
		{
			return p switch
			{
				TransportPreference.WebSocket => "websocket",
				TransportPreference.Http => "http",
				_ => "auto",
			};
		}

		/// <summary>
		/// Only Http builds the polling transport; Auto and WebSocket both build the WebSocket one.
		/// </summary>
		public static IPluginTransport Create(TransportPreference preference)
		{
			if (preference == TransportPreference.Http)
			{
				return new HttpPollingTransport();
			}
			return new WebSocketTransport();
		}

		/// <summary>
		/// Without working HTTPS there is no fallback. An HTTP status of 400 or more, or the
		/// NotAWebSocket error, triggers one, so 403 gives true and 200 with no error gives false.
		/// </summary>
		public static bool ShouldFallBack(bool httpsOk, int? httpStatus, string wsErrorCode)
		{
			if (!httpsOk)
			{
				return false;
			}
			if (httpStatus.HasValue)
			{
				int num = httpStatus.GetValueOrDefault();
				if (num != 101 && num >= 400)
				{
					return true;
				}
			}
			return string.Equals(wsErrorCode, "NotAWebSocket", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Moves Auto to Http when an upgrade-based attempt failed in a way that looks like
		/// a rejected upgrade on a TLS origin; otherwise keeps the current preference.
		/// </summary>
		public static TransportPreference NextPreference(TransportPreference current, bool attemptWasUpgradeBased, bool httpsOk, int? httpStatus, string wsErrorCode)
		{
			if (current != TransportPreference.Auto || !attemptWasUpgradeBased || !ShouldFallBack(httpsOk, httpStatus, wsErrorCode))
			{
				return current;
			}
			return TransportPreference.Http;
		}
	}
}
