namespace TorlaVo.Launcher.Models;

public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public ManifestLaunch Launch { get; set; } = new();
    public List<ManifestFile> Files { get; set; } = new();

    /// <summary>The encrypted package; null for a file-by-file release.</summary>
    public ManifestPackage? Package { get; set; }
}
