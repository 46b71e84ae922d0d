/*
 * Tests three helpers: IniHelper editing an existing INI file, ManifestSignature checking an ECDSA
 * P-256 signature over a version, URL and hash, and Glob matching a pattern against either a name
 * or a relative path.
 */
using System.Security.Cryptography;
using System.Text;
using BetterAutoBackup.Models;
using BetterAutoBackup.Services;

namespace BetterAutoBackup.Tests;

public class HelperTests : TempFolder
{
    [Fact]
    public void IniHelper_ReplacesAKeyKeepingTheFilesEncoding_AndAppendsAMissingSection()
    {
        var ini = Write("app.ini");
        // UTF-16 little-endian with a byte-order mark, so the check below can see that the
        // encoding was kept.
        File.WriteAllText(ini, "[Main]\r\nPath=old\r\n[Other]\r\nk=v\r\n", new UnicodeEncoding(false, true));

        IniHelper.WriteValue(ini, "main", "path", "new");
        IniHelper.WriteValue(ini, "Backup", "Last", "today");

        var bytes = File.ReadAllBytes(ini);
        Assert.Equal([0xFF, 0xFE], bytes[..2]);
        var lines = File.ReadAllLines(ini, Encoding.Unicode);
        // Section and key are found ignoring case, and the rewritten key takes the casing passed
        // in; a missing section goes at the end after a blank line.
        Assert.Equal(["[Main]", "path=new", "[Other]", "k=v", "", "[Backup]", "Last=today"], lines);
    }

    [Fact]
    public void ManifestSignature_VerifiesUnderTheSigningKey_AndRefusesAChangedFieldOrAnUnsignedPlatform()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var q = key.ExportParameters(false).Q;
        // 0x04 followed by X and Y is the uncompressed point form of the public key.
        var publicKey = Convert.ToBase64String([0x04, .. q.X!, .. q.Y!]);
        const string url = "https://example.invalid/setup.exe", sha = "ab12";
        var signature = Convert.ToBase64String(key.SignData(ManifestSignature.PayloadFor("1.2.0", url, sha), HashAlgorithmName.SHA256));

        // Signed as "ab12" but checked as "AB 12": the expected true shows that the hash is
        // compared without regard to case or spaces.
        Assert.True(ManifestSignature.Verify("1.2.0", url, "AB 12", signature, [publicKey]));
        Assert.False(ManifestSignature.Verify("1.2.1", url, sha, signature, [publicKey]));
        Assert.False(ManifestSignature.Verify("1.2.0", url + "x", sha, signature, [publicKey]));
        Assert.False(ManifestSignature.Verify("1.2.0", new UpdatePlatform { Url = url, Sha256 = sha }));
        Assert.False(ManifestSignature.Verify("1.2.0", new UpdatePlatform { Url = url, Sha256 = sha, Signature = signature }));
    }

    [Fact]
    public void Glob_MatchesAPatternWithASlashAgainstThePath_AndOneWithoutAgainstTheName()
    {
        Assert.True(Glob.MatchesNameOrPath(["Data/*.txt"], "a.txt", @"data\a.txt"));
        Assert.False(Glob.MatchesNameOrPath(["Data/*.txt"], "a.txt", "other/a.txt"));
        Assert.True(Glob.MatchesNameOrPath(["*.TXT"], "a.txt", "deep/down/a.txt"));
        // The pattern has no slash, so "deep*" is tried only against the name a.txt.
        Assert.False(Glob.MatchesNameOrPath(["deep*"], "a.txt", "deep/a.txt"));
        Assert.False(Glob.MatchesNameOrPath(["  "], "a.txt", "a.txt"));
    }
}
