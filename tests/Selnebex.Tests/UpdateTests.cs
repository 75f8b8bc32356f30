/*
 * Tests for public self-update. Manifest bytes are parsed against the update server into a status
 * and a manifest. A SHA-256 is decoded from hex and compared with a hash. Whether a candidate
 * executable may replace the running one depends on its Authenticode signature and publisher, and
 * version strings are compared for upgrades and against the executable's own version fields. A
 * final test checks how long the launcher waits for the child process to signal that it started.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Selnebex.Assist.Updates;

namespace Selnebex.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// The base path is /api/, while the download "/dl/x.exe" resolves from the root of the same
    /// origin.
    /// </summary>
    private static readonly Uri Server = new("https://updates.test/api/");
    /// <summary>
    /// 64 uppercase hex digits. The parsed manifest holds them in lowercase.
    /// </summary>
    private static readonly string Sha = new('A', 64);

    [Fact]
    public void ManifestIsAvailableWithASameOriginDownload()
    {
        var status = Parse($$"""{"available":true,"version":"1.2.3","sha256":"{{Sha}}","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe"}""", out var manifest);
        Assert.Equal(PublicUpdateManifestStatus.Available, status);
        Assert.Equal(new PublicUpdateManifest("1.2.3", new string('a', 64), 5, true, new Uri("https://updates.test/dl/x.exe")), manifest);
        Assert.Equal(PublicUpdateManifestStatus.Unavailable, Parse("""{"available":false}""", out manifest));
        // An unavailable manifest yields no manifest object.
        Assert.Null(manifest);
    }

    [Theory]
    [InlineData("")]
    [InlineData("[]")]
    [InlineData("""{"available":"yes"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe",}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"abc","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":"5","signed":true,"downloadUrl":"/dl/x.exe"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":83886081,"signed":true,"downloadUrl":"/dl/x.exe"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":5,"signed":1,"downloadUrl":"/dl/x.exe"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":5,"signed":true,"downloadUrl":"https://other.test/x.exe"}""")]
    [InlineData("""{"available":true,"version":"1.2.3","sha256":"SHA","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe#part"}""")]
    [InlineData("""{"available":true,"version":" ","sha256":"SHA","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe"}""")]
    [InlineData("""{"available":true,"version":"\ud800","sha256":"SHA","sizeBytes":5,"signed":true,"downloadUrl":"/dl/x.exe"}""")]
    public void AnyMalformedManifestIsInvalid(string json)
    {
        // Each row gets the valid 64-digit hash through Replace, so it fails only on its own
        // defect: empty input, a non-object, a non-boolean flag, a trailing comma, a 3-digit hash,
        // a string size, a size of 83,886,081 (one byte past 80 × 1,048,576), a numeric signed
        // flag, another origin, a fragment, a blank version, or a lone surrogate.
        Assert.Equal(PublicUpdateManifestStatus.Invalid, Parse(json.Replace("SHA", Sha), out var manifest));
        Assert.Null(manifest);
    }

    [Fact]
    public void HashDecodes64HexCharactersAndComparesThem()
    {
        var hash = SHA256.HashData("mise à jour"u8);
        var hex = Convert.ToHexString(hash).ToLowerInvariant();
        Assert.True(PublicUpdateHash.TryDecodeSha256(hex, out var decoded));
        Assert.Equal(hash, decoded);
        // 62 digits are refused, and the output is then empty rather than partly filled.
        Assert.False(PublicUpdateHash.TryDecodeSha256(hex[..62], out decoded));
        Assert.Empty(decoded);
        Assert.False(PublicUpdateHash.TryDecodeSha256("zz" + hex[2..], out _));
        // The hex comparison ignores case.
        Assert.True(PublicUpdateHash.FixedTimeEquals(hash, hex.ToUpperInvariant()));
        Assert.False(PublicUpdateHash.FixedTimeEquals(hash, Sha));
        // A null hex string compares unequal instead of throwing.
        Assert.False(PublicUpdateHash.FixedTimeEquals(hash, null!));
    }

    /// <summary>
    /// Columns are the manifest's signed claim, whether unsigned lab builds are allowed, the
    /// running build's publisher, whether the candidate is trusted, the candidate's publisher, and
    /// then the expected verdict and reason code.
    /// </summary>
    [Theory]
    [InlineData(true, false, "CN=Editeur", true, "cn=editeur", true, "signed")]
    [InlineData(true, false, null, true, "CN=Editeur", true, "signed")]
    [InlineData(true, false, "CN=Editeur", false, "CN=Editeur", false, "signature_authenticode_invalide")]
    [InlineData(true, false, null, true, " ", false, "signature_authenticode_invalide")]
    [InlineData(true, false, "CN=Editeur", true, "CN=Autre", false, "editeur_signature_different")]
    [InlineData(false, false, null, false, null, false, "mise_a_jour_non_signee_interdite")]
    [InlineData(false, true, "CN=Editeur", false, null, false, "retrogradation_signature_interdite")]
    [InlineData(false, true, null, true, "CN=Editeur", false, "retrogradation_signature_interdite")]
    [InlineData(false, true, null, false, null, true, "unsigned_lab")]
    public void CandidateTrustFollowsSignatureAndPublisher(bool declaresSigned, bool allowUnsignedLab,
        string? currentPublisher, bool candidateTrusted, string? candidatePublisher, bool allowed, string reason)
    {
        // The running build is always passed as trusted. Publishers compare case-insensitively,
        // and a running build without a publisher accepts any trusted candidate that names one. A
        // blank or different candidate publisher is refused. An unsigned claim is refused unless
        // lab builds are allowed, and even then only when neither side has a trusted publisher.
        var decision = PublicUpdatePolicy.EvaluateCandidate(declaresSigned, allowUnsignedLab,
            new AuthenticodeIdentity(true, currentPublisher), new AuthenticodeIdentity(candidateTrusted, candidatePublisher));
        Assert.Equal((allowed, reason), (decision.Allowed, decision.Reason));
    }

    [Fact]
    public void OnlyPublicAndOrganizationAudiencesCheckForUpdates()
    {
        Assert.True(PublicUpdatePolicy.ShouldCheckForUpdates("organization"));
        Assert.False(PublicUpdatePolicy.ShouldCheckForUpdates("Public"));
        // Audience matching is case-sensitive, and a null audience never checks.
        Assert.False(PublicUpdatePolicy.ShouldCheckForUpdates(null));
    }

    [Theory]
    [InlineData("1.2.4", "1.2.3", true)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("1.2", "1.1.9.9", true)]
    [InlineData("1.0", "1.0-rc.1", true)]
    [InlineData("1.0-rc.1", "1.0", false)]
    [InlineData("1.0-rc.10", "1.0-rc.9", true)]
    [InlineData("1.0-rc", "1.0-10", true)]
    [InlineData("1.0-a.1", "1.0-a", true)]
    [InlineData("1.0-b+build.1", "1.0-a", true)]
    [InlineData("2.0-", "1.0", false)]
    [InlineData("2.0-r_c", "1.0", false)]
    [InlineData("1.2.3.4.5", "1.0", false)]
    [InlineData("2..0", "1.0", false)]
    [InlineData("2.0", "", false)]
    public void StrictUpgradeOrdersReleasesAbovePreReleases(string candidate, string current, bool upgrade) =>
        Assert.Equal(upgrade, PublicUpdateVersion.IsStrictUpgrade(candidate, current));

    /// <summary>
    /// Build metadata is dropped before the announced and product versions are compared,
    /// pre-release included. The file version must equal the numeric part padded to four parts, so
    /// "1.2" matches 1.2.0.0. A null on either side never matches.
    /// </summary>
    [Theory]
    [InlineData("1.2.3+abc", "1.2.3+def", "1.2.3.0", true)]
    [InlineData("1.2", "1.2", "1.2.0.0", true)]
    [InlineData("1.2.3-rc.1", "1.2.3-rc.1", "1.2.3.0", true)]
    [InlineData("1.2.3", "1.2.3-rc.1", "1.2.3.0", false)]
    [InlineData("1.2.3", null, "1.2.3.0", false)]
    [InlineData("1.2.3", "1.2.3", "1.2.4.0", false)]
    [InlineData("1.2.3", "1.2.3", null, false)]
    public void AnnouncedVersionMustMatchTheExecutableVersions(string announced, string? product, string? file, bool matches) =>
        Assert.Equal(matches, PublicUpdateVersion.MatchesExecutableVersion(announced, product, file));

    [Fact]
    public void AcknowledgementIsTrueOnlyWhenTheChildSignals()
    {
        // The event is already set, so the wait succeeds at once.
        using var signalled = new PublicUpdateAcknowledgement(new EventWaitHandle(true, EventResetMode.ManualReset), "--ack");
        Assert.True(signalled.WaitForChild(Process.GetCurrentProcess(), TimeSpan.FromSeconds(5)));

        using var silent = new PublicUpdateAcknowledgement(new EventWaitHandle(false, EventResetMode.ManualReset), "--ack");
        using var child = Process.Start("true");
        child.WaitForExit();
        var watch = Stopwatch.StartNew();
        // The child exits without signalling, so the wait ends well before its 30 s timeout.
        Assert.False(silent.WaitForChild(child, TimeSpan.FromSeconds(30)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        // A live process that never signals waits out the full 250 ms and returns false.
        Assert.False(silent.WaitForChild(Process.GetCurrentProcess(), TimeSpan.FromMilliseconds(250)));
    }

    /// <summary>
    /// Feeds the JSON as UTF-8 bytes against the fixed test server.
    /// </summary>
    private static PublicUpdateManifestStatus Parse(string json, out PublicUpdateManifest? manifest) =>
        PublicUpdateManifestParser.TryParse(Encoding.UTF8.GetBytes(json), Server, out manifest);
}
