namespace TorlaVo.Launcher.Models;

public sealed class ManifestLaunch
{
    /// <summary>The executable's path relative to the client folder.</summary>
    public string Exe { get; set; } = "";
}
