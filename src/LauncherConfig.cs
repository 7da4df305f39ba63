namespace TorlaVo.Launcher;

/// <summary>
/// Settings the launcher's caller may set before it uses the update service.
/// </summary>
public static class LauncherConfig
{
    /// <summary>The folder under which the package update keeps its Cache.</summary>
    public static string InstallRoot { get; set; } = AppContext.BaseDirectory;

    /// <summary>The update server's manifest address.</summary>
    public static string ManifestUrl { get; set; } = "https://updates.example/updates/manifest.json";
}
