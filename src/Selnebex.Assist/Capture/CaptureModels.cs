using System.Drawing;

namespace Selnebex.Assist.Capture;

/// <summary>
/// Une frame vidéo capturée avec ses métadonnées de timing.
/// </summary>
internal sealed record CapturedVideoFrame(
    CapturedDisplay Display,
    Video.H264EncodedFrame Video,
    TimeSpan CaptureTime,
    TimeSpan EncodeTime);

/// <summary>
/// Métadonnées de l'écran encodé : identifiant, bornes dans le bureau virtuel et échelle DPI.
/// </summary>
internal sealed record CapturedDisplay(
    CaptureDisplay SelectedDisplay,
    CaptureDisplay[] Displays,
    Rectangle VirtualDesktop,
    int Dpi,
    int EncodedWidth,
    int EncodedHeight)
{
    /// <summary>
    /// Selected display's rectangle in virtual-desktop coordinates; Displays and VirtualDesktop
    /// carry the whole layout this rectangle sits in.
    /// </summary>
    public Rectangle Bounds => SelectedDisplay.Bounds;
}

/// <summary>
/// Un écran détecté côté hôte avec ses coordonnées dans le bureau virtuel et son drapeau primaire.
/// </summary>
internal sealed record CaptureDisplay(
    string Id,
    string Label,
    Rectangle Bounds,
    bool Primary);
