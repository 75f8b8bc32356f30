/*
 * Turns a relay path sent by the server into a WebSocket URI on the same origin as the API base
 * URI, mapping https to wss and http to ws.
 */
namespace Selnebex.Protocol;

public static class RelayUriBuilder
{
    public static Uri Build(Uri serverBaseUri, string relayPath)
    {
        ArgumentNullException.ThrowIfNull(serverBaseUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(relayPath);

        if (!string.Equals(serverBaseUri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(serverBaseUri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            throw new SelnebexProtocolException("L'API doit utiliser une URL HTTP(S).");

        // Resolving against the base lets an absolute or scheme-relative relayPath replace scheme
        // or host, so the origin is checked again.
        var target = new Uri(serverBaseUri, relayPath);
        // Scheme, host and port must all equal the base's; a path like //otherhost/r changes the
        // host and is rejected.
        if (!string.Equals(target.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(target.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(target.Scheme, serverBaseUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(target.Host, serverBaseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            target.Port != serverBaseUri.Port)
            throw new SelnebexProtocolException("Le relais doit utiliser la même origine que l'API.");

        // Only the scheme is swapped; host, port, path and query carry over from the resolved
        // target.
        var builder = new UriBuilder(target)
        {
            Scheme = target.Scheme switch
            {
                "https" => "wss",
                "http" => "ws",
                _ => throw new SelnebexProtocolException("Le relais doit provenir d'une URL HTTP(S).")
            }
        };
        return builder.Uri;
    }
}
