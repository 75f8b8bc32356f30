/*
 * Immutable records that carry a consent request, the user's answer to it, and a snapshot of
 * session state.
 */
using Selnebex.Assist.Branding;

namespace Selnebex.Assist.Session;

internal sealed record ConsentRequest(
    string TechnicianName,
    string OrganizationName,
    bool RequestView,
    bool RequestControl,
    bool ViewAlreadyGranted,
    OrganizationBranding? Branding = null);

internal sealed record ConsentDecision(
    bool ViewGranted,
    bool ControlGranted);

/// <summary>
/// The trailing parameters have defaults, so callers can leave out the device, stable-code,
/// reference and branding details.
/// </summary>
internal sealed record SessionSnapshot(
    string Status,
    string? Code,
    DateTimeOffset? ExpiresAt,
    string? TechnicianName,
    string? OrganizationName,
    bool Connected,
    bool ViewGranted,
    bool ControlGranted,
    bool SecureDesktop,
    bool Paused,
    bool Ended,
    string? EndReason,
    bool DeviceRemembered = false,
    DateTimeOffset? AvailableUntil = null,
    bool HasStableCode = false,
    string? SessionReference = null,
    OrganizationBranding? Branding = null);
