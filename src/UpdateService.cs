/*
 * Downloads a JSON update manifest and brings a client folder in line with it, either one file at
 * a time or from a single encrypted archive. FetchManifestAsync reads the manifest, and
 * NeedsUpdate decides whether there is any work to do. ApplyUpdatesAsync then fetches each file
 * whose SHA-256 differs from the manifest or, when the manifest has a Package, hands off to
 * ApplyPackageAsync, which downloads, verifies, decrypts and unpacks the archive over the client
 * folder. Every download goes through DownloadToFileAsync and is checked with HashesMatch before
 * it is used.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaVo.Launcher.Models;

namespace TorlaVo.Launcher.Services;

public sealed class UpdateService
{
    /// <summary>
    /// One static client is reused by every request in this class.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(60) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The seven-byte header, six letters plus a NUL, that DecryptPak requires at the very start of
    /// a package.
    /// </summary>
    private static readonly byte[] PakMagic = Encoding.ASCII.GetBytes("PNPAK1\0");

    public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct = default)
    {
        // The current Unix seconds are added as a query parameter, so each fetch uses a different
        // URL and an intermediate cache is unlikely to return an older manifest.
        var bust = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var url = LauncherConfig.ManifestUrl + "?t=" + bust;
        using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, JsonOpts, ct).ConfigureAwait(false);
        // The deserializer yields null when the body is the JSON literal null, so that case is
        // turned into an exception instead of a null manifest.
        return manifest ?? throw new InvalidOperationException("Manifest inválido.");
    }

    public static void EnsureSafeRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidOperationException("Caminho de arquivo vazio no manifest.");
        // Forward slashes are turned into the platform separator before the rooted check. Any path
        // containing two dots anywhere, even inside a file name, is rejected.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(normalized) || normalized.Contains("..", StringComparison.Ordinal))
            throw new InvalidOperationException($"Caminho inseguro no manifest: {relativePath}");
    }

    /// <summary>
    /// The checks run in order: a missing launch executable or a differing LastVersion means true.
    /// In package mode the result is then false without hashing anything. Otherwise every listed
    /// file is hashed, so an unchanged version with one corrupted file still returns true.
    /// </summary>
    public bool NeedsUpdate(UpdateManifest manifest, string clientRoot, LocalLauncherState state)
    {
        var exePath = Path.Combine(clientRoot, manifest.Launch.Exe.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(exePath))
            return true;

        if (!string.Equals(state.LastVersion, manifest.Version, StringComparison.Ordinal))
            return true;

        if (manifest.Package is not null)
            return false;

        // An empty Files list returns false without calling GetNeededFiles.
        return manifest.Files.Count > 0 && GetNeededFiles(manifest, clientRoot).Count > 0;
    }

    public List<ManifestFile> GetNeededFiles(UpdateManifest manifest, string clientRoot)
    {
        var needed = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            EnsureSafeRelativePath(file.Path);
            var localPath = Path.Combine(clientRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
            // An empty Sha256 makes HashesMatch return false, so such an entry is counted as
            // needed on every check.
            if (!File.Exists(localPath) || !HashesMatch(localPath, file.Sha256))
                needed.Add(file);
        }

        return needed;
    }

    public async Task ApplyUpdatesAsync(
        UpdateManifest manifest,
        string clientRoot,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(clientRoot);

        if (manifest.Package is not null)
        {
            await ApplyPackageAsync(manifest, clientRoot, progress, ct).ConfigureAwait(false);
            return;
        }

        var needed = GetNeededFiles(manifest, clientRoot);
        // Negative sizes count as zero. If no sizes are known, totalBytes is 0 and the progress
        // callback falls back to each response's own length.
        var totalBytes = needed.Sum(f => Math.Max(0L, f.Size));
        var receivedTotal = 0L;

        progress?.Report(new UpdateProgress
        {
            Phase = needed.Count == 0 ? "ok" : "download",
            FilesTotal = needed.Count,
            TotalBytes = totalBytes
        });

        var baseUrl = manifest.BaseUrl.TrimEnd('/') + "/";
        for (var i = 0; i < needed.Count; i++)
        {
            // Cancellation is checked here between files; within a file, the token passed to the
            // download handles it.
            ct.ThrowIfCancellationRequested();
            var file = needed[i];
            EnsureSafeRelativePath(file.Path);
            // A per-file Url takes precedence over Path. Backslashes in Path are flipped so they
            // form a valid URL segment.
            var rel = string.IsNullOrWhiteSpace(file.Url)
                ? file.Path.Replace('\\', '/')
                : file.Url.TrimStart('/');
            var url = baseUrl + rel;
            var dest = Path.Combine(clientRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The body is written to a sibling ".partial" file, so the existing file stays in
            // place until the new one passes its hash check.
            var partial = dest + ".partial";
            await DownloadToFileAsync(url, partial, file.Size, (got, total) =>
            {
                // receivedTotal covers only files already finished, and FilesDone is the loop
                // index, so a file at index 2 reports two completed files plus its own progress.
                progress?.Report(new UpdateProgress
                {
                    Phase = "download",
                    CurrentFile = file.Path,
                    BytesReceived = receivedTotal + got,
                    TotalBytes = totalBytes > 0 ? totalBytes : total,
                    FilesDone = i,
                    FilesTotal = needed.Count
                });
            }, ct).ConfigureAwait(false);

            if (!HashesMatch(partial, file.Sha256))
            {
                File.Delete(partial);
                throw new InvalidOperationException($"Hash inválido: {file.Path}");
            }

            // File.Move without overwrite throws when the target exists, so the old file is
            // removed first.
            if (File.Exists(dest))
                File.Delete(dest);
            File.Move(partial, dest);
            // The declared size is added here, not the count of bytes actually received.
            receivedTotal += Math.Max(0L, file.Size);
        }

        progress?.Report(new UpdateProgress
        {
            Phase = "ok",
            FilesDone = needed.Count,
            FilesTotal = needed.Count,
            BytesReceived = receivedTotal,
            TotalBytes = totalBytes
        });
    }

    private async Task ApplyPackageAsync(UpdateManifest manifest, string clientRoot, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var pkg = manifest.Package ?? throw new InvalidOperationException("Pacote ausente.");
        if (!string.Equals(pkg.Algo, "aes-256-gcm", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Algoritmo não suportado: {pkg.Algo}");

        // The path is checked even when Url supplies the download location.
        EnsureSafeRelativePath(pkg.Path.Replace('\\', '/'));

        var baseUrl = manifest.BaseUrl.TrimEnd('/') + "/";
        var rel = string.IsNullOrWhiteSpace(pkg.Url) ? pkg.Path : pkg.Url.TrimStart('/');
        var pakUrl = baseUrl + rel;

        // The archive is cached under InstallRoot rather than inside clientRoot, whose contents
        // are deleted before extraction.
        var cacheDir = Path.Combine(LauncherConfig.InstallRoot, "Cache");
        Directory.CreateDirectory(cacheDir);
        var pakPath = Path.Combine(cacheDir, "client.pak.partial");

        progress?.Report(new UpdateProgress
        {
            Phase = "download",
            CurrentFile = "client.pak",
            FilesTotal = 1,
            TotalBytes = Math.Max(0L, pkg.Size)
        });

        await DownloadToFileAsync(pakUrl, pakPath, pkg.Size, (got, total) =>
        {
            progress?.Report(new UpdateProgress
            {
                Phase = "download",
                CurrentFile = "pacote criptografado",
                BytesReceived = got,
                TotalBytes = total > 0 ? total : pkg.Size,
                FilesDone = 0,
                FilesTotal = 1
            });
        }, ct).ConfigureAwait(false);

        if (!HashesMatch(pakPath, pkg.Sha256))
        {
            File.Delete(pakPath);
            throw new InvalidOperationException("Hash inválido do pacote criptografado.");
        }

        progress?.Report(new UpdateProgress
        {
            Phase = "decrypt",
            CurrentFile = "descriptografando…",
            FilesDone = 0,
            FilesTotal = 1,
            BytesReceived = pkg.Size,
            TotalBytes = pkg.Size
        });

        // The whole encrypted file and its decrypted form are both held in memory before the zip
        // is written to disk.
        var encrypted = await File.ReadAllBytesAsync(pakPath, ct).ConfigureAwait(false);
        var zipBytes = DecryptPak(encrypted);
        var zipPath = Path.Combine(cacheDir, "client.zip");
        await File.WriteAllBytesAsync(zipPath, zipBytes, ct).ConfigureAwait(false);

        progress?.Report(new UpdateProgress
        {
            Phase = "extract",
            CurrentFile = "extraindo client…",
            FilesDone = 0,
            FilesTotal = 1
        });

        // Only top-level entries are removed, folders recursively. Anything that fails to delete
        // stays in place.
        if (Directory.Exists(clientRoot))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(clientRoot))
            {
                try
                {
                    if (Directory.Exists(entry))
                        Directory.Delete(entry, recursive: true);
                    else
                        File.Delete(entry);
                }
                catch
                {
                    // mantém arquivos bloqueados
                }
            }
        }

        Directory.CreateDirectory(clientRoot);
        // overwriteFiles lets archive entries replace files that survived the clearing step.
        ZipFile.ExtractToDirectory(zipPath, clientRoot, overwriteFiles: true);

        File.Delete(pakPath);
        File.Delete(zipPath);

        progress?.Report(new UpdateProgress
        {
            Phase = "ok",
            FilesDone = 1,
            FilesTotal = 1,
            BytesReceived = pkg.Size,
            TotalBytes = pkg.Size
        });
    }

    /// <summary>
    /// The expected layout is the 7-byte magic, a 12-byte nonce, the ciphertext, and a 16-byte tag
    /// at the end, so the minimum length is 35. For a 1035-byte payload, 1000 bytes are ciphertext.
    /// The key is the SHA-256 of a fixed UTF-8 phrase, giving the 32 bytes that AES-256 needs. If
    /// the tag does not verify, Decrypt throws and no plaintext is returned.
    /// </summary>
    public static byte[] DecryptPak(byte[] payload)
    {
        if (payload.Length < PakMagic.Length + 12 + 16)
            throw new InvalidOperationException("Pacote criptografado inválido.");

        for (var i = 0; i < PakMagic.Length; i++)
        {
            if (payload[i] != PakMagic[i])
                throw new InvalidOperationException("Assinatura do pacote inválida.");
        }

        var nonce = payload.AsSpan(PakMagic.Length, 12);
        var cipherAndTag = payload.AsSpan(PakMagic.Length + 12);
        var tag = cipherAndTag[^16..];
        var cipher = cipherAndTag[..^16];
        var key = SHA256.HashData(Encoding.UTF8.GetBytes("<package-key-phrase>"));

        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(nonce, cipher, tag, plain);
        return plain;
    }

    /// <summary>
    /// ResponseHeadersRead streams the body instead of buffering it. The total comes from
    /// Content-Length, or expectedSize when that header is absent. FileMode.Create truncates any
    /// earlier partial file, so interrupted downloads start again from zero. onProgress fires after
    /// each chunk of up to 81920 bytes.
    /// </summary>
    private static async Task DownloadToFileAsync(string url, string path, long expectedSize, Action<long, long> onProgress, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength ?? expectedSize;
        await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920];
        var got = 0L;
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            got += read;
            onProgress(got, total);
        }
    }

    /// <summary>
    /// An empty expected hash always returns false. The hex digest is compared without regard to
    /// case. File.OpenRead throws for a missing file, which is why callers check existence first or
    /// pass a file they have just written.
    /// </summary>
    public static bool HashesMatch(string filePath, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return false;

        using var fs = File.OpenRead(filePath);
        var hash = SHA256.HashData(fs);
        return Convert.ToHexString(hash).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}
