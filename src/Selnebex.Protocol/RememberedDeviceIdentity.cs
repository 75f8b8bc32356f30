/*
 * JSON record of a remembered device: its Guid id, secret, display name and user name.
 */
using System.Text.Json.Serialization;

namespace Selnebex.Protocol;

public sealed record RememberedDeviceIdentity(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("secret")] string Secret,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("userName")] string UserName);
