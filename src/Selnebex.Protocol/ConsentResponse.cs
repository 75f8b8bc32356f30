/*
 * JSON message with a type tag saying whether viewing and control were each granted.
 */
using System.Text.Json.Serialization;

namespace Selnebex.Protocol;

public sealed record ConsentResponse(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("viewGranted")] bool ViewGranted,
    [property: JsonPropertyName("controlGranted")] bool ControlGranted);
