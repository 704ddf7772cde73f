/*
 * Moves JSON messages over a stream as frames: a four-byte little-endian length, then at most 64
 * KiB of UTF-8 JSON. Read checks the length before allocating, rejects repeated property names at
 * any depth, then deserializes with unknown members disallowed. Write serializes with the same
 * options, refuses oversize payloads and flushes after each frame. Payload buffers are zeroed once
 * used, even on failure. Validate checks that a request carries exactly the optional field its
 * command needs before it is acted on.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calmenex.Beta;
namespace Calmenex.Presentation;

internal static class C20Frames
{
    /// <summary>
    /// Unknown JSON members make deserialization throw, and nesting deeper than 20 levels is
    /// rejected.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 20 };
    /// <summary>
    /// 65,536 bytes; this limit covers the payload only, not the four-byte header.
    /// </summary>
    private const int Limit = 64 * 1024;

    /// <summary>
    /// JsonDocument.Parse accepts repeated names, so this recursive walk is what rejects them;
    /// names are compared case-sensitively, so "a" and "A" may both appear.
    /// </summary>
    private static void Unique(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in node.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new IOException("Duplicate C20 field");
                }
                Unique(property.Value);
            }
        }
        else if (node.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in node.EnumerateArray())
            {
                Unique(item);
            }
        }
    }

    /// <summary>
    /// ReadExactlyAsync throws if the stream ends before the header or payload is complete, so a
    /// partial frame never reaches the parser.
    /// </summary>
    internal static async Task<T> Read<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero, negative values from a set high bit, and anything over Limit fail before
        // allocation; header bytes 00 00 01 00 give 65,536 and pass, while 01 00 01 00 give 65,537
        // and fail.
        if (length is < 1 or > Limit)
        {
            throw new IOException("C20 frame limit");
        }
        var bytes = new byte[length];
        try
        {
            await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
            // The parser's depth limit matches the serializer options, so both stages refuse the
            // same nesting.
            using var value = JsonDocument.Parse(bytes, new() { MaxDepth = 20 });
            Unique(value.RootElement);
            // A payload of literal JSON null deserializes to null and is reported as a missing
            // frame.
            return JsonSerializer.Deserialize<T>(value.RootElement, Json) ?? throw new IOException("Missing C20 frame");
        }
        finally
        {
            // Runs even when parsing, the duplicate check or deserialization throws; the header
            // buffer is not wiped.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal static async Task Write<T>(Stream stream, T value, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        try
        {
            // The limit applies to the encoded UTF-8 byte count, so it can only be checked after
            // serialization; nothing is written for an oversize value.
            if (bytes.Length > Limit)
            {
                throw new IOException("C20 frame limit");
            }
            var header = new byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
            await stream.WriteAsync(header, ct).ConfigureAwait(false);
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Act needs Action, Authenticate needs Login, Password needs Password, Headphone and
    /// DebugExport need Value, and every other optional field must be null.
    /// </summary>
    internal static void Validate(C20Request request)
    {
        // Sequence must be positive; numeric command values outside the enum fail here.
        if (request.Sequence <= 0 || !Enum.IsDefined(request.Command))
        {
            throw new IOException("Invalid C20 command");
        }
        var expectsAction = request.Command == C20Command.Act;
        var expectsLogin = request.Command == C20Command.Authenticate;
        var expectsPassword = request.Command == C20Command.Password;
        var expectsValue = request.Command is C20Command.Headphone or C20Command.DebugExport;
        // Each flag must match whether its field is present, so a Password command that also
        // carries Value fails, as does an Act without Action.
        if (expectsAction != request.Action.HasValue || expectsLogin != (request.Login is not null) || expectsPassword != (request.Password is not null) || expectsValue != (request.Value is not null))
        {
            throw new IOException("C20 command fields");
        }
        // Redeem is refused here even though it is a defined action.
        if (expectsAction && (!Enum.IsDefined(request.Action!.Value) || request.Action is BetaPageAction.Redeem))
        {
            throw new IOException("C20 action unavailable");
        }
        if (expectsLogin)
        {
            var login = request.Login!;
            if (login.Account is null || login.Password is null)
            {
                throw new IOException("C20 login fields");
            }
            // The account rules run only after the null checks, so they never receive a missing
            // account or password.
            BetaAccountRules.Authenticate(new BetaAccountRequest(login.Account, login.Password, login.Invitation));
        }
        if (expectsPassword)
        {
            var password = request.Password!;
            if (password.OldPassword is null || password.NewPassword is null)
            {
                throw new IOException("C20 password fields");
            }
        }
        // Runs only after both passwords are known to be non-null.
        if (expectsPassword)
        {
            BetaAccountRules.ChangePassword(new BetaPasswordChangeRequest(request.Password!.OldPassword, request.Password.NewPassword));
        }
        // "   " fails as blank, and a 2,048-character value passes while 2,049 fails.
        if (expectsValue && (string.IsNullOrWhiteSpace(request.Value) || request.Value!.Length > 2048))
        {
            throw new IOException("C20 value bounds");
        }
    }
}
