/*
 * Describes a client build as JSON: its informational version, commit and target architecture.
 */
using System.Text.Json.Serialization;

namespace Selnebex.Protocol;

public sealed record ClientBuildMetadata(
    [property: JsonPropertyName("informationalVersion")] string InformationalVersion,
    [property: JsonPropertyName("commit")] string Commit,
    [property: JsonPropertyName("architecture")] string Architecture);
