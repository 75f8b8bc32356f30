/*
 * Immutable description of one announced update, as built by the manifest parser.
 */
namespace Selnebex.Assist.Updates;

internal sealed record PublicUpdateManifest(
    string Version,
    string Sha256,
    long SizeBytes,
    bool Signed,
    Uri DownloadUri,
    Uri? ManifestUri = null,
    Uri? ManifestSignatureUri = null);
