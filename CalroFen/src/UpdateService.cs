using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalroFen;

/// <summary>
/// 업데이트 서버와 주고받기. 주소 아래에 manifest.json, notice.json, 배너 그림, files/(게임), launcher/(런처).
/// </summary>
internal sealed class UpdateService : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public UpdateService(string updateUrl)
    {
        // Without the trailing slash a relative name would replace the last segment of the address.
        // The timeout covers only up to the response headers; downloads read the body unbounded.
        _http = new HttpClient { BaseAddress = new Uri(updateUrl.Trim().TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public static string AppVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "";

    public event Action<UpdateProgress>? Progress;
    public event Action<string>? Log;

    public async Task<UpdateManifest> GetManifestAsync(CancellationToken ct)
    {
        using var r = await _http.GetAsync("manifest.json", ct);
        r.EnsureSuccessStatusCode();
        using var s = await r.Content.ReadAsStreamAsync();
        return await JsonSerializer.DeserializeAsync<UpdateManifest>(s, Json, ct)
               ?? throw new InvalidDataException("manifest.json 이 비어 있습니다");
    }

    /// <summary>런처는 작아서 항상 해시까지 비교.</summary>
    public static List<UpdateFile> OutdatedLauncherFiles(UpdateManifest m, string dir) =>
        m.Launcher.Files.Where(f => LocalPath(dir, f.Path) is { } p && !Matches(p, f, true)).ToList();

    /// <summary>보통은 없거나 크기가 다른 파일만, 복구(fullCheck)는 모든 파일의 해시까지.</summary>
    public Task<List<UpdateFile>> OutdatedClientFilesAsync(UpdateManifest m, string dir, bool fullCheck, CancellationToken ct) =>
        // Hashing a whole client takes a while, so it stays off the UI thread.
        Task.Run(() =>
        {
            var list = new List<UpdateFile>();
            for (var i = 0; i < m.Files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (fullCheck) Progress?.Invoke(new UpdateProgress("파일 검사 중…", (double)i / m.Files.Count));
                if (LocalPath(dir, m.Files[i].Path) is { } p && !Matches(p, m.Files[i], fullCheck))
                    list.Add(m.Files[i]);
            }
            return list;
        }, ct);

    public async Task DownloadAsync(IReadOnlyList<UpdateFile> files, string folder, string destDir, string label, CancellationToken ct)
    {
        for (var i = 0; i < files.Count; i++)
        {
            var f = files[i];
            var target = LocalPath(destDir, f.Path) ?? throw new InvalidDataException($"잘못된 경로: {f.Path}");
            Progress?.Invoke(new UpdateProgress($"{label} {i + 1}/{files.Count}: {f.Path}", (double)i / files.Count));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Written beside the target first so a broken download never leaves a half file in place.
            var tmp = target + ".part";
            var url = folder + "/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString));
            using (var r = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                r.EnsureSuccessStatusCode();
                using var src = await r.Content.ReadAsStreamAsync();
                using var dst = File.Create(tmp);
                await src.CopyToAsync(dst, 81920, ct);
            }
            if (!Matches(tmp, f, true))
            {
                File.Delete(tmp);
                throw new InvalidDataException($"받은 파일이 목록과 다릅니다: {f.Path}");
            }
            File.Move(tmp, target, true);
            Log?.Invoke($"{label}: {f.Path} ({f.Size:N0} bytes)");
        }
    }

    public void ApplyDeletes(UpdateManifest m, string dir)
    {
        foreach (var d in m.Delete)
        {
            if (LocalPath(dir, d) is not { } p || !File.Exists(p)) continue;
            File.Delete(p);
            Log?.Invoke($"삭제: {d}");
        }
    }

    public async Task<NoticeDoc?> GetNoticeAsync(CancellationToken ct)
    {
        try
        {
            return await GetSmallFileAsync("notice.json", ct) is { } b ? JsonSerializer.Deserialize<NoticeDoc>(b, Json) : null;
        }
        catch { return null; }   // 공지는 없어도 됨
    }

    public async Task<byte[]?> GetSmallFileAsync(string name, CancellationToken ct)
    {
        try
        {
            using var r = await _http.GetAsync(name, ct);
            return r.IsSuccessStatusCode ? await r.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Server paths use '/'. Null when the path would end up outside dir (.., rooted), so a
    /// manifest can never make the launcher write or delete elsewhere.
    /// </summary>
    private static string? LocalPath(string dir, string path)
    {
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
    }

    private static bool Matches(string file, UpdateFile f, bool hash)
    {
        var fi = new FileInfo(file);
        if (!fi.Exists || fi.Length != f.Size) return false;
        if (!hash) return true;
        using var sha = SHA256.Create();
        using var s = fi.OpenRead();
        return string.Equals(Convert.ToHexStringLower(sha.ComputeHash(s)), f.Hash, StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public LauncherPart Launcher { get; set; } = new();
    public List<UpdateFile> Files { get; set; } = new();
    public List<string> Delete { get; set; } = new();

    internal sealed class LauncherPart
    {
        public string Exe { get; set; } = "";
        public List<UpdateFile> Files { get; set; } = new();
    }
}

internal sealed class UpdateFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}

internal sealed record UpdateProgress(string Text, double? Fraction = null);

/// <summary>notice.json: 공지 목록, 홈페이지, 배너 그림 이름과 그 링크.</summary>
internal sealed class NoticeDoc
{
    public List<Notice> Notices { get; set; } = new();
    public string Homepage { get; set; } = "";
    public string Banner { get; set; } = "";
    public string BannerLink { get; set; } = "";
}
