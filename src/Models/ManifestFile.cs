namespace TorlaVo.Launcher.Models;

public sealed class ManifestFile
{
    public string Path { get; set; } = "";

    /// <summary>Where the file is fetched from, relative to BaseUrl; null means its Path.</summary>
    public string? Url { get; set; }
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
