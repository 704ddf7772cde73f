/*
 * Declares the JSON request and response bodies of a public API as immutable records that
 * System.Text.Json maps to camelCase keys through explicit property-name attributes. Members
 * marked required must be set when a record is built in code. When reading JSON, System.Text.Json
 * rejects input that lacks a key for one of them, but a missing optional key just leaves its
 * member null.
 */
namespace Calmenex.PublicApi;

#pragma warning disable CS1591

/// <summary>
/// The plan array and channel array come straight from the JSON, so an empty array is a valid value
/// and is not treated as absent.
/// </summary>
public sealed record PlansDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("version")]
    public required long Version { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyName("items")]
    public required global::Calmenex.PublicApi.PlanDto[] Items { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyName("paymentChannels")]
    public required string[] PaymentChannels { get; init; }
}

public sealed record PollResultDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// Both fields are nullable and not required, so a reply carrying only a status still
    /// deserializes. With default options, a null value is written out as JSON null.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("wechatMasked")]
    public string? WechatMasked { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyName("verificationId")]
    public string? VerificationId { get; init; }
}

public sealed record PublicApideleteV1AuthWechatAttemptsIdRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("pollToken")]
    public required string PollToken { get; init; }
}

/// <summary>
/// With no members, this record serializes to an empty object and accepts any object on input.
/// </summary>
public sealed record PublicApipostV1AuthLogoutRequestDto
{
}

public sealed record PublicApipostV1AuthRecoveryWechatAttemptsIdPollRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("pollToken")]
    public required string PollToken { get; init; }
}

public sealed record PublicApipostV1AuthRecoveryWechatAttemptsRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("device")]
    public required global::Calmenex.PublicApi.DeviceDto Device { get; init; }
}

public sealed record PublicApipostV1AuthWechatAttemptsIdClaimRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("pollToken")]
    public required string PollToken { get; init; }

    /// <summary>
    /// Confirm is required, so a body that omits it is rejected instead of being read as false.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("confirm")]
    public required bool Confirm { get; init; }
}

public sealed record PublicApipostV1AuthWechatAttemptsIdPollRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("pollToken")]
    public required string PollToken { get; init; }
}

public sealed record PublicApipostV1AuthWechatAttemptsRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("device")]
    public required global::Calmenex.PublicApi.DeviceDto Device { get; init; }

    /// <summary>
    /// Both fields may be left out, since only the device is mandatory in this body.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("invitationCode")]
    public string? InvitationCode { get; init; }

    [global::System.Text.Json.Serialization.JsonPropertyName("captchaTicket")]
    public string? CaptchaTicket { get; init; }
}

public sealed record PublicApipostV1IdentitiesVerifyWechatAttemptsIdPollRequestDto
{
    [global::System.Text.Json.Serialization.JsonPropertyName("pollToken")]
    public required string PollToken { get; init; }
}

public sealed record PublicApipostV1IdentitiesVerifyWechatAttemptsRequestDto
{
}
