namespace TorlaVo.Launcher.Models;

public sealed class LocalLauncherState
{
    /// <summary>The manifest version the client folder was last updated to, if any.</summary>
    public string? LastVersion { get; set; }
}
