// Stand-in for the game server, NOT the real one: just enough HTTP for the launcher's ApiClient
// (status, config, register/login, cash ticket, rankings, /cash page) plus the update folder.
// Usage: GameServer.exe PORT [DATA_DIR]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GameServer;

internal static class Program
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object Gate = new();
    // 메모리에만 둠 – 다시 띄우면 비어 있음
    private static readonly Dictionary<string, string> Accounts = new();   // id → pw
    private static readonly Dictionary<string, string> Sessions = new();   // cash session → id
    private static readonly Dictionary<string, string> Tickets = new();    // ticket → id
    private static string _dataDir = "", _updateRoot = "";
    private static int _port;

    private static void Main(string[] args)
    {
        _port = int.Parse(args[0]);
        _dataDir = args.Length > 1 ? Path.GetFullPath(args[1]) : DefaultData();
        _updateRoot = Path.Combine(_dataDir, "update");
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{_port}/");
        l.Start();
        Console.WriteLine($"stand-in game server on http://127.0.0.1:{_port}/ (data: {_dataDir})");
        while (true)
        {
            var ctx = l.GetContext();
            // 업데이트 파일 전송이 다른 요청을 막지 않도록 요청마다 따로 처리
            Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>bin/Debug/net48 에서 위로 올라가 GameServer.csproj 옆의 data 폴더.</summary>
    private static string DefaultData()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "GameServer.csproj"))) return Path.Combine(d.FullName, "data");
        return Path.Combine(AppContext.BaseDirectory, "data");
    }

    private static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery}  X-Hwid: {req.Headers["X-Hwid"] ?? "(none)"}");
        try
        {
            var path = req.Url.AbsolutePath.TrimStart('/');
            if (path.StartsWith("update/"))
            {
                if (!UpdateFolder.Serve(ctx, _updateRoot, path.Substring("update/".Length))) Send(ctx, 404, "text/plain", "not found");
                return;
            }
            object? reply = path switch
            {
                "api/status" => new { ok = true },
                "api/launcher-config" => new { ok = true, updateUrl = $"http://127.0.0.1:{_port}/update/", siteUrl = "", apiUrl = "" },
                "api/register" => Register(Body(req)),
                "api/login" => Login(Body(req)),
                "api/cash-ticket" => CashTicket(Body(req)),
                "api/ranking" => Ranking(false),
                "api/guild-ranking" => Ranking(true),
                _ => null,
            };
            if (reply is not null) Send(ctx, 200, "application/json", JsonSerializer.Serialize(reply, Json));
            else if (path == "cash") Send(ctx, 200, "text/html", CashPage(req));
            else Send(ctx, 404, "text/plain", "not found");
        }
        catch (Exception ex)
        {
            Console.WriteLine("  error: " + ex.Message);
            try { Send(ctx, 500, "text/plain", ex.Message); } catch { }
        }
    }

    private static Req Body(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        return JsonSerializer.Deserialize<Req>(r.ReadToEnd(), Json) ?? new();
    }

    private static object Register(Req b)
    {
        var (id, pw) = (b.Id.Trim(), b.Pw);
        if (id.Length == 0 || pw.Length == 0) return Refuse("empty_field");
        lock (Gate)
        {
            if (Accounts.ContainsKey(id)) return Refuse("id_taken");
            Accounts[id] = pw;
        }
        return new { ok = true };
    }

    private static object Login(Req b)
    {
        var id = b.Id.Trim();
        string? pw;
        lock (Gate) Accounts.TryGetValue(id, out pw);
        if (pw is null) return Refuse("no_account");
        if (pw != b.Pw) return Refuse("wrong_password");
        // 업데이트를 내놓고 있으면(버전이 비어 있지 않으면) 같은 버전만 받음
        var published = UpdateFolder.Version(_updateRoot);
        if (published.Length > 0 && published != b.PatchVersion) return Refuse("update_required");
        var session = Random();
        lock (Gate) Sessions[session] = id;
        return new { ok = true, token = Random(), cashSession = session };
    }

    private static object CashTicket(Req b)
    {
        var ticket = Random();
        lock (Gate)
        {
            if (!Sessions.TryGetValue(b.CashSession, out var id)) return Refuse("invalid_session");
            Tickets[ticket] = id;
        }
        return new { ok = true, ticket };
    }

    private static object Refuse(string code) => new { ok = false, error = code };

    private static string Random()
    {
        var b = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return string.Concat(b.Select(x => x.ToString("x2")));
    }

    /// <summary>ranking.json 을 요청마다 읽어 정렬: 캐릭터는 계급, 같으면 경험치 순; 길드는 점수 순.</summary>
    private static object Ranking(bool guilds)
    {
        var rows = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataDir, "ranking.json")))![guilds ? "guilds" : "characters"]!.AsArray();
        var sorted = guilds
            ? rows.OrderByDescending(g => (long)g!["score"]!)
            : rows.OrderByDescending(c => (int)c!["grade"]!).ThenByDescending(c => (long)c!["exp"]!);
        // 자리 = 순위
        var list = new JsonArray(sorted.Select((n, i) => { var o = n!.DeepClone(); o["rank"] = i + 1; return o; }).ToArray());
        return new { ok = true, list, total = rows.Count, updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
    }

    private static string CashPage(HttpListenerRequest req)
    {
        string who;
        if (req.QueryString["ticket"] is { } t)
            lock (Gate) who = Tickets.TryGetValue(t, out var id) ? $"티켓 계정: {id}" : "알 수 없는 티켓";
        else who = req.QueryString["id"] is { Length: > 0 } id ? $"아이디: {id}" : "로그인 정보 없음";
        return "<!doctype html><meta charset=\"utf-8\"><title>캐시 충전</title>" +
               $"<h1>캐시 충전 (대역 서버)</h1><p>{System.Security.SecurityElement.Escape(who)}</p>";
    }

    private static void Send(HttpListenerContext ctx, int status, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}

internal sealed class Req
{
    public string Id { get; set; } = "";
    public string Pw { get; set; } = "";
    public string PatchVersion { get; set; } = "";
    public string CashSession { get; set; } = "";
}
