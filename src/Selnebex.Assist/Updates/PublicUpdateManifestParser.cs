/*
 * Turns a size-limited, strict JSON update manifest into a status and, when an update is
 * available, a PublicUpdateManifest. A boolean "available" set to false yields Unavailable without
 * reading other fields. An available update must carry every field within its bounds and a
 * download address on the server's own origin. ManifestUri and ManifestSignatureUri are left null
 * here.
 */
using System.Text.Json;

namespace Selnebex.Assist.Updates;

internal static class PublicUpdateManifestParser
{
    /// <summary>
    /// 32 KiB is 32,768 bytes, checked on the raw span before any parsing.
    /// </summary>
    internal const int MaximumManifestBytes = 32 * 1024;
    /// <summary>
    /// 80 MiB is 83,886,080 bytes, the upper bound accepted for sizeBytes.
    /// </summary>
    internal const long MaximumExecutableBytes = 80L * 1024 * 1024;

    public static PublicUpdateManifestStatus TryParse(
        ReadOnlySpan<byte> json,
        Uri serverUri,
        out PublicUpdateManifest? manifest)
    {
        manifest = null;
        // Empty input is Invalid, not Unavailable.
        if (json.IsEmpty || json.Length > MaximumManifestBytes)
        {
            return PublicUpdateManifestStatus.Invalid;
        }

        try
        {
            // Strict JSON nested at most 8 levels deep. Any JsonException becomes Invalid in the
            // catch below, and so does the InvalidOperationException that JsonElement throws for a
            // value of another kind or a string that is not valid text.
            using var document = JsonDocument.Parse(json.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8,
            });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("available", out var availableElement) ||
                availableElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return PublicUpdateManifestStatus.Invalid;
            }

            if (!availableElement.GetBoolean())
            {
                return PublicUpdateManifestStatus.Unavailable;
            }

            // The checks run in order and stop at the first failure. sha256 must be exactly 64 hex
            // characters, and sizeBytes must be an integer from 1 to 83,886,080, so 0 or 2.5 fail.
            // A string sizeBytes throws InvalidOperationException, which the catch turns into
            // Invalid. signed must be a JSON boolean.
            if (!TryGetBoundedString(root, "version", 80, out var version) ||
                !TryGetBoundedString(root, "sha256", 64, out var sha256) ||
                !PublicUpdateHash.TryDecodeSha256(sha256, out _) ||
                !root.TryGetProperty("sizeBytes", out var sizeElement) ||
                !sizeElement.TryGetInt64(out var sizeBytes) ||
                sizeBytes is <= 0 or > MaximumExecutableBytes ||
                !root.TryGetProperty("signed", out var signedElement) ||
                signedElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !TryGetBoundedString(root, "downloadUrl", 2048, out var downloadUrl) ||
                !TryResolveSameOriginDownload(serverUri, downloadUrl, out var downloadUri))
            {
                return PublicUpdateManifestStatus.Invalid;
            }

            manifest = new PublicUpdateManifest(
                version,
                sha256.ToLowerInvariant(),
                sizeBytes,
                signedElement.GetBoolean(),
                downloadUri!);
            return PublicUpdateManifestStatus.Available;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return PublicUpdateManifestStatus.Invalid;
        }
    }

    internal static bool TryResolveSameOriginDownload(Uri serverUri, string downloadUrl, out Uri? downloadUri)
    {
        downloadUri = null;
        if (!serverUri.IsAbsoluteUri ||
            !Uri.TryCreate(serverUri, downloadUrl, out var candidate) ||
            !candidate.IsAbsoluteUri ||
            !string.IsNullOrEmpty(candidate.UserInfo) ||
            !string.IsNullOrEmpty(candidate.Fragment) ||
            !string.Equals(candidate.Scheme, serverUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(candidate.IdnHost, serverUri.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            candidate.Port != serverUri.Port)
        {
            return false;
        }

        downloadUri = candidate;
        return true;
    }

    /// <summary>
    /// Requires a JSON string that is not blank and has at most maximumLength UTF-16 characters; on
    /// failure value is empty.
    /// </summary>
    private static bool TryGetBoundedString(
        JsonElement root,
        string propertyName,
        int maximumLength,
        out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var candidate = element.GetString();
        if (string.IsNullOrWhiteSpace(candidate) || candidate.Length > maximumLength)
        {
            return false;
        }

        value = candidate;
        return true;
    }
}
