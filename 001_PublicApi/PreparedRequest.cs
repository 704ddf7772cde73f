/*
 * Describes API operations and credentials and holds a signed request ready for sending.
 * PreparedRequest keeps the method, target, body and signing headers, and Create builds a new
 * HttpRequestMessage from them on each call, because a message can be sent only once. Before
 * building a message, Create checks that the target still resolves to the configured authority and
 * to the exact same path and query. Credential and request types redact their ToString output.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calmenex.PublicApi;
/// <summary>One checked Public API operation for a generated end-to-end client.</summary>
public sealed class Operation<TRequest, TResponse>
{
    internal string Path { get; }
    internal string Method { get; }
    /// <summary>
    /// The internal constructor means operations are only defined inside this assembly.
    /// </summary>
    internal Operation(string path, string method) { Path = path; Method = method; }
}

/// <summary>Session and one-operation throttle credentials for a request.</summary>
public sealed class RequestCredentials
{
    internal string? Session { get; }
    internal string? Poll { get; }
    public RequestCredentials(string? sessionToken = null, string? pollToken = null)
    {
        // Each token given is passed to DeviceProof.Nonce before it is stored.
        if (sessionToken != null) DeviceProof.Nonce(sessionToken);
        if (pollToken != null) DeviceProof.Nonce(pollToken);
        Session = sessionToken; Poll = pollToken;
    }

    public override string ToString() => "RequestCredentials [redacted]";
}

/// <summary>A fully prepared top-level operation; create a fresh message for each delivery attempt.</summary>
public sealed class PreparedRequest<TResponse>
{
    internal readonly ApiConfiguration Config;
    internal readonly JsonElement Operation;
    private readonly byte[] body;
    private readonly string method, target, time, nonce, signature;
    private readonly string? session;

    internal PreparedRequest(ApiConfiguration config, JsonElement operation, string method,
        string target, byte[] body, string? session, string time, string nonce, string signature)
    {
        Config = config; Operation = operation; this.method = method; this.target = target;
        // The body is copied here and again for each message, so no message shares a buffer with
        // the stored body.
        this.body = (byte[])body.Clone(); this.session = session;
        this.time = time; this.nonce = nonce; this.signature = signature;
    }

    /// <summary>Creates a fresh HTTP message; the caller owns and disposes it.</summary>
    internal HttpRequestMessage Create()
    {
        var uri = new Uri(Config.Origin, target);
        // Defense in depth for encoded :, traversal and origin injection.
        if (uri.PathAndQuery != target || uri.Authority != Config.Authority)
            throw new InvalidOperationException("HTTP target normalization");
        var message = new HttpRequestMessage(new HttpMethod(method), uri);
        // An empty body sends no content and no Content-Type header.
        if (body.Length != 0)
        {
            message.Content = new ByteArrayContent((byte[])body.Clone());
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        if (session != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);
        // The time, nonce and signature headers are added together or not at all.
        if (signature != null)
        {
            message.Headers.Add("X-Evp-Time", time);
            message.Headers.Add("X-Evp-Nonce", nonce);
            message.Headers.Add("X-Evp-Signature", signature);
        }
        return message;
    }

    public override string ToString() => "PreparedRequest [redacted]";
}

public sealed class PublicApiException : Exception
{
    public HttpStatusCode Status { get; }
    public ErrorDto Error { get; }
    public PublicApiException(HttpStatusCode status, ErrorDto error)
        : base($"PublicApi rejected request: {error.Code}") { Status = status; Error = error; }
}
