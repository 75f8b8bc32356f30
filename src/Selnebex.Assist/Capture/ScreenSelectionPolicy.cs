/*
 * Picks the display to capture: a display whose identifier matches the requested one exactly
 * (ordinal) wins, otherwise the first primary display, otherwise the first in the list; Contains
 * checks membership with the same comparison.
 */
namespace Selnebex.Assist.Capture;

/// <summary>
/// Sélectionne l'écran capturé en conservant l'identifiant choisi lorsqu'il existe encore, puis revient à l'écran primaire.
/// </summary>
internal static class ScreenSelectionPolicy
{
    public static CaptureDisplay Resolve(IReadOnlyList<CaptureDisplay> displays, string? selectedDisplayId)
    {
        if (displays.Count == 0)
            throw new InvalidOperationException("Aucun écran n'est disponible dans cette session Windows.");

        if (!string.IsNullOrWhiteSpace(selectedDisplayId))
        {
            var selected = displays.FirstOrDefault(display =>
                string.Equals(display.Id, selectedDisplayId, StringComparison.Ordinal));
            if (selected is not null)
                return selected;
        }

        // Reached when no identifier was given or it no longer matches, for example after that
        // monitor was removed.
        return displays.FirstOrDefault(display => display.Primary) ?? displays[0];
    }

    public static bool Contains(IReadOnlyList<CaptureDisplay> displays, string displayId) =>
        displays.Any(display => string.Equals(display.Id, displayId, StringComparison.Ordinal));
}
