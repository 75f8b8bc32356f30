/*
 * Decodes SHA-256 hex strings and compares a computed digest with an expected hex value in
 * constant time, zeroing the decoded copy afterwards.
 */
using System.Security.Cryptography;

namespace Selnebex.Assist.Updates;

internal static class PublicUpdateHash
{
    public static bool TryDecodeSha256(string? value, out byte[] hash)
    {
        hash = [];
        // The string must be exactly 64 characters; Convert.FromHexString accepts either case and
        // throws FormatException on any non-hex character.
        if (value is null || value.Length != SHA256.HashSizeInBytes * 2)
        {
            return false;
        }

        try
        {
            hash = Convert.FromHexString(value);
            return hash.Length == SHA256.HashSizeInBytes;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static bool FixedTimeEquals(ReadOnlySpan<byte> actual, string expectedHex)
    {
        // An undecodable expected value simply fails the comparison.
        if (!TryDecodeSha256(expectedHex, out var expected))
        {
            return false;
        }

        try
        {
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
        }
    }
}
