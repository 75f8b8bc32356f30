/*
 * JSON shape of a newly created support session: its id, code, agent token, expiry and relay path.
 */
using System.Text.Json.Serialization;

namespace Selnebex.Protocol;

public sealed record CreateSupportSessionResponse(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("agentToken")] string AgentToken,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("relayPath")] string RelayPath,
    [property: JsonPropertyName("deviceRemembered")] bool DeviceRemembered = false,
    [property: JsonPropertyName("availableUntil")] DateTimeOffset? AvailableUntil = null,
    [property: JsonPropertyName("stableCode")] string? StableCode = null);
