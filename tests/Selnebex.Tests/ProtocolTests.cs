/*
 * Tests for the wire protocol. They check how a relay WebSocket address is built from the API
 * address and refused when it leaves the API's origin, and how audiences pair with binding-token
 * prefixes. They also check that JSON records keep fixed property names both ways and that omitted
 * optional keys get defaults.
 */
using System.Text.Json;
using Selnebex.Protocol;

namespace Selnebex.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public void RelayUriTurnsHttpIntoWebSocketAndKeepsHostPortPathAndQuery()
    {
        // A path starting with / replaces the API's /api/ path, and https becomes wss with the
        // port kept.
        Assert.Equal("wss://api.test:8443/relay/s1?v=1",
            RelayUriBuilder.Build(new Uri("https://api.test:8443/api/"), "/relay/s1?v=1").AbsoluteUri);
        // A relative path is appended under the API path, and http becomes ws.
        Assert.Equal("ws://api.test/api/relay", RelayUriBuilder.Build(new Uri("http://api.test/api/"), "relay").AbsoluteUri);
    }

    /// <summary>
    /// Origin means scheme, host and port together, so changing any one of them is refused, as is
    /// an API on a scheme other than HTTP(S).
    /// </summary>
    [Theory]
    [InlineData("ftp://api.test/", "/relay", "L'API doit utiliser une URL HTTP(S).")]
    [InlineData("https://api.test/", "https://other.test/relay", "Le relais doit utiliser la même origine que l'API.")]
    [InlineData("https://api.test/", "http://api.test/relay", "Le relais doit utiliser la même origine que l'API.")]
    [InlineData("https://api.test/", "https://api.test:444/relay", "Le relais doit utiliser la même origine que l'API.")]
    public void RelayUriRefusesANonHttpApiAndARelayOfAnotherOrigin(string api, string relayPath, string message)
    {
        var exception = Assert.Throws<SelnebexProtocolException>(() => RelayUriBuilder.Build(new Uri(api), relayPath));
        // The exact French message is part of the expected behaviour.
        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void RelayUriRefusesABlankPath() =>
        Assert.ThrowsAny<ArgumentException>(() => RelayUriBuilder.Build(new Uri("https://api.test/"), " "));

    [Fact]
    public void AudiencesMatchTheirOwnTokenPrefixCaseSensitively()
    {
        Assert.True(SessionAudiences.IsSupported("organization"));
        // Audience names are case-sensitive.
        Assert.False(SessionAudiences.IsSupported("Public"));
        Assert.True(SessionAudiences.HasCompatibleBindingToken("organization", "selnebex1.abc"));
        // "bazop1." is 7 characters, so a 160-character token is accepted and a 161-character one
        // is refused.
        Assert.True(SessionAudiences.HasCompatibleBindingToken("public", "bazop1." + new string('x', 153)));
        Assert.False(SessionAudiences.HasCompatibleBindingToken("public", "bazop1." + new string('x', 154)));
        // A token is accepted only with the prefix that belongs to its own audience.
        Assert.False(SessionAudiences.HasCompatibleBindingToken("public", "selnebex1.abc"));
        Assert.False(SessionAudiences.HasCompatibleBindingToken("Public", "bazop1.abc"));
        Assert.False(SessionAudiences.HasCompatibleBindingToken("public", "  "));
    }

    [Fact]
    public void WireRecordsWriteAndReadTheirFixedKeys()
    {
        // Each record serializes to exactly this text, key order included, and reading the text
        // back must give a record equal by value.
        AssertRoundTrip(new RelayHello("hello", 1, "agent", "s1", "tok", "pk"),
            """{"type":"hello","protocol":1,"role":"agent","sessionId":"s1","token":"tok","publicKey":"pk"}""");
        AssertRoundTrip(new ConsentResponse("consent", true, false),
            """{"type":"consent","viewGranted":true,"controlGranted":false}""");
        AssertRoundTrip(new ClientBuildMetadata("1.2.3-rc.1", "abc", "x64"),
            """{"informationalVersion":"1.2.3-rc.1","commit":"abc","architecture":"x64"}""");
        // Guid.Empty is written in its standard hyphenated form.
        AssertRoundTrip(new RememberedDeviceIdentity(Guid.Empty, "secret", "PC", "marie"),
            """{"id":"00000000-0000-0000-0000-000000000000","secret":"secret","name":"PC","userName":"marie"}""");
    }

    [Fact]
    public void CreateSessionReplyDefaultsTheKeysItLeavesOut()
    {
        var reply = JsonSerializer.Deserialize<CreateSupportSessionResponse>(
            """{"sessionId":"s1","code":"123","agentToken":"tok","expiresAt":"2026-12-14T10:00:00+00:00","relayPath":"/relay"}""")!;
        Assert.Equal(new CreateSupportSessionResponse("s1", "123", "tok",
            new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), "/relay"), reply);
        // Keys absent from the JSON fall back to false or null.
        Assert.False(reply.DeviceRemembered);
        Assert.Null(reply.AvailableUntil);
        Assert.Null(reply.StableCode);
        var remembered = JsonSerializer.Deserialize<CreateSupportSessionResponse>(
            """{"sessionId":"s1","code":"123","agentToken":"tok","expiresAt":"2026-12-14T10:00:00+00:00","relayPath":"/relay","deviceRemembered":true,"availableUntil":"2026-12-15T10:00:00+00:00","stableCode":"777"}""")!;
        Assert.True(remembered.DeviceRemembered);
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.Zero), remembered.AvailableUntil);
        Assert.Equal("777", remembered.StableCode);
    }

    private static void AssertRoundTrip<T>(T value, string json)
    {
        Assert.Equal(json, JsonSerializer.Serialize(value));
        Assert.Equal(value, JsonSerializer.Deserialize<T>(json));
    }
}
