/*
 * Relay handshake message as JSON, giving a type tag, protocol number, role, session id, token and
 * public key.
 */
using System.Text.Json.Serialization;

namespace Selnebex.Protocol;

public sealed record RelayHello(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("protocol")] int Protocol,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("publicKey")] string PublicKey);
