namespace Selnebex.Assist.Branding;

/// <summary>
/// An organization's look for the consent dialog and session screens; what it holds is read
/// nowhere yet, so it carries no member.
/// </summary>
internal sealed record OrganizationBranding;
