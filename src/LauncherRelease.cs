namespace ZensaVan;

/// <summary>
/// Update feed entry; ValidateRelease rejects bad URL, hash, size or version.
/// </summary>
public sealed class LauncherRelease
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
