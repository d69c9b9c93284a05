// Stand-in for the update server, NOT the real one: serves DATA_DIR/update as the launcher expects it.
// updateRoot: version.txt (published version), notice.json, its banner image, files/ (game files),
// launcher/ (launcher files), delete.txt (one retired path per line). manifest.json is built from
// these on every request, so changing a file or version.txt publishes at once.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace GameServer;

internal static class UpdateFolder
{
    public static string Version(string updateRoot)
    {
        var p = Path.Combine(updateRoot, "version.txt");
        return File.Exists(p) ? File.ReadAllText(p).Trim() : "";
    }

    /// <summary>False when there is no such file (the caller answers 404).</summary>
    public static bool Serve(HttpListenerContext ctx, string updateRoot, string rel)
    {
        // rel comes from the escaped URL path (files/a%20b.txt)
        rel = Uri.UnescapeDataString(rel);
        byte[] body;
        if (rel == "manifest.json")
            body = JsonSerializer.SerializeToUtf8Bytes(Manifest(updateRoot), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        else
        {
            var root = Path.GetFullPath(updateRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var p = Path.GetFullPath(Path.Combine(root, rel));
            if (!p.StartsWith(root) || !File.Exists(p)) return false;
            body = File.ReadAllBytes(p);
        }
        ctx.Response.ContentType = rel.EndsWith(".json") ? "application/json; charset=utf-8" : "application/octet-stream";
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
        return true;
    }

    private static object Manifest(string root)
    {
        var del = Path.Combine(root, "delete.txt");
        return new
        {
            version = Version(root),
            launcher = new { exe = "OriginLauncher.exe", files = Listing(Path.Combine(root, "launcher")) },
            files = Listing(Path.Combine(root, "files")),
            delete = File.Exists(del) ? File.ReadAllLines(del).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : new(),
        };
    }

    /// <summary>Dot files (.gitkeep) are not published, so an empty launcher/ means no self-update.</summary>
    private static List<object> Listing(string dir)
    {
        if (!Directory.Exists(dir)) return new();
        using var sha = SHA256.Create();
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith("."))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (object)new
            {
                path = f.Substring(dir.Length + 1).Replace('\\', '/'),
                size = new FileInfo(f).Length,
                hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant(),
            })
            .ToList();
    }
}
