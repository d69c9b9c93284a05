using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CalroFen;

/// <summary>
/// 게임 서버 API. 거절은 Ok=false + Error 코드로 돌아오고, 서버에 닿지 못하거나 HTTP 오류면 예외를 던짐
/// (MainForm 의 catch 가 "연결할 수 없음"으로 처리).
/// </summary>
internal sealed class ApiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        // The https ApiUrl comes without a path; the trailing slash keeps "api/..." under the base.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            // 서버가 죽어 있으면 빨리 오류 경로로 가도록 짧게
            Timeout = TimeSpan.FromSeconds(5),
        };
        _http.DefaultRequestHeaders.Add("X-Hwid", Hwid.Value);
    }

    public ApiClient(string host, int port) : this($"http://{host}:{port}/") { }

    public Task<Result> StatusAsync() => Get<Result>("api/status");
    public Task<Config> LauncherConfigAsync() => Get<Config>("api/launcher-config");
    public Task<Ranking> RankingAsync() => Get<Ranking>("api/ranking");
    public Task<GuildRanking> GuildRankingAsync() => Get<GuildRanking>("api/guild-ranking");

    public Task<Login> LoginAsync(string id, string pw, string patchVersion) =>
        Post<Login>("api/login", new { id, pw, patchVersion });

    public Task<Result> RegisterAsync(string id, string pw, string patchVersion) =>
        Post<Result>("api/register", new { id, pw, patchVersion });

    public Task<CashTicket> CashTicketAsync(string cashSession) =>
        Post<CashTicket>("api/cash-ticket", new { cashSession });

    public static string Describe(string? error) => error switch
    {
        "empty_field" => "아이디와 비밀번호를 입력해 주세요.",
        "id_taken" => "이미 사용 중인 아이디입니다.",
        "no_account" => "존재하지 않는 아이디입니다.",
        "wrong_password" => "비밀번호가 올바르지 않습니다.",
        "update_required" => "게임을 최신 버전으로 업데이트해야 합니다. 업데이트를 시작합니다.",
        "invalid_session" => "로그인 세션이 만료되었습니다. 다시 로그인해 주세요.",
        _ => $"서버가 요청을 처리하지 못했습니다.{(string.IsNullOrEmpty(error) ? "" : $" ({error})")}",
    };

    private async Task<T> Get<T>(string path) => await Read<T>(await _http.GetAsync(path));

    private async Task<T> Post<T>(string path, object body) =>
        await Read<T>(await _http.PostAsync(path,
            new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json")));

    private static async Task<T> Read<T>(HttpResponseMessage resp)
    {
        using (resp)
        {
            resp.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await resp.Content.ReadAsStringAsync(), Json)
                   ?? throw new HttpRequestException("빈 응답");
        }
    }

    public void Dispose() => _http.Dispose();

    public class Result
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
    }

    public sealed class Config : Result
    {
        public string UpdateUrl { get; set; } = "";
        public string SiteUrl { get; set; } = "";
        public string ApiUrl { get; set; } = "";
    }

    public sealed class Login : Result
    {
        public string Token { get; set; } = "";
        public string CashSession { get; set; } = "";
    }

    // Named CashTicket because a class can't hold a member of its own name (Ticket.Ticket).
    public sealed class CashTicket : Result
    {
        public string Ticket { get; set; } = "";
    }

    // 두 랭킹은 행 형식만 다름
    public class Page<T> : Result
    {
        public List<T> List { get; set; } = new();
        public int Total { get; set; }
        public long Updated { get; set; }   // unix 초
    }

    public sealed class Ranking : Page<RankRow> { }
    public sealed class GuildRanking : Page<GuildRow> { }

    // 순위 닉네임 길드 계급 경험치
    public sealed class RankRow
    {
        public int Rank { get; set; }
        public string Nick { get; set; } = "";
        public string Guild { get; set; } = "";
        public int Grade { get; set; }
        public long Exp { get; set; }
    }

    // 순위 길드 길드장 인원 길드전(승·패) 점수
    public sealed class GuildRow
    {
        public int Rank { get; set; }
        public string Name { get; set; } = "";
        public string Master { get; set; } = "";
        public int Members { get; set; }
        public int Win { get; set; }
        public int Lose { get; set; }
        public long Score { get; set; }
    }
}
