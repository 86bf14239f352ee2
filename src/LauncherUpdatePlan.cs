namespace ZensaVan;

/// <summary>
/// Read from the file passed with --apply-launcher-update; describes parent process and target
/// build.
/// </summary>
public sealed class LauncherUpdatePlan
{
    public int ParentPid { get; set; }
    public long ParentStartUtcTicks { get; set; }
    public string CurrentSha256 { get; set; } = "";
    public string TargetSha256 { get; set; } = "";
    public string TargetVersion { get; set; } = "";
    public long TargetSize { get; set; }
    public string Language { get; set; } = "";
    public string HealthToken { get; set; } = "";
}
