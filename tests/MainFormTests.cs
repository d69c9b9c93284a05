/*
 * Drives MainForm end to end through the Ui helpers against StubServer. The tests cover the
 * startup update, login and logout, opening the cash page and the game folder, automatic login
 * that starts the client, an unreachable update server, ranking tab reuse and moving old JSON
 * settings. Controls are found by their text or type, and private MainForm fields are read by
 * reflection where the UI shows no state. Page and folder opening is observed through an xdg-open
 * script placed first on PATH, which logs each argument it gets.
 */
using System.Diagnostics;
using System.Reflection;

namespace CalroFen.Tests;

/// <summary>
/// The launcher window against the stand-in server, as a user runs it. These tests share the
/// user's registry key, so they stay in this one class and run one after the other.
/// </summary>
public class MainFormTests : IClassFixture<StubServer>
{
    private readonly StubServer _stub;
    public MainFormTests(StubServer stub) => _stub = stub;

    /// <summary>
    /// Returns the first control of type T under root that matches the predicate; First throws when
    /// none does.
    /// </summary>
    private static T Get<T>(Control root, Func<T, bool> which) where T : Control => Ui.All(root).OfType<T>().First(which);
    /// <summary>
    /// Reads a private instance field of MainForm by name; the name must match exactly, or the
    /// null-forgiving lookup fails.
    /// </summary>
    private static object? Field(Form f, string name) =>
        typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);
    /// <summary>
    /// The status line is recognized as the first label with AutoEllipsis turned on.
    /// </summary>
    private static Label Status(Form f) => Get<Label>(f, l => l.AutoEllipsis);

    private string Account()
    {
        var id = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var api = new ApiClient(_stub.Url);
        // Blocks on .Result because this runs before Ui.Run is entered.
        Assert.True(api.RegisterAsync(id, "pw", "").Result.Ok);
        return id;
    }

    [Fact]
    public void StartUpdatesThenLogsInAndOutAndRemembersTheId()
    {
        var game = Temp.Dir();
        File.WriteAllText(Path.Combine(game, "KeroroFighter.exe"), "");
        // The saved settings point at a folder holding an empty client file, so the launcher has a
        // game folder to work with.
        new Settings { GameDir = game }.Save();
        var id = Account();
        // Request lines logged before this point are skipped in the final Hwid check.
        var before = _stub.Lines.Count;
        // 페이지와 폴더는 xdg-open 으로 열림: 받은 주소를 적어 두는 대역
        var bin = Temp.Dir();
        // The script appends its first argument to opened.txt in its own folder.
        Temp.Script(bin, "xdg-open", "echo \"$1\" >> \"$(dirname \"$0\")/opened.txt\"");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        string[] Opened() => File.Exists(Path.Combine(bin, "opened.txt")) ? File.ReadAllLines(Path.Combine(bin, "opened.txt")) : new string[0];
        Ui.Run(() =>
        {
            using var f = new MainForm($"127.0.0.1:{_stub.Port}");
            f.Show();
            var dot = Get<Label>(f, l => l.Text.StartsWith("●"));
            // Waits for the server dot and the finished update; the update must also have written
            // data/readme.txt into the game folder.
            Ui.Until(() => dot.Text == "● 서버 정상" && Status(f).Text.StartsWith("업데이트 완료"));
            Assert.True(File.Exists(Path.Combine(game, "data", "readme.txt")));
            Assert.EndsWith("클라이언트 1.0.0", Get<Label>(f, l => l.Text.StartsWith("런처 v")).Text);

            var login = Get<GlowButton>(f, b => b.Text == "로그인");
            var fields = Ui.All(f).OfType<TextField>().ToArray();
            Ui.Click(login);
            // An empty id and password are turned away with a status message.
            Assert.Equal("아이디와 비밀번호를 입력해 주세요", Status(f).Text);
            fields[0].Text = id;
            fields[1].Text = "pw";
            Ui.Click(login);
            Ui.Until(() => login.Text == "로그아웃");
            // The id field is disabled while logged in.
            Assert.False(fields[0].Enabled);
            // 로그인 중이면 캐시 충전은 티켓으로, 로그아웃 뒤에는 아이디로 충전 페이지를 엶
            var cash = Get<GlowButton>(f, b => b.Text == "캐시 충전");
            Ui.Click(cash);
            Ui.Until(() => Opened().Any(u => u.StartsWith(_stub.Url + "cash?ticket=")));
            Ui.Click(login);
            Assert.True(fields[0].Enabled);
            // Logging out enables the id field again and clears the password.
            Assert.Equal("", fields[1].Text);
            Ui.Click(cash);
            // 열기마다 따로 뜨는 xdg-open 이므로, 적는 순서가 섞이지 않게 하나씩 기다림
            Ui.Until(() => Opened().Length == 2);
            Ui.Click(Get<GlowButton>(f, b => b.Text == "게임 폴더"));
            Ui.Until(() => Opened().Length == 3);
            // Skip(1) drops the ticket URL, whose ticket varies; what remains is the id-based cash
            // page followed by the game folder.
            Assert.Equal(new[] { $"{_stub.Url}cash?id={id}", game }, Opened().Skip(1));
            f.Close();

            // Closing the form has saved the last id.
            Assert.Equal(id, Settings.Load().LastId);
            // 게임 서버로 간 요청마다 기기 식별값이 붙음
            Assert.All(_stub.Lines.Skip(before).Where(l => l.Contains("/api/")), l => Assert.Contains(Hwid.Value, l));
        });
    }

    [Fact]
    public void AutoLoginStartsTheClientAndTheLauncherComesBackWhenItEnds()
    {
        var game = Temp.Dir();
        Temp.Copy(Path.Combine(StubServer.Root, "stubs/GameClient/bin/Debug/net48"), game);
        new Settings { GameDir = game, Screen = ScreenMode.Fullscreen }.Save();
        var id = Account();
        Ui.Run(() =>
        {
            // Passing the id and password to the constructor logs in and starts the client without
            // any clicks.
            using var f = new MainForm($"127.0.0.1:{_stub.Port}", id, "pw");
            f.Show();
            var start = Get<GlowButton>(f, b => b.Text == "게임 시작");
            Ui.Until(() => start.Text == "게임 실행 중");
            var game1 = (Process)Field(f, "_game")!;
            // The client receives the form's own handle, and Fullscreen becomes -screen=2.
            Assert.Equal(new[] { "-ip=127.0.0.1", $"-hwnd={f.Handle.ToInt64()}", "-screen=2", $"-cash={_stub.Url}cash?id={id}" },
                         Temp.ClientArgs(game1.Id));

            game1.Kill();
            // Killing the client must bring the launcher back: the status text, the button label
            // and a normal window state.
            Ui.Until(() => Status(f).Text == "게임이 종료되었습니다.");
            Assert.Equal("게임 시작", start.Text);
            Assert.Equal(FormWindowState.Normal, f.WindowState);
        });
    }

    [Fact]
    public void UnreachableUpdateServerIsReportedAndGameStartStaysUsable()
    {
        // 게임 서버는 답하지만 그 설정이 가리키는 업데이트 서버는 없음
        using var l = Temp.Answer($"{{\"ok\":true,\"updateUrl\":\"http://127.0.0.1:{Temp.FreePort()}/\"}}", out var port);
        // The config points updates at a free port with nothing listening.
        Ui.Run(() =>
        {
            using var f = new MainForm($"127.0.0.1:{port}");
            f.Show();
            Ui.Until(() => Status(f).Text.StartsWith("업데이트 서버에 연결할 수 없습니다"));
            // A failed update still leaves 게임 시작 enabled.
            Assert.True(Get<GlowButton>(f, b => b.Text == "게임 시작").Enabled);
        });
    }

    [Fact]
    public void RankingTabFromTheCommandLineIsReusedForThirtySeconds() => Ui.Run(() =>
    {
        // StartTab is static, so it is reset in finally to keep the other tests on the default
        // tab.
        Program.StartTab = 1;
        try
        {
            using var f = new MainForm($"127.0.0.1:{_stub.Port}");
            f.Show();
            int Loads() => _stub.Lines.Count(l => l.Contains("/api/ranking"));
            // Waits until the ranking list is showing and its data has been stored.
            Ui.Until(() => Get<RankingList>(f, _ => true).Visible && Field(f, "_ranking") != null);
            Ui.Click(Ui.Find(f, "공지사항"));
            Ui.Click(Ui.Find(f, "계급 랭킹"));
            Ui.Click(Ui.Find(f, "길드 랭킹"));
            Ui.Until(() => Field(f, "_guildRanking") != null);
            // Leaving 계급 랭킹 and coming back to it caused no second ranking request.
            Assert.Equal(1, Loads());
            Assert.NotEqual("", ((ApiClient.Ranking)Field(f, "_ranking")!).List[0].Nick);
            Assert.NotEqual("", ((ApiClient.GuildRanking)Field(f, "_guildRanking")!).List[0].Name);
        }
        finally { Program.StartTab = 0; }
    });

    [Fact]
    public void OldLauncherJsonMovesIntoTheRegistryOnce()
    {
        // Windowed is written first, so a Fullscreen read later can only come from the legacy
        // file.
        new Settings { Screen = ScreenMode.Windowed }.Save();
        var legacy = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        // Legacy format with a boolean Fullscreen, placed beside the test binaries.
        File.WriteAllText(legacy, "{\"LastId\":\"old\",\"GameDir\":\"/games\",\"RememberId\":true,\"Fullscreen\":true}");
        var s = Settings.Load();
        // Load deletes the file after reading it.
        Assert.False(File.Exists(legacy));
        var again = Settings.Load();
        Assert.Equal(("old", "/games", ScreenMode.Fullscreen), (s.LastId, s.GameDir, s.Screen));
        // A second Load, with no file left, returns the same values from the registry.
        Assert.Equal(("old", "/games", ScreenMode.Fullscreen), (again.LastId, again.GameDir, again.Screen));
    }
}
