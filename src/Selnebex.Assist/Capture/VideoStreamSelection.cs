namespace Selnebex.Assist.Capture;

/// <summary>État de sélection du flux vidéo partagé par le dialogue et la transmission.</summary>
internal sealed class VideoStreamSelection
{
    public bool ServerSupportsVideo { get; private set; }
    public bool Requested { get; private set; }
    public bool Failed { get; private set; }
    /// <summary>
    /// Incremented on every effective change so readers can detect a new state.
    /// </summary>
    public long Revision { get; private set; }
    /// <summary>
    /// After Fail, video stays off until Reset even while the server supports it.
    /// </summary>
    public bool AdvertiseVideo => ServerSupportsVideo && !Failed;
    public bool UseVideo => AdvertiseVideo && Requested;

    public void SetServerSupport(bool supported)
    {
        if (supported == ServerSupportsVideo) return;
        ServerSupportsVideo = supported;
        // Losing server support also drops the request.
        if (!supported) Requested = false;
        Revision++;
    }

    /// <summary>Retourne faux quand le serveur ne peut pas transporter la vidéo.</summary>
    public bool SelectVideo()
    {
        if (!AdvertiseVideo) return false;
        if (!Requested)
        {
            Requested = true;
            Revision++;
        }
        return true;
    }

    /// <summary>
    /// Changes the revision without changing any flag.
    /// </summary>
    public void InvalidateCapture() => Revision++;

    /// <summary>Supprime la vidéo sans masquer une indisponibilité serveur.</summary>
    public void Fail()
    {
        Failed = true;
        Requested = false;
        Revision++;
    }

    public void Reset()
    {
        Requested = Failed = ServerSupportsVideo = false;
        Revision++;
    }
}
