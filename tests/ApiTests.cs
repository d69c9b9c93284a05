/*
 * Exercises ApiClient and Settings against StubServer, a shared class fixture that exposes its
 * port, its URL and the request lines it logs. One test covers the server config rules, one covers
 * registration, login and the cash ticket, and one covers what happens with nothing listening,
 * along with ApiClient.Describe's messages.
 */
using System.Net.Http;

namespace CalroFen.Tests;

/// <summary>ApiClient and Settings' server calls against the stand-in game server.</summary>
public class ApiTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;
    public ApiTests(StubServer stub) => _stub = stub;

    [Fact]
    public async Task ServerConfigGivesUpdateUrlAndKeepsOnlyHttpsSiteAndApi()
    {
        var s = new Settings();
        Assert.True(await s.LoadServerConfigAsync("127.0.0.1", _stub.Port));
        Assert.Equal(_stub.Url + "update/", s.UpdateUrl);
        // The fixture's config sends no site or API address, so both stay empty.
        Assert.Equal("", s.SiteUrl + s.ApiUrl);

        // 대역은 빈 주소만 내리므로, http 사이트와 경로 붙은 https API 를 주는 서버는 같은 답만 하는 리스너로
        using var l = Temp.Answer("{\"ok\":true,\"updateUrl\":\" http://u/up/ \",\"siteUrl\":\"http://site.test\",\"apiUrl\":\"https://api.test:8443/v1?x=1\"}", out var port);
        Assert.True(await s.LoadServerConfigAsync("127.0.0.1", port));
        // The update URL loses its surrounding spaces, the http site is dropped, and the https API
        // keeps only scheme, host and port, losing /v1 and the query.
        Assert.Equal(("http://u/up/", "", "https://api.test:8443"), (s.UpdateUrl, s.SiteUrl, s.ApiUrl));
    }

    [Fact]
    public async Task RegisterLoginAndCashTicket()
    {
        using var api = new ApiClient(_stub.Url.TrimEnd('/'));
        // A fresh random id keeps repeated runs against the same fixture from hitting id_taken.
        var id = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Assert.True((await api.RegisterAsync(id, "pw", "")).Ok);
        Assert.Equal("id_taken", (await api.RegisterAsync(id, "other", "")).Error);
        Assert.Equal("empty_field", (await api.RegisterAsync("", "pw", "")).Error);
        // 대역이 찍은 줄은 비동기로 읽히므로 잠깐 기다림
        bool SentHwid() => _stub.Lines.Any(l => l.Contains("/api/register") && l.Contains(Hwid.Value));
        // Polls up to 50 times at 100 ms, about five seconds, for a logged register line that
        // carries the Hwid value.
        for (var i = 0; i < 50 && !SentHwid(); i++) await Task.Delay(100);
        Assert.True(SentHwid(), "X-Hwid");

        // 로그인은 업데이트 서버가 내놓은 버전을 보내야 받아짐 – 런처처럼 매니페스트에서 얻음
        string version;
        using (var svc = new UpdateService(_stub.Url + "update/"))
            version = (await svc.GetManifestAsync(CancellationToken.None)).Version;
        Assert.Equal("wrong_password", (await api.LoginAsync(id, "bad", version)).Error);
        Assert.Equal("no_account", (await api.LoginAsync(id + "x", "pw", version)).Error);
        // A version that differs from the manifest's is refused as update_required.
        Assert.Equal("update_required", (await api.LoginAsync(id, "pw", version + ".old")).Error);
        var login = await api.LoginAsync(id, "pw", version);
        Assert.True(login.Ok);
        Assert.NotEqual("", login.Token);

        var t = await api.CashTicketAsync(login.CashSession);
        Assert.True(t.Ok);
        Assert.Equal("invalid_session", (await api.CashTicketAsync("unknown")).Error);

        // 티켓이 아이디보다 우선함
        var settings = new Settings();
        // With a ticket, the cash URL uses it and ignores the id; without one, the id is trimmed
        // and used instead.
        Assert.Equal($"{_stub.Url}cash?ticket={t.Ticket}", settings.CashPageUrl("127.0.0.1", _stub.Port, t.Ticket, "someone-else"));
        Assert.Equal($"{_stub.Url}cash?id={id}", settings.CashPageUrl("127.0.0.1", _stub.Port, null, $" {id} "));
    }

    [Fact]
    public async Task DeadServerThrowsAndUnknownCodesStillGetAMessage()
    {
        var port = Temp.FreePort();
        using var api = new ApiClient("127.0.0.1", port);
        // A refused connection surfaces as HttpRequestException from StatusAsync, while
        // LoadServerConfigAsync reports it as false.
        await Assert.ThrowsAsync<HttpRequestException>(() => api.StatusAsync());
        Assert.False(await new Settings().LoadServerConfigAsync("127.0.0.1", port));

        // Unknown codes and null still get a non-empty message, and it differs from a known code's
        // message.
        var unknown = ApiClient.Describe("no_such_code");
        Assert.NotEqual("", unknown);
        Assert.NotEqual(unknown, ApiClient.Describe("wrong_password"));
        Assert.NotEqual("", ApiClient.Describe(null));
    }
}
