// Stand-in for the update server that UpdateService talks to; the real server can't be had here.
// It serves, on 127.0.0.1, a manifest built from a folder of client files at
// /updates/manifest.json and those files under /files/; with --package also the folder zipped and
// encrypted as /files/client.pak, in the layout UpdateService.DecryptPak reads.
// Usage: UpdateServer <folder> <version> <launch-exe> [--port N] [--package]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaVo.Launcher.Stubs;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: UpdateServer <folder> <version> <launch-exe> [--port N] [--package]");
    return 2;
}

var portAt = Array.IndexOf(args, "--port");
var port = portAt > 0 ? int.Parse(args[portAt + 1]) : 5080;
using var server = new UpdateServer(port);
server.Publish(args[0], args[1], args[2], args.Contains("--package"));
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} as version {args[1]}: {server.ManifestUrl}");
await Task.Delay(Timeout.Infinite);
return 0;

namespace TorlaVo.Launcher.Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public UpdateServer(int port)
        {
            ManifestUrl = $"http://127.0.0.1:{port}/updates/manifest.json";
            BaseUrl = $"http://127.0.0.1:{port}/files/";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = ServeAsync();
        }

        public string ManifestUrl { get; }
        public string BaseUrl { get; }

        /// <summary>What is answered, by request path; any other path gets 404.</summary>
        public Dictionary<string, byte[]> Routes { get; } = new();

        public void Publish(string folder, string version, string exe, bool package)
        {
            var files = new List<object>();
            foreach (var path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(folder, path).Replace(Path.DirectorySeparatorChar, '/');
                var bytes = File.ReadAllBytes(path);
                Routes["/files/" + rel] = bytes;
                files.Add(new { path = rel, size = bytes.LongLength, sha256 = Sha256Hex(bytes) });
            }

            object? pkg = null;
            if (package)
            {
                using var zip = new MemoryStream();
                ZipFile.CreateFromDirectory(folder, zip);
                var pak = EncryptPak(zip.ToArray());
                Routes["/files/client.pak"] = pak;
                pkg = new { algo = "aes-256-gcm", path = "client.pak", size = pak.LongLength, sha256 = Sha256Hex(pak) };
            }

            var manifest = new { version, baseUrl = BaseUrl, launch = new { exe }, files, package = pkg };
            Routes["/updates/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(manifest);
        }

        /// <summary>Magic, a random 12-byte nonce, the ciphertext and the 16-byte tag.</summary>
        public static byte[] EncryptPak(byte[] plain)
        {
            var key = SHA256.HashData(Encoding.UTF8.GetBytes("<package-key-phrase>"));
            var nonce = RandomNumberGenerator.GetBytes(12);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(nonce, plain, cipher, tag);
            return [.. Encoding.ASCII.GetBytes("PNPAK1\0"), .. nonce, .. cipher, .. tag];
        }

        public void Dispose() => listener.Close();

        private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                try
                {
                    var ctx = await listener.GetContextAsync();
                    var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
                    if (Routes.TryGetValue(path, out var body))
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body);
                    }
                    else
                        ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
                {
                    // closed by Dispose, or the client went away
                }
            }
        }
    }
}
