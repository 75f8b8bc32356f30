/*
 * Turns a session end reason into two answers: whether the helper may go back to waiting, and a
 * French message for the user.
 */
namespace Selnebex.Assist.Session;

internal static class SessionEndPresentation
{
    /// <summary>
    /// Only the two viewer-side reasons qualify; null, "expired" and unknown reasons do not.
    /// </summary>
    public static bool CanReturnToWaiting(string? reason)
        => reason is "viewer_ended" or "viewer_disconnected";

    /// <summary>
    /// Several reason codes share one message; null and unknown codes get the generic text.
    /// </summary>
    public static string Describe(string? reason) => reason switch
    {
        "viewer_ended" => "Le technicien a terminé l’assistance.",
        "viewer_disconnected" => "Le technicien s’est déconnecté.",
        "expired" => "La session a expiré. Vous pouvez démarrer une nouvelle assistance.",
        "local_revoke" or "revoked" or "consent_revoked" => "L’accès a été retiré. L’assistance est terminée.",
        "refused" or "consent_refused" => "La demande a été refusée. L’assistance est terminée.",
        "network_lost" or "agent_disconnected" => "La connexion a été interrompue. L’assistance est terminée.",
        _ => "Assistance terminée."
    };
}
