/*
 * The three outcomes of reading an update manifest: malformed, no update offered, or an update
 * ready to download.
 */
namespace Selnebex.Assist.Updates;

internal enum PublicUpdateManifestStatus
{
    Invalid,
    Unavailable,
    Available
}
