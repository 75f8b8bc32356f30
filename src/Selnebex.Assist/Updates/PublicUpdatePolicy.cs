/*
 * Decides whether update checks run for an audience and whether a candidate may replace the
 * running executable, based on their Authenticode identities. A manifest declaring signed needs a
 * trusted candidate with a matching publisher. An unsigned candidate needs the lab opt-in and no
 * publisher on either side.
 */
namespace Selnebex.Assist.Updates;

internal readonly record struct PublicUpdateTrustDecision(bool Allowed, string Reason);

internal static class PublicUpdatePolicy
{
    /// <summary>
    /// This is an exact, case-sensitive match; null or any other value disables checks.
    /// </summary>
    public static bool ShouldCheckForUpdates(string? audience)
        => audience is "public" or "organization";

    public static PublicUpdateTrustDecision EvaluateCandidate(
        bool manifestDeclaresSigned,
        bool allowUnsignedLabUpdates,
        AuthenticodeIdentity currentExecutable,
        AuthenticodeIdentity candidate)
    {
        if (manifestDeclaresSigned)
        {
            if (!candidate.IsTrusted || string.IsNullOrWhiteSpace(candidate.PublisherSubject))
            {
                return new PublicUpdateTrustDecision(false, "signature_authenticode_invalide");
            }

            // A current executable with no publisher accepts any trusted signed candidate.
            if (!string.IsNullOrWhiteSpace(currentExecutable.PublisherSubject) &&
                !string.Equals(
                    currentExecutable.PublisherSubject,
                    candidate.PublisherSubject,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new PublicUpdateTrustDecision(false, "editeur_signature_different");
            }

            return new PublicUpdateTrustDecision(true, "signed");
        }

        if (!allowUnsignedLabUpdates)
        {
            return new PublicUpdateTrustDecision(false, "mise_a_jour_non_signee_interdite");
        }

        // Blocks going from a signed build to an unsigned one, and a candidate that has a
        // publisher although the manifest says unsigned.
        if (!string.IsNullOrWhiteSpace(currentExecutable.PublisherSubject) ||
            !string.IsNullOrWhiteSpace(candidate.PublisherSubject))
        {
            return new PublicUpdateTrustDecision(false, "retrogradation_signature_interdite");
        }

        return new PublicUpdateTrustDecision(true, "unsigned_lab");
    }
}
