using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dralelor.RevitPlugin.Net;
using Dralelor.RevitPlugin.WebSocket;

namespace Dralelor.RevitPlugin.LocalPipe;

// Uploads a capture's rendered image to the relay with the relay credentials of the plugin's web socket
// client, and rewrites the capture reply so it carries the relay's artifact instead of the local path.
internal static class CaptureArtifact
{
    internal const string UploadPath = "/relay/artifacts";
    internal const string ViewIdKey = "_viewId";
    internal const string ViewTypeKey = "_viewType";

    // The one HttpClient for the upload, created through the addin's PluginHttp factory.
    private static readonly HttpClient Http = PluginHttp.CreateClient(TimeSpan.FromSeconds(60));

    // The upload seam; tests swap it.
    internal static Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Sender { get; set; } = DefaultSendAsync;

    // The relay's base URL and bearer token, or null while the client is not connected.
    internal static Func<(string, string)?> Credentials { get; set; } =
        () => PluginWebSocketClient.Instance.RelayCredentials();

    private static Task<HttpResponseMessage> DefaultSendAsync(HttpRequestMessage req, CancellationToken ct)
        => Http.SendAsync(req, ct);

    // Extension whitelist for the uploadable image types.
    internal static string? MimeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        _ => null,
    };

    internal static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    internal static HttpRequestMessage BuildRequest(string baseUrl, string bearer, byte[] bytes, string mime, string envelopeRequestId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + UploadPath);
        request.Content = new ByteArrayContent(bytes);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        // The hash is taken over the exact bytes in the body, as lowercase hex.
        request.Headers.Add("X-Artifact-Sha256", Sha256Hex(bytes));
        request.Headers.Add("X-Artifact-Request", envelopeRequestId);
        return request;
    }

    // A 201 with an artifactId is the artifact; anything else is a refusal carrying the relay's own
    // error code when it sent one.
    internal static Outcome Classify(int status, string body)
    {
        JsonObject? reply = null;
        try
        {
            reply = JsonNode.Parse(body) as JsonObject;
        }
        catch (JsonException)
        {
            // An unparseable body classifies like one without fields.
        }

        if (status == 201 && reply != null && reply["artifactId"] != null)
        {
            return new Outcome(reply, status, null, null);
        }

        // The relay's own non-empty "error" string wins. Otherwise a 201 without an artifactId is
        // "malformed_reply", and any other status is "relay_error": a 500 with body "{}" gives
        // "relay_error".
        var error = reply?["error"] is JsonValue errorValue
            && errorValue.TryGetValue(out string? text)
            && !string.IsNullOrEmpty(text)
                ? text
                : status == 201 ? "malformed_reply" : "relay_error";
        // limitBytes is kept only when it reads as an int. A missing, non-numeric or out-of-range
        // value leaves it null.
        int? limitBytes = reply?["limitBytes"] is JsonValue limitValue && limitValue.TryGetValue(out int limit)
            ? limit
            : null;
        return new Outcome(null, status, error, limitBytes);
    }

    internal static async Task<Outcome> UploadAsync(string path, string envelopeRequestId, CancellationToken ct = default)
    {
        var mime = MimeFor(path);
        // The media type is checked before credentials and before the file is read, so an
        // unsupported path never touches the disk. A status of 0 in any refusal here means no HTTP
        // exchange took place.
        if (mime == null)
        {
            return new Outcome(null, 0, "unsupported_media_type", null);
        }

        if (Credentials.Invoke() is not { } credentials)
        {
            return new Outcome(null, 0, "not_connected", null);
        }

        var (baseUrl, bearer) = credentials;

        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("[CaptureArtifact] could not read the rendered image: " + e.GetType().Name);
            return new Outcome(null, 0, "image_unreadable", null);
        }

        try
        {
            using var request = BuildRequest(baseUrl, bearer, bytes, mime, envelopeRequestId);
            using var response = await Sender(request, ct);
            var replyBody = await response.Content.ReadAsStringAsync(ct);
            var outcome = Classify((int)response.StatusCode, replyBody);
            Trace.TraceInformation(
                $"[CaptureArtifact] upload {(outcome.Ok ? "ok" : "refused")} " +
                $"status={outcome.RelayStatus} error={outcome.RelayError ?? "-"} bytes={bytes.Length}");
            return outcome;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            Trace.TraceWarning("[CaptureArtifact] upload did not reach the relay: " + e.GetType().Name);
            return new Outcome(null, 0, "relay_unreachable", null);
        }
    }

    // Copies the capture reply without the local path, the byte count and the view fields, places the
    // artifact after "ms" (or at the end), and regroups the view fields into one "view" object.
    internal static string Rewrite(JsonObject local, JsonNode artifact)
    {
        var rewritten = new JsonObject();
        var viewId = local[ViewIdKey]?.DeepClone();
        var viewType = local[ViewTypeKey]?.DeepClone();
        var viewName = local["view"]?.DeepClone();
        // Walking the original keys in order puts "artifact" directly after "ms" and keeps every
        // other field in place.
        foreach (var (key, value) in local)
        {
            if (key is "path" or "bytes" or "view" or ViewIdKey or ViewTypeKey)
            {
                continue;
            }

            // Each node is cloned because a JsonNode can belong to only one parent. Adding the
            // original node to the new object would throw.
            rewritten[key] = value?.DeepClone();
            if (key == "ms")
            {
                rewritten["artifact"] = artifact.DeepClone();
            }
        }

        // Without an "ms" key, the artifact goes last.
        if (rewritten["artifact"] == null)
        {
            rewritten["artifact"] = artifact.DeepClone();
        }

        // The "view" object is built only when all three parts exist. Otherwise the view fields
        // are dropped, including the original "view" name.
        if (viewId != null && viewName != null && viewType != null)
        {
            rewritten["view"] = new JsonObject
            {
                ["id"] = viewId,
                ["name"] = viewName,
                ["type"] = viewType,
            };
        }

        return rewritten.ToJsonString();
    }

    // Passes every reply through unchanged except a capture_response with an image path under an
    // envelope request id: that one is uploaded and rewritten, or replaced by the refusal.
    internal static async Task<string> FinishAsync(string replyJson, string requestId, string? envelopeRequestId)
    {
        // Without an envelope request id there is nothing to tag the upload with, so the local
        // reply is returned as it stands.
        if (envelopeRequestId == null)
        {
            return replyJson;
        }

        JsonObject? local;
        try
        {
            local = JsonNode.Parse(replyJson) as JsonObject;
        }
        catch (JsonException)
        {
            return replyJson;
        }

        if (local is null || local["type"]?.GetValue<string>() != "capture_response")
        {
            return replyJson;
        }

        if (local["path"] is not JsonValue pathValue || !pathValue.TryGetValue(out string? imagePath)
            || string.IsNullOrEmpty(imagePath))
        {
            return replyJson;
        }

        var result = await UploadAsync(imagePath, envelopeRequestId);
        // On Ok, Artifact is non-null. A failed upload replaces the whole capture reply with an
        // error_response for the same requestId.
        return result.Ok
            ? Rewrite(local, result.Artifact!)
            : Refusal(requestId, result);
    }

    internal static string Refusal(string requestId, Outcome outcome)
    {
        var reply = new Dictionary<string, object?>
        {
            ["type"] = "error_response",
            ["requestId"] = requestId,
            ["message"] = $"The capture rendered, but the relay refused the upload ({outcome.RelayError}, status {outcome.RelayStatus}). " +
                          "Nothing was written to the model.",
            ["code"] = "artifact_upload_failed",
            ["relayStatus"] = outcome.RelayStatus,
            ["relayError"] = outcome.RelayError,
        };
        // limitBytes appears only when the relay supplied it.
        if (outcome.LimitBytes is { } limit)
        {
            reply["limitBytes"] = limit;
        }

        return JsonSerializer.Serialize(reply);
    }

    internal sealed record Outcome(JsonNode? Artifact, int RelayStatus, string? RelayError, int? LimitBytes)
    {
        /// <summary>
        /// Classify sets Artifact only on a 201 that carries an artifactId, so Ok means exactly
        /// that.
        /// </summary>
        internal bool Ok => Artifact is not null;
    }
}
