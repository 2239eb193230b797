/*
 * Runs a plugin session over HTTP long polling. OpenAsync posts to the session endpoint, which
 * returns a connection id and an optional hold time. SendAsync posts each outgoing message, and
 * ReceiveAsync returns queued frames or, when none are queued, runs PollOnceAsync to fetch more.
 * Frames are de-duplicated by sequence number, and the highest sequence handed to the caller is
 * sent back as the ack on every send and poll. Repeated short empty polls switch the transport to
 * 2-second short polling, and a long hold is tried again later. OpenAsync must succeed before
 * sending or receiving, and any request rejected for an expired token is refreshed and retried
 * once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Logging;
using Dralelor.RevitPlugin.Net;
using Dralelor.RevitPlugin.Support;

namespace Dralelor.RevitPlugin.Transport
{
	public sealed class HttpPollingTransport : IPluginTransport
	{
		private const string BasePath = "/api/plugin-transport";

		/// <summary>
		/// Extra attempts after a transient status, so one poll makes at most four requests.
		/// </summary>
		private const int TransientRetries = 3;

		/// <summary>
		/// Long-poll hold requested from the server in milliseconds; it also caps the server's
		/// maxHoldMs.
		/// </summary>
		private const int DefaultHoldMs = 25000;

		/// <summary>
		/// Number of consecutive empty polls that return in under half the hold before the hold is
		/// dropped to 0.
		/// </summary>
		private const int DegradeAfterShortPolls = 3;

		private const int DegradedIntervalMs = 2000;

		/// <summary>
		/// Number of short polls made before the default hold is tried again.
		/// </summary>
		private const int RecheckHoldAfterPolls = 30;

		/// <summary>
		/// Statuses that PollOnceAsync retries with backoff; any other status ends its retry loop
		/// at once.
		/// </summary>
		private static readonly HashSet<int> TransientStatuses = new HashSet<int> { 408, 429, 500, 502, 503, 504 };

		private readonly HttpClient _http;

		/// <summary>
		/// Frames parsed from poll responses and waiting for ReceiveAsync; OpenAsync empties it.
		/// </summary>
		private readonly ConcurrentQueue<Frame> _inbox = new ConcurrentQueue<Frame>();

		/// <summary>
		/// Keeps adding a poll batch and dequeueing a frame apart, so the queue and _consumedSeq
		/// change together.
		/// </summary>
		private readonly SemaphoreSlim _inboxLock = new SemaphoreSlim(1, 1);

		private readonly Random _jitter = new Random();

		private string _httpBase = "";

		private string _token = "";

		private string _connectionId;

		/// <summary>
		/// High-water mark of enqueued sequence numbers; a frame at or below it counts as a replay
		/// and is dropped.
		/// </summary>
		private long _highestSeenSeq;

		/// <summary>
		/// Highest sequence returned to the caller; sent as the ack on every poll and send.
		/// </summary>
		private long _consumedSeq;

		/// <summary>
		/// A value of 0 means degraded short polling.
		/// </summary>
		private int _holdMs = DefaultHoldMs;

		private int _consecutiveShortPolls;

		private int _degradedPolls;

		private bool _open;

		public string Name => "http";

		public bool IsOpen
		{
			get
			{
				// Open needs both the flag and a connection id; MarkGone clears only the flag,
				// while CloseAsync clears both.
				if (_open)
				{
					return _connectionId != null;
				}
				return false;
			}
		}

		public IReadOnlyList<(string Key, string Value)> DiagnosticProps => System.Array.Empty<(string, string)>();

		public string LastAttemptUrl => null;

		public HttpPollingTransport()
		{
			// The 60 s client timeout is longer than the 25 s maximum hold, so a held poll can
			// finish before the client times out.
			_http = PluginHttp.CreateClient(TimeSpan.FromSeconds(60.0));
		}

		/// <summary>
		/// The supplied client is still disposed by Dispose.
		/// </summary>
		internal HttpPollingTransport(HttpClient http)
		{
			_http = http;
		}

		/// <summary>
		/// Returns the raw session body on success, or a built auth_error frame for recognised auth
		/// failures; any other failure throws.
		/// </summary>
		public async Task<string> OpenAsync(string serverUrl, string token, CancellationToken ct)
		{
			_httpBase = DeriveHttpBase(serverUrl);
			_token = token;
			// The counters are reset so sequence numbers and leftover frames from an earlier
			// session don't filter or pollute the new one.
			_highestSeenSeq = 0L;
			_consumedSeq = 0L;
			_holdMs = DefaultHoldMs;
			_consecutiveShortPolls = 0;
			_degradedPolls = 0;
			while (_inbox.TryDequeue(out var _))
			{
			}
			Dictionary<string, object> fields = new Dictionary<string, object>();
			foreach (var (key, value) in TelemetryContext.SessionOpenFields())
			{
				fields[key] = value;
			}
			string result = JsonSerializer.Serialize(fields, (JsonSerializerOptions)null);
			using HttpRequestMessage req = NewRequest(HttpMethod.Post, _httpBase + "/api/plugin-transport/session");
			req.Content = new StringContent(result, Encoding.UTF8, "application/json");
			using HttpResponseMessage resp = await _http.SendAsync(req, ct);
			string body = await ReadBoundedAsync(resp, ct);
			if (!resp.IsSuccessStatusCode)
			{
				PluginLogger.LogEvent("http_session_failed", new(string, string)[1] { ("status", ((int)resp.StatusCode).ToString()) }, null, ring: true, profileLog: false, telemetry: true);
				// Applies only to JSON replies, so a non-JSON 401 or 426 falls through to the
				// exception below.
				if ((resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.UpgradeRequired) && LooksLikeOurJson(resp))
				{
					return AuthErrorFrame(resp.StatusCode, RelayErrorCode(body));
				}
				// A 503 becomes an auth_error only when the JSON body's relay code is
				// server_error.
				if (resp.StatusCode == HttpStatusCode.ServiceUnavailable && LooksLikeOurJson(resp) && (RelayErrorCode(body) == "server_error"))
				{
					return AuthErrorFrame(resp.StatusCode, "server_error");
				}
				throw new HttpRequestException($"Session establishment failed: {(int)resp.StatusCode}");
			}
			using JsonDocument doc = JsonDocument.Parse(body);
			JsonElement root = doc.RootElement;
			// A missing or empty id throws before _open is set, so the transport stays closed.
			_connectionId = (root.TryGetProperty("connectionId", out var c) ? c.GetString() : null);
			if (string.IsNullOrEmpty(_connectionId))
			{
				throw new HttpRequestException("Session response carried no connectionId");
			}
			// maxHoldMs is used only when it is a positive int, and it is capped at 25000: 60000
			// gives 25000, 10000 stays 10000, and 0 keeps the default.
			if (root.TryGetProperty("maxHoldMs", out var h) && h.TryGetInt32(out var hold) && hold > 0)
			{
				_holdMs = Math.Min(hold, 25000);
			}
			_open = true;
			PluginLogger.LogEvent("http_session_opened", new(string, string)[1] { ("hold_ms", _holdMs.ToString()) }, null, ring: true, profileLog: false, telemetry: true);
			// The caller receives the session body itself as the open result.
			return body;
		}

		public async Task SendAsync(string json, CancellationToken ct)
		{
			if (!IsOpen)
			{
				throw new InvalidOperationException("HTTP transport is not open");
			}
			// The body is serialized once, so the builder can make a fresh request with the same
			// content if the token is refreshed and the send retried.
			string bodyJson = JsonSerializer.Serialize(new { connectionId = _connectionId, messages = new string[1] { json }, ack = _consumedSeq }, (JsonSerializerOptions)null);
			using HttpResponseMessage resp = await SendRefreshingAsync(() => withContent(NewRequest(HttpMethod.Post, _httpBase + "/api/plugin-transport/send")), ct).ConfigureAwait(continueOnCapturedContext: false);
			// 410 means the server dropped the session, so the transport is marked not open and
			// the send fails with an IOException.
			if (resp.StatusCode == HttpStatusCode.Gone)
			{
				MarkGone();
				throw new IOException("Session gone");
			}
			resp.EnsureSuccessStatusCode();
			// Each built request gets its own new content, because a request message cannot be
			// sent twice.
			HttpRequestMessage withContent(HttpRequestMessage r)
			{
				r.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
				return r;
			}
		}

		/// <summary>
		/// Queued payloads are always returned before any poll; null is returned once the session
		/// is closed or gone and the inbox is empty.
		/// </summary>
		public async Task<string> ReceiveAsync(CancellationToken ct)
		{
			while (true)
			{
				ct.ThrowIfCancellationRequested();
				string payload = await DequeueAsync();
				if (payload != null)
				{
					int num = Encoding.UTF8.GetByteCount(payload);
					// 2097152 bytes is 2 MiB; an oversized frame throws with up to its first 8192
					// characters and is flagged as leaving the channel usable.
					if (num > 2097152)
					{
						throw new FrameTooLargeException(num, payload.Substring(0, Math.Min(payload.Length, 8192)), channelUnusable: false);
					}
					return payload;
				}
				if (!IsOpen)
				{
					break;
				}
				int? freshFrames = await PollOnceAsync(ct);
				// A null result means the poll got 410 Gone.
				if (!freshFrames.HasValue)
				{
					break;
				}
				// With the hold at 0 the server answers at once, so an empty poll waits 2 s before
				// the loop polls again.
				if (freshFrames.Value == 0 && _holdMs == 0)
				{
					await Task.Delay(DegradedIntervalMs, ct);
				}
			}
			return null;
		}

		/// <summary>
		/// Maps a status to an auth_error frame: 503 with server_error gives server_error, and 426
		/// gives plugin_version_rejected. Any other status gives token_expired when the relay code
		/// says so, and invalid_token otherwise.
		/// </summary>
		internal static string AuthErrorFrame(HttpStatusCode status, string relayCode = null)
		{
			if (status == HttpStatusCode.ServiceUnavailable && relayCode == "server_error")
			{
				return JsonSerializer.Serialize(new { type = "auth_error", error = "server_error", message = "Server error" }, (JsonSerializerOptions)null);
			}
			if (status == HttpStatusCode.UpgradeRequired)
			{
				return JsonSerializer.Serialize(new { type = "auth_error", error = "plugin_version_rejected", message = "Plugin version rejected" }, (JsonSerializerOptions)null);
			}
			return JsonSerializer.Serialize(new { type = "auth_error", error = (relayCode == "token_expired") ? "token_expired" : "invalid_token", message = "Invalid or expired token" }, (JsonSerializerOptions)null);
		}

		/// <summary>
		/// A body that isn't JSON yields null instead of throwing.
		/// </summary>
		internal static string RelayErrorCode(string body)
		{
			try
			{
				using JsonDocument doc = JsonDocument.Parse(body);
				return WebSocket.ConnectFailure.AuthErrorCode(doc.RootElement);
			}
			catch (JsonException)
			{
				return null;
			}
		}

		/// <summary>
		/// Tells relay JSON from other replies by the media type alone.
		/// </summary>
		private static bool LooksLikeOurJson(HttpResponseMessage resp)
		{
			return string.Equals(resp.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Reads the whole body with a 2 MiB cap. A declared Content-Length over the cap throws
		/// before reading; otherwise bytes are counted as they stream in.
		/// </summary>
		private static async Task<string> ReadBoundedAsync(HttpResponseMessage resp, CancellationToken ct)
		{
			long? contentLength = resp.Content.Headers.ContentLength;
			if (contentLength.HasValue)
			{
				long valueOrDefault = contentLength.GetValueOrDefault();
				if (valueOrDefault > 2097152)
				{
					throw new FrameTooLargeException(valueOrDefault, "",  true);
				}
			}
			using Stream stream = await resp.Content.ReadAsStreamAsync(ct);
			using MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[65536];
			int read;
			while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
			{
				// Checked before the chunk is written, so the buffer never exceeds the cap:
				// 2,080,000 buffered plus 65536 read is 2,145,536, which is over 2,097,152 and
				// throws.
				if (ms.Length + read > 2097152)
				{
					string bodyPrefix = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)Math.Min(ms.Length, 8192L));
					throw new FrameTooLargeException(ms.Length + read, bodyPrefix,  true);
				}
				ms.Write(buffer, 0, read);
			}
			// GetBuffer avoids a copy, and only Length bytes are decoded because the backing array
			// may be larger.
			return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
		}

		/// <summary>
		/// Returns the number of new frames enqueued. It returns 0 for a client timeout or a reply
		/// without a frames array, null for 410, and throws for other failures.
		/// </summary>
		private async Task<int?> PollOnceAsync(CancellationToken ct)
		{
			// The URL is built once, so retries reuse the same ack and hold.
			string url = $"{_httpBase}{BasePath}/poll?connectionId={Uri.EscapeDataString(_connectionId)}&ack={_consumedSeq}&hold={_holdMs}";
			Stopwatch sw = Stopwatch.StartNew();
			int attempt = 0;
			HttpResponseMessage resp;
			while (true)
			{
				try
				{
					resp = await SendRefreshingAsync(() => NewRequest(HttpMethod.Get, url), ct);
				}
				catch (OperationCanceledException) when (!ct.IsCancellationRequested)
				{
					return 0;
				}
				// After the last transient retry the response falls through to the status checks
				// below.
				if (!TransientStatuses.Contains((int)resp.StatusCode) || attempt >= TransientRetries)
				{
					break;
				}
				resp.Dispose();
				int num = attempt + 1;
				attempt = num;
				// Exponential backoff with jitter: attempt 1 waits 1000–1249 ms, attempt 2 waits
				// 2000–2249 ms, and attempt 3 waits 4000–4249 ms.
				int delay = (int)Math.Pow(2.0, num) * 500 + _jitter.Next(0, 250);
				PluginLogger.LogEvent("http_poll_retry", new(string, string)[1] { ("attempt", attempt.ToString()) }, null, ring: true, profileLog: false, telemetry: true);
				await Task.Delay(delay, ct);
			}
			using (resp)
			{
				if (resp.StatusCode == HttpStatusCode.Gone)
				{
					MarkGone();
					return null;
				}
				if (!resp.IsSuccessStatusCode)
				{
					PluginLogger.LogEvent("http_poll_failed", new(string, string)[1] { ("status", ((int)resp.StatusCode).ToString()) }, null, ring: true, profileLog: false, telemetry: true);
					throw new HttpRequestException($"Poll failed: {(int)resp.StatusCode}");
				}
				string result = await ReadBoundedAsync(resp, ct);
				// Elapsed time covers retries and the body read and feeds hold detection.
				sw.Stop();
				using JsonDocument doc = JsonDocument.Parse(result);
				if (!doc.RootElement.TryGetProperty("frames", out var framesEl) || framesEl.ValueKind != JsonValueKind.Array)
				{
					return 0;
				}
				int fresh = 0;
				int received = 0;
				// Replays are compared against the mark from before this batch; the new mark is
				// stored only after the whole batch is queued.
				long highestSeq = _highestSeenSeq;
				await _inboxLock.WaitAsync(ct);
				try
				{
					foreach (JsonElement item in framesEl.EnumerateArray())
					{
						string payload = ((!item.TryGetProperty("payload", out var p)) ? null : p.GetString());
						if (payload == null)
						{
							continue;
						}
						// Replays are counted too, so a poll that returns only duplicates still
						// counts as non-empty for hold detection.
						received++;
						if (item.TryGetProperty("seq", out var s) && s.TryGetInt64(out var seq))
						{
							if (seq <= _highestSeenSeq)
							{
								continue;
							}
							if (seq > highestSeq)
							{
								highestSeq = seq;
							}
							_inbox.Enqueue(new Frame(seq, payload));
						}
						else
						{
							// Frames without a seq are queued with 0, so they are never filtered
							// and never advance the ack.
							_inbox.Enqueue(new Frame(0L, payload));
						}
						fresh++;
					}
				}
				finally
				{
					_inboxLock.Release();
				}
				_highestSeenSeq = highestSeq;
				NoteHoldBehaviour(received, sw.ElapsedMilliseconds);
				return fresh;
			}
		}

		/// <summary>
		/// Tracks whether the server keeps the hold. With hold 25000, an empty poll returning in
		/// 3000 ms (under 12500) counts as short, and the third short one in a row sets the hold to
		/// 0. A frame, or a poll lasting 12500 ms or more, resets the count. In degraded mode the
		/// 30th poll restores DefaultHoldMs, not the server's maxHoldMs.
		/// </summary>
		private void NoteHoldBehaviour(int framesReceived, long elapsedMs)
		{
			if (_holdMs == 0)
			{
				int num = _degradedPolls + 1;
				_degradedPolls = num;
				if (num >= RecheckHoldAfterPolls)
				{
					_degradedPolls = 0;
					_consecutiveShortPolls = 0;
					_holdMs = DefaultHoldMs;
					PluginLogger.LogEvent("poll_hold_recheck", null, null, ring: true, profileLog: false, telemetry: true);
				}
			}
			else if (framesReceived > 0 || !(elapsedMs < _holdMs / 2))
			{
				_consecutiveShortPolls = 0;
			}
			else
			{
				int num = _consecutiveShortPolls + 1;
				_consecutiveShortPolls = num;
				if (num >= DegradeAfterShortPolls)
				{
					_holdMs = 0;
					_degradedPolls = 0;
					PluginLogger.LogEvent("poll_hold_degraded", new(string, string)[1] { ("interval_ms", "2000") }, null, ring: true, profileLog: false, telemetry: true);
					Trace.TraceWarning("[http] Hold is being truncated upstream — falling back to short polling");
				}
			}
		}

		private async Task<string> DequeueAsync()
		{
			await _inboxLock.WaitAsync();
			try
			{
				if (!_inbox.TryDequeue(out var frame))
				{
					return null;
				}
				// Taking the larger value keeps the ack from moving back for seq-0 or out-of-order
				// frames.
				if (frame.Seq > _consumedSeq)
				{
					_consumedSeq = frame.Seq;
				}
				return frame.Payload;
			}
			finally
			{
				_inboxLock.Release();
			}
		}

		/// <summary>
		/// _connectionId is kept, so IsOpen turns false while CloseAsync can still post a close.
		/// </summary>
		private void MarkGone()
		{
			_open = false;
			PluginLogger.LogEvent("http_session_gone", null, null, ring: true, profileLog: false, telemetry: true);
		}

		private HttpRequestMessage NewRequest(HttpMethod method, string url)
		{
			HttpRequestMessage httpRequestMessage = new HttpRequestMessage(method, url);
			// The header is read from _token each time a request is built, so requests built after
			// a refresh carry the new token.
			httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
			return httpRequestMessage;
		}

		/// <summary>
		/// Sends once. On a 401 whose JSON says token_expired, and with a refresh provider set, it
		/// fetches a new token and sends a second request built by build. It returns the first
		/// response when the provider gives back the same token.
		/// </summary>
		private async Task<HttpResponseMessage> SendRefreshingAsync(System.Func<HttpRequestMessage> build, CancellationToken ct)
		{
			HttpResponseMessage first = await _http.SendAsync(build(), ct).ConfigureAwait(continueOnCapturedContext: false);
			if ((first.StatusCode != HttpStatusCode.Unauthorized || Auth.TokenRefresh.Provider == null) || !(await IsTokenExpiredAsync(first, ct).ConfigureAwait(continueOnCapturedContext: false)))
			{
				return first;
			}
			string fresh = await Auth.TokenRefresh.FreshOrAsync(_token, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (fresh == _token)
			{
				PluginLogger.LogEvent("http_token_refresh_unavailable", null, null, ring: true, profileLog: false, telemetry: true);
				return first;
			}
			// The first response is disposed only when a retry replaces it.
			first.Dispose();
			_token = fresh;
			PluginLogger.LogEvent("http_token_refreshed", null, null, ring: true, profileLog: false, telemetry: true);
			return await _http.SendAsync(build(), ct).ConfigureAwait(continueOnCapturedContext: false);
		}

		internal static async Task<bool> IsTokenExpiredAsync(HttpResponseMessage resp, CancellationToken ct)
		{
			if (!LooksLikeOurJson(resp))
			{
				return false;
			}
			try
			{
				string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
				using JsonDocument doc = JsonDocument.Parse(body);
				// True only for a JSON object whose error property is the string token_expired.
				return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String && e.GetString() == "token_expired";
			}
			catch (JsonException)
			{
				return false;
			}
		}

		/// <summary>
		/// Best-effort close: without a connection id no request is sent, send errors are only
		/// traced, and the state is cleared in every case.
		/// </summary>
		public async Task CloseAsync()
		{
			if (_connectionId == null)
			{
				_open = false;
				return;
			}
			try
			{
				string text = JsonSerializer.Serialize(new { connectionId = _connectionId }, (JsonSerializerOptions)null);
				using HttpRequestMessage req = NewRequest(HttpMethod.Post, _httpBase + "/api/plugin-transport/close");
				req.Content = new StringContent(text, Encoding.UTF8, "application/json");
				using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0));
				using HttpResponseMessage httpResponseMessage = await _http.SendAsync(req, cts.Token);
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("[http] Close failed: " + ex.Message);
			}
			finally
			{
				_open = false;
				_connectionId = null;
			}
		}

		/// <summary>
		/// wss becomes https and any other scheme becomes http; the path is dropped and the port is
		/// kept only when it isn't the default, so wss on port 8443 gives https with :8443.
		/// </summary>
		internal static string DeriveHttpBase(string serverUrl)
		{
			Uri uri = new Uri(serverUrl);
			string text = ((uri.Scheme == "wss") ? "https" : "http");
			return text + "://" + uri.Host + (uri.IsDefaultPort ? "" : $":{uri.Port}");
		}

		public void Dispose()
		{
			// Disposes the HttpClient even when it was passed in.
			_http.Dispose();
			_inboxLock.Dispose();
		}

		/// <summary>
		/// A seq of 0 marks a frame that arrived without a sequence number.
		/// </summary>
		private readonly record struct Frame(long Seq, string Payload);
	}
}
