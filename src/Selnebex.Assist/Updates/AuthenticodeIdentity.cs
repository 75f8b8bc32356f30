namespace Selnebex.Assist.Updates;

/// <summary>
/// What an executable's Authenticode signature tells: whether Windows trusts it, and the signing
/// certificate's subject, null or blank when unsigned.
/// </summary>
internal sealed record AuthenticodeIdentity(bool IsTrusted, string? PublisherSubject);
