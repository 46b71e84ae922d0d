namespace BetterAutoBackup.Models;

/// <summary>
/// One platform's download in an update manifest, checked by ManifestSignature.
/// </summary>
public class UpdatePlatform
{
    public string Url { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;

    public string Signature { get; set; } = string.Empty;
}
