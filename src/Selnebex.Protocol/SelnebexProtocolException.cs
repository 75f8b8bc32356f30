namespace Selnebex.Protocol;

/// <summary>
/// Raised when server data breaks the protocol's rules; the message is shown to the user.
/// </summary>
public sealed class SelnebexProtocolException(string message) : Exception(message);
