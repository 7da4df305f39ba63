/*
 * Tests UpdateService against a local UpdateServer on a free loopback port, which serves a small
 * folder holding game.exe and data/a.txt. Each test gets a fresh temporary root and publishes that
 * folder as version 2, either file by file or as a package. The tests then check manifest reading,
 * the update decision, path checks, both update routes and package decryption failures. The
 * constructor points the static LauncherConfig at this server and root before any service call;
 * Dispose stops the server and deletes the root.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TorlaVo.Launcher.Models;
using TorlaVo.Launcher.Services;
using TorlaVo.Launcher.Stubs;
using Xunit;

namespace TorlaVo.Launcher.Tests;

// One class, so the tests that set the static LauncherConfig never run side by side.
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Holds served and client; because InstallRoot is set to it, the package Cache lands here too.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("launcher-tests").FullName;
    private readonly string served;
    private readonly string client;
    private readonly UpdateServer server;
    private readonly UpdateService service = new();

    public UpdateServiceTests()
    {
        served = Path.Combine(root, "served");
        client = Path.Combine(root, "client");
        Directory.CreateDirectory(Path.Combine(served, "data"));
        File.WriteAllText(Path.Combine(served, "game.exe"), "exe");
        File.WriteAllText(Path.Combine(served, "data", "a.txt"), "alpha");

        // Binding port 0 lets the system pick a free loopback port; the probe is stopped so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new UpdateServer(port);
        // Every UpdateService call reads these statics, so they must be set before a test body
        // runs.
        LauncherConfig.ManifestUrl = server.ManifestUrl;
        LauncherConfig.InstallRoot = root;
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(root, recursive: true);
    }

    private Task<UpdateManifest> PublishAsync(bool package)
    {
        // Publishing again replaces the manifest route, so a test may switch between package and
        // file-by-file releases.
        server.Publish(served, "2", "game.exe", package);
        return service.FetchManifestAsync();
    }

    private void CopyServedToClient()
    {
        foreach (var path in Directory.GetFiles(served, "*", SearchOption.AllDirectories))
        {
            // Keeps the subfolder layout, so data/a.txt lands in client/data.
            var dest = Path.Combine(client, Path.GetRelativePath(served, path));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(path, dest, overwrite: true);
        }
    }

    private void AssertClientHoldsServedFiles()
    {
        // Sorting makes the name lists comparable whatever order the folders enumerate in;
        // contents are then compared byte for byte.
        var names = (string dir) => Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(p => Path.GetRelativePath(dir, p)).Order().ToArray();
        Assert.Equal(names(served), names(client));
        foreach (var rel in names(served))
            Assert.Equal(File.ReadAllBytes(Path.Combine(served, rel)), File.ReadAllBytes(Path.Combine(client, rel)));
    }

    private sealed class Reports : List<UpdateProgress>, IProgress<UpdateProgress>
    {
        /// <summary>
        /// Keeps every report in arrival order, so [0] and [^1] are the first and last reports.
        /// </summary>
        public void Report(UpdateProgress value) => Add(value);
    }

    [Fact]
    public async Task FetchManifest_ReadsTheServersManifest()
    {
        var manifest = await PublishAsync(package: false);

        Assert.Equal("2", manifest.Version);
        Assert.Equal("game.exe", manifest.Launch.Exe);
        Assert.Equal(server.BaseUrl, manifest.BaseUrl);
        Assert.Null(manifest.Package);
        var file = Assert.Single(manifest.Files, f => f.Path == "data/a.txt");
        // "alpha" is 5 bytes.
        Assert.Equal(5, file.Size);
        Assert.True(UpdateService.HashesMatch(Path.Combine(served, "data", "a.txt"), file.Sha256));
    }

    [Fact]
    public async Task FetchManifest_RefusesNull()
    {
        // JSON null reads as no manifest at all, which the service refuses with this message.
        server.Routes["/updates/manifest.json"] = "null"u8.ToArray();

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchManifestAsync());
        Assert.Equal("Manifest inválido.", e.Message);
    }

    [Fact]
    public async Task NeedsUpdate_OnlyForTheFileWhoseHashDiffers()
    {
        var manifest = await PublishAsync(package: false);
        CopyServedToClient();
        var state = new LocalLauncherState { LastVersion = "2" };
        Assert.False(service.NeedsUpdate(manifest, client, state));

        File.WriteAllText(Path.Combine(client, "data", "a.txt"), "changed");

        Assert.True(service.NeedsUpdate(manifest, client, state));
        // Only a.txt changed, and game.exe still matches its hash.
        Assert.Equal("data/a.txt", Assert.Single(service.GetNeededFiles(manifest, client)).Path);
    }

    [Fact]
    public async Task NeedsUpdate_ExeMissingVersionChangedAndCurrentPackage()
    {
        var manifest = await PublishAsync(package: true);
        // The client folder is still empty, so the missing launch exe forces an update even at the
        // same version.
        Assert.True(service.NeedsUpdate(manifest, client, new LocalLauncherState { LastVersion = "2" }));

        CopyServedToClient();
        File.WriteAllText(Path.Combine(client, "data", "a.txt"), "changed");
        Assert.True(service.NeedsUpdate(manifest, client, new LocalLauncherState { LastVersion = "1" }));
        // A package release with the same version counts as current, whatever the files hold.
        Assert.False(service.NeedsUpdate(manifest, client, new LocalLauncherState { LastVersion = "2" }));
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("data/../../x")]
    public void EnsureSafeRelativePath_RefusesUnsafePaths(string path)
    {
        Assert.Throws<InvalidOperationException>(() => UpdateService.EnsureSafeRelativePath(path));
    }

    [Fact]
    public async Task ApplyUpdates_FileByFile_FetchesEachNeededFile()
    {
        var manifest = await PublishAsync(package: false);
        // A file with its own Url is fetched from there, relative to BaseUrl.
        server.Routes["/files/elsewhere/game.bin"] = server.Routes["/files/game.exe"];
        server.Routes.Remove("/files/game.exe");
        manifest.Files.Single(f => f.Path == "game.exe").Url = "/elsewhere/game.bin";
        var reports = new Reports();

        await service.ApplyUpdatesAsync(manifest, client, reports);

        AssertClientHoldsServedFiles();
        // Two files of 3 bytes ("exe") and 5 bytes ("alpha") give 8 bytes in total.
        Assert.Equal(("download", 2, 8L), (reports[0].Phase, reports[0].FilesTotal, reports[0].TotalBytes));
        Assert.Contains(reports, r => r.CurrentFile == "data/a.txt" && r.Phase == "download");
        Assert.Equal(("ok", 2, 8L), (reports[^1].Phase, reports[^1].FilesDone, reports[^1].BytesReceived));
    }

    [Fact]
    public async Task ApplyUpdates_RefusesAFileWhoseHashDiffers_AndKeepsTheOldOne()
    {
        var manifest = await PublishAsync(package: false);
        Directory.CreateDirectory(client);
        File.WriteAllText(Path.Combine(client, "game.exe"), "old");
        // The manifest holds the hash of "exe", so these bytes fail the check.
        server.Routes["/files/game.exe"] = "bad"u8.ToArray();

        var e = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.ApplyUpdatesAsync(manifest, client, null));

        Assert.Equal("Hash inválido: game.exe", e.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(client, "game.exe")));
        // The failed download leaves no game.exe.partial beside the old file.
        Assert.False(File.Exists(Path.Combine(client, "game.exe.partial")));
    }

    [Fact]
    public async Task ApplyUpdates_FromPackage_ReplacesTheClientFolder()
    {
        var manifest = await PublishAsync(package: true);
        Directory.CreateDirectory(Path.Combine(client, "old"));
        // The stray file must be gone afterwards, because the full file lists of client and served
        // are compared.
        File.WriteAllText(Path.Combine(client, "old", "stray.txt"), "stray");
        var reports = new Reports();

        await service.ApplyUpdatesAsync(manifest, client, reports);

        AssertClientHoldsServedFiles();
        // GetFiles throws on a missing folder, so Cache must exist yet hold no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "Cache")));
        // Distinct keeps first-seen order, so this also checks the order of the phases.
        Assert.Equal(["download", "decrypt", "extract", "ok"], reports.Select(r => r.Phase).Distinct());
    }

    [Fact]
    public async Task Package_RefusesOtherAlgorithmBadSignatureAndTamperedTag()
    {
        var manifest = await PublishAsync(package: true);
        // Only aes-256-gcm is accepted.
        manifest.Package!.Algo = "aes-128-cbc";
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyUpdatesAsync(manifest, client, null));

        var pak = UpdateServer.EncryptPak("zip"u8.ToArray());
        Assert.Equal("zip"u8.ToArray(), UpdateService.DecryptPak(pak));

        var badMagic = pak.ToArray();
        // One bit flipped in the magic makes the signature check fail.
        badMagic[0] ^= 1;
        var e = Assert.Throws<InvalidOperationException>(() => UpdateService.DecryptPak(badMagic));
        Assert.Equal("Assinatura do pacote inválida.", e.Message);

        var badTag = pak.ToArray();
        // The last byte belongs to the 16-byte tag, so GCM authentication fails; ThrowsAny also
        // accepts exceptions derived from CryptographicException.
        badTag[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => UpdateService.DecryptPak(badTag));
    }
}
