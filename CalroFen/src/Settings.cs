using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace CalroFen;

/// <summary>
/// User values live under HKCU\Software\KeroroFighterOrigin. The URL properties come from the
/// server on each run and are never saved.
/// </summary>
internal sealed class Settings
{
    public const string RegistryKey = @"Software\KeroroFighterOrigin";

    public string GameDir { get; set; } = "";
    public string LastId { get; set; } = "";
    public bool RememberId { get; set; } = true;

    // 서버에서 내림 — 파일로는 저장하지 않음
    [JsonIgnore] public string UpdateUrl { get; set; } = "";
    [JsonIgnore] public string SiteUrl { get; set; } = "";
    [JsonIgnore] public string ApiUrl { get; set; } = "";

    public ScreenMode Screen { get; set; } = ScreenMode.Windowed;

    /// <summary>서버 공개 설정. 실패하면 false.</summary>
    public async Task<bool> LoadServerConfigAsync(string host, int port)
    {
        try
        {
            using var api = new ApiClient(host, port);
            var cfg = await api.LauncherConfigAsync();
            if (cfg is null || !cfg.Ok) return false;
            // 갱신은 선택 사항이라 비어 있어도 됨. 홈페이지는 https 주소만 씀.
            UpdateUrl = cfg.UpdateUrl.Trim();
            SiteUrl = HttpsOrEmpty(cfg.SiteUrl);
            ApiUrl = HttpsOrEmpty(cfg.ApiUrl);
            return true;
        }
        catch
        {
            // Any exception, including one from creating ApiClient, ends up as false.
            return false;
        }
    }

    private static string HttpsOrEmpty(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return "";
        // Only scheme, host and port are kept, so any path or query from the server is dropped. A
        // URL that isn't absolute https becomes "".
        return u.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// 캐시샵 페이지. 홈페이지(SiteUrl)가 있으면 그 아래 /cash, 없으면 서버 포트.
    /// ticket 이 있으면 그것을, 없으면 아이디를 붙임.
    /// </summary>
    public string CashPageUrl(string host, int port, string? ticket = null, string? loginId = null)
    {
        // SiteUrl holds only the authority, so /cash always lands at the site root. With no site,
        // the fallback is plain http on the game server's host and port.
        var url = $"{(SiteUrl.Length > 0 ? SiteUrl : $"http://{host}:{port}")}/cash";
        // A ticket takes precedence over the id, so at most one query parameter is added.
        if (!string.IsNullOrEmpty(ticket))
            return url + "?ticket=" + Uri.EscapeDataString(ticket);
        if (!string.IsNullOrWhiteSpace(loginId))
            return url + "?id=" + Uri.EscapeDataString(loginId.Trim());
        return url;
    }

    /// <summary>우하단 홈페이지 버튼 주소. (캐시샵과 분리 — 캐시 버튼이 전용으로 씀)</summary>
    public string HomepageUrl => "";

    /// <summary>예전 위치(실행 폴더 옆 launcher.json). 한 번만 읽고 바로 옮김.</summary>
    private static string LegacyPath => Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public static Settings Load()
    {
        var s = new Settings();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            if (key is not null)
            {
                s.GameDir = key.GetValue("GameDir") as string ?? "";
                s.LastId = key.GetValue("LastId") as string ?? "";
                // If the value is missing, the cast gives null, and null != 0 is true. So an
                // absent value means remember the id.
                s.RememberId = (key.GetValue("RememberId") as int?) != 0;
                // 예전엔 Fullscreen(0/1) 하나였음. 새 값이 있으면 그걸 우선.
                s.Screen = key.GetValue("ScreenMode") is int m && Enum.IsDefined(typeof(ScreenMode), m)
                    ? (ScreenMode)m
                    : (key.GetValue("Fullscreen") as int? ?? 0) != 0 ? ScreenMode.Fullscreen : ScreenMode.Windowed;
            }
        }
        catch { /* 읽기 실패 — 기본값 */ }
        try
        {
            if (File.Exists(LegacyPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(LegacyPath));
                var r = doc.RootElement;
                string? Str(string k) => r.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
                // JSON values fill only the strings that are still empty. RememberId and
                // Fullscreen from the file override the registry values.
                if (s.LastId.Length == 0) s.LastId = Str("LastId") ?? "";
                if (s.GameDir.Length == 0) s.GameDir = Str("GameDir") ?? "";
                if (r.TryGetProperty("RememberId", out var rm) && rm.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    s.RememberId = rm.GetBoolean();
                if (r.TryGetProperty("Fullscreen", out var fs) && fs.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    s.Screen = fs.GetBoolean() ? ScreenMode.Fullscreen : ScreenMode.Windowed;
                // The registry is written before the file is deleted. If reading or parsing
                // throws, the file stays and is tried again on the next Load.
                s.Save();
                File.Delete(LegacyPath);
            }
        }
        catch { /* 기존 파일이 망가져도 기본값으로 */ }
        return s;
    }

    public void Save()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue("GameDir", GameDir ?? "");
            key.SetValue("LastId", LastId ?? "");
            key.SetValue("RememberId", RememberId ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ScreenMode", (int)Screen, RegistryValueKind.DWord);
            // 이전 실행기와 클라이언트를 혼용해도 되도록 예전 키도 유지
            key.SetValue("Fullscreen", Screen == ScreenMode.Fullscreen ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { /* 저장 실패는 치명적이지 않음 */ }
    }

    /// <summary>클라이언트 찾기: 실행 폴더 → 저장된 경로 → 실행 폴더와 그 위 폴더들의 Keroro Fighter Origin.</summary>
    public string ResolveGameDir()
    {
        var exeDir = AppContext.BaseDirectory;
        // The order decides the result: the exe folder first, then the saved GameDir, then "Keroro
        // Fighter Origin" under the exe folder and under each parent up to the root. The first
        // folder with a client exe wins, and "" means none was found.
        var candidates = new List<string> { exeDir };
        if (!string.IsNullOrWhiteSpace(GameDir))
            candidates.Add(GameDir);
        // 실행기가 하위 폴더에 있으면 위쪽도 훑음
        for (var d = new DirectoryInfo(exeDir); d is not null; d = d.Parent)
            candidates.Add(Path.Combine(d.FullName, "Keroro Fighter Origin"));
        foreach (var c in candidates)
        {
            if (GameLauncher.FindClientExe(c) is not null)
                return c;
        }
        return "";
    }

    /// <summary>갱신 대상: 클라이언트가 있으면 그 폴더, 없으면 실행기 폴더.</summary>
    public string UpdateTargetDir()
    {
        var g = ResolveGameDir();
        return g.Length > 0 ? g : AppContext.BaseDirectory;
    }
}
