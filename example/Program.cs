// The library's short example: the launcher's part of an update.
// Usage: Example <manifest-url> <client-folder> [last-installed-version]
using TorlaVo.Launcher;
using TorlaVo.Launcher.Models;
using TorlaVo.Launcher.Services;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <manifest-url> <client-folder> [last-installed-version]");
    return 2;
}

LauncherConfig.ManifestUrl = args[0];
var clientRoot = Path.GetFullPath(args[1]);
var service = new UpdateService();
var manifest = await service.FetchManifestAsync();
var state = new LocalLauncherState { LastVersion = args.Length > 2 ? args[2] : null };

var needed = service.NeedsUpdate(manifest, clientRoot, state);
Console.WriteLine($"Manifest version {manifest.Version}: update needed: {needed}");
if (manifest.Package is null)
{
    foreach (var file in service.GetNeededFiles(manifest, clientRoot))
        Console.WriteLine($"  needed: {file.Path}");
}

if (needed)
    await service.ApplyUpdatesAsync(manifest, clientRoot, new ConsoleProgress());

state.LastVersion = manifest.Version;
Console.WriteLine($"Update still needed: {service.NeedsUpdate(manifest, clientRoot, state)}");
return 0;

/// <summary>Prints each report as it comes, in the order the service reports them.</summary>
sealed class ConsoleProgress : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress p) =>
        Console.WriteLine($"  {p.Phase}: {p.CurrentFile} {p.BytesReceived}/{p.TotalBytes} bytes, {p.FilesDone}/{p.FilesTotal} files");
}
