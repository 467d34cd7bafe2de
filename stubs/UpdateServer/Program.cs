// Stand-in for the update server and the login-ticket service, outside programs of the launcher.
// Serves one folder on 127.0.0.1: {base}manifest.json built from the folder's files at each
// request (release.json there gives version, launch, preserve and the launcher's version and
// file), {base}{path} the files themselves, and {base}ticket a fresh login ticket.
// Usage: dotnet run --project stubs/UpdateServer -- <port> <folder>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Innovation.Launcher.Core;

namespace Innovation.Launcher.Stubs;

public static class UpdateServer
{
    public static void Main(string[] args)
    {
        Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"Update server stand-in: http://127.0.0.1:{args[0]}/ serves {Path.GetFullPath(args[1])}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context, folder));
            }
        });
        return listener;
    }

    private static void Serve(HttpListenerContext context, string folder)
    {
        using var response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            byte[] body = path switch
            {
                "manifest.json" => JsonSerializer.SerializeToUtf8Bytes(BuildManifest(folder)),
                "ticket" => Encoding.ASCII.GetBytes(
                    $"1.{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.{RandomHex(8)}.{RandomHex(16)}"),
                _ => File.ReadAllBytes(Updater.SafePath(folder, path)),
            };
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{context.Request.Url}: {ex.Message}");
            response.StatusCode = 404;
        }
    }

    private static Manifest BuildManifest(string folder)
    {
        var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "release.json")))!;
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(folder, file).Replace('\\', '/');
            byte[] bytes = File.ReadAllBytes(file);
            string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (rel == manifest.Launcher?.File)
            {
                manifest.Launcher.Size = bytes.Length;
                manifest.Launcher.Hash = hash;
            }
            else if (rel != "release.json")
            {
                manifest.Files.Add(new ManifestFile { Path = rel, Size = bytes.Length, Hash = hash });
            }
        }
        return manifest;
    }

    private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
