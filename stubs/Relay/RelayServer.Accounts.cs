// Stands in for the relay/app server and the account endpoint so that the add-in can be run and tested without them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Dralelor.Relay;

public sealed partial class RelayServer
{
    private readonly ConcurrentDictionary<string, DateTime> _accessTokens = new();
    private readonly ConcurrentQueue<ArtifactUpload> _artifacts = new();
    private volatile JsonObject _me = new() { ["entitlements"] = new JsonObject { ["autonomy"] = false } };
    private int _artifactCount;

    private enum TokenCheck { Ok, Missing, Invalid, Expired }

    /// <summary>One image the add-in uploaded to /relay/artifacts.</summary>
    public sealed record ArtifactUpload(string ArtifactId, string? RequestId, string? ContentType, byte[] Bytes);

    /// <summary>Lifetime of the access tokens the relay issues.</summary>
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Every image uploaded to /relay/artifacts, in order.</summary>
    public IReadOnlyList<ArtifactUpload> Artifacts => _artifacts.ToList();

    /// <summary>
    /// Issues an access token (a JWT naming <see cref="UserId"/> whose exp is now plus
    /// <paramref name="lifetime"/>, or <see cref="AccessTokenLifetime"/>). Only tokens issued here
    /// pass the relay, /v1/me and the artifact upload; a negative lifetime gives an expired one.
    /// </summary>
    public string IssueAccessToken(TimeSpan? lifetime = null)
    {
        var now = DateTimeOffset.UtcNow;
        var exp = now.Add(lifetime ?? AccessTokenLifetime);
        var token = Jwt(new JsonObject
        {
            ["sub"] = UserId,
            ["email"] = Email,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = exp.ToUnixTimeSeconds(),
        });
        _accessTokens[token] = exp.UtcDateTime;
        return token;
    }

    /// <summary>
    /// What /v1/me answers from now on. Until a test calls this, it answers no entitlement
    /// (<c>{"entitlements":{"autonomy":false}}</c>).
    /// </summary>
    public void SetEntitlement(bool autonomy, string? accountType = "field_bim")
    {
        var me = new JsonObject { ["entitlements"] = new JsonObject { ["autonomy"] = autonomy } };
        if (accountType != null)
        {
            me["accountType"] = accountType;
        }

        _me = me;
    }

    private TokenCheck CheckAccessToken(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return TokenCheck.Missing;
        }

        if (!_accessTokens.TryGetValue(token, out var exp))
        {
            return TokenCheck.Invalid;
        }

        return exp <= DateTime.UtcNow ? TokenCheck.Expired : TokenCheck.Ok;
    }

    /// <summary>GET /v1/me: 401 {"error":"missing_token"|"invalid_token"} unless the bearer is live, else the entitlement answer.</summary>
    private async Task MeAsync(HttpContext context)
    {
        var check = CheckAccessToken(Bearer(context));
        if (check != TokenCheck.Ok)
        {
            await WriteJsonAsync(context, 401, new JsonObject { ["error"] = check == TokenCheck.Missing ? "missing_token" : "invalid_token" }).ConfigureAwait(false);
            return;
        }

        await WriteJsonAsync(context, 200, _me.DeepClone()).ConfigureAwait(false);
    }

    /// <summary>POST /relay/artifacts: the image body under a live bearer, its X-Artifact-Sha256 matching; 201 {"artifactId",…}.</summary>
    private async Task UploadArtifactAsync(HttpContext context)
    {
        if (!await CheckBearerAsync(context).ConfigureAwait(false))
        {
            return;
        }

        using var ms = new MemoryStream();
        await context.Request.Body.CopyToAsync(ms).ConfigureAwait(false);
        var bytes = ms.ToArray();
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(context.Request.Headers["X-Artifact-Sha256"].ToString(), sha, StringComparison.Ordinal))
        {
            await WriteJsonAsync(context, 400, new JsonObject { ["error"] = "sha256_mismatch" }).ConfigureAwait(false);
            return;
        }

        var upload = new ArtifactUpload(
            "a" + Interlocked.Increment(ref _artifactCount),
            context.Request.Headers["X-Artifact-Request"].FirstOrDefault(),
            context.Request.ContentType,
            bytes);
        _artifacts.Enqueue(upload);
        await WriteJsonAsync(context, 201, new JsonObject
        {
            ["artifactId"] = upload.ArtifactId,
            ["sha256"] = sha,
            ["bytes"] = bytes.Length,
            ["contentType"] = upload.ContentType,
        }).ConfigureAwait(false);
    }

    /// <summary>An unsigned JWT (three base64url parts) with <paramref name="claims"/>; the third part makes each one unique.</summary>
    private static string Jwt(JsonObject claims) =>
        Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "." +
        Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString())) + "." + RandomToken(16);

    private static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
