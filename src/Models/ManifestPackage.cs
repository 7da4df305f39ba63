namespace TorlaVo.Launcher.Models;

public sealed class ManifestPackage
{
    public string Algo { get; set; } = "";
    public string Path { get; set; } = "";

    /// <summary>Where the package is fetched from, relative to BaseUrl; null means its Path.</summary>
    public string? Url { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
