/*
 * Names the two session audiences and checks that a binding token starts with its audience's
 * prefix.
 */
namespace Selnebex.Protocol;

public static class SessionAudiences
{
    public const string Organization = "organization";
    public const string Public = "public";

    public static bool IsSupported(string audience) =>
        audience is Organization or Public;

    public static bool HasCompatibleBindingToken(string audience, string bindingToken)
    {
        // Blank tokens, or tokens over 160 characters, fail before any prefix check.
        if (string.IsNullOrWhiteSpace(bindingToken) || bindingToken.Length > 160) return false;
        // An unknown audience maps to null and always fails; matching is case-sensitive.
        var prefix = audience switch
        {
            Organization => "selnebex1.",
            Public => "bazop1.",
            _ => null
        };
        return prefix is not null && bindingToken.StartsWith(prefix, StringComparison.Ordinal);
    }
}
