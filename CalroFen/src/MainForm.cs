/*
 * Builds and runs a borderless launcher window with two halves: a left banner area holding
 * notices, rank and guild ranking tabs and a status bar, and a right panel with login, game start
 * and shortcut buttons. Once the window is shown it checks the API server, gets server config from
 * the game server, switches to the HTTPS API if it answers, and runs the update check, in that
 * order. Login goes through ApiClient and stores a token and a cash session, then GameLauncher
 * starts the client. When a game window asks for a code through a custom window message, the form
 * replies with the stored token. Shared fields such as _updating, _loggedId and _game decide which
 * actions the buttons allow.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CalroFen;

internal sealed class MainForm : Form
{
    /// <summary>
    /// HeroW + PanelW = 664 + 336 = 1000 = W, so the banner and the login panel sit side by side
    /// and fill the whole client width.
    /// </summary>
    private const int W = 1000, H = 600;
    private const int HeroW = 664, PanelW = 336;
    /// <summary>
    /// Horizontal inset of the panel's fields; the field width fw in BuildBody is PanelW - 2 * Pad
    /// = 272.
    /// </summary>
    private const int Pad = 32;
    /// <summary>
    /// Message id that WndProc handles itself; its WParam carries the handle of the requesting game
    /// window.
    /// </summary>
    private const int WmRequestCode = 2258;

    private readonly Settings _settings;
    private readonly BannerBox _banner;
    private readonly NoticeList _notices;
    private readonly RankingList _rankList;
    private readonly Label _tabNotice, _tabRanking;
    private readonly GuildRankingList _guildList;
    private readonly Label _tabGuild;
    private readonly LinkText _rankAll;
    /// <summary>
    /// Index of the visible tab (0 notices, 1 rank, 2 guild); the ranking load callbacks read it so
    /// they only refresh the list that is showing.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Last good ranking and its UTC fetch time; LoadAsync returns it again without a request while
    /// it is under 30 seconds old.
    /// </summary>
    private ApiClient.Ranking? _ranking;
    private DateTime _rankingAt;
    private ApiClient.GuildRanking? _guildRanking;
    private DateTime _guildRankingAt;
    private readonly TextField _id, _pw;
    private readonly CheckBox _remember;
    private readonly LinkText _register;
    private readonly GlowButton _start, _login, _cash, _home, _folder;
    private readonly Label _serverDot;
    private readonly Label _status, _version;
    private readonly SlimProgress _progress;
    private readonly Card _panel;

    private readonly string _host;
    private readonly int _port;
    /// <summary>
    /// Stays empty unless UseHttpsApiAsync confirms the configured API URL; while empty, Api()
    /// talks plain HTTP to _host:_port.
    /// </summary>
    private string _apiBase;
    private const bool MultiInstance = false;
    private readonly bool _afterSelfUpdate;     // 자가 업데이트 후 재시작으로 실행됨
    /// <summary>
    /// Set by LoginAndStartAsync and cleared when the game it launched exits; WndProc hands it to
    /// game windows that ask for a code.
    /// </summary>
    private string? _token;
    private string? _loggedId;     // 로그인됨 (게임과 독립 – 게임 창이 없어도 유지)
    private string? _cashSession;  // 캐시 세션 (로그인 시 발급)
    private Process? _game;
    /// <summary>
    /// Re-entry guard for RunUpdateAsync; login, start and settings also check it so files are not
    /// used while they are being replaced.
    /// </summary>
    private bool _updating;
    private string _clientVersion = "";
    /// <summary>
    /// Manifest version from the last update run, sent with login and register; it stays empty
    /// until RunUpdateAsync reaches a manifest.
    /// </summary>
    private string _patchVersion = "";
    private string _homepage = "";
    /// <summary>
    /// Remembers the token first given to each game window handle, so a window keeps getting the
    /// same token even after _token changes or is cleared.
    /// </summary>
    private readonly Dictionary<nint, string> _windowTokens = new();
    /// <summary>
    /// Cancelled in FormClosing; the update run, the launch and the notice download all take its
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public MainForm(string? serverArg = null, string? autoId = null, string? autoPw = null,
                    bool afterSelfUpdate = false)
    {
        // Settings are loaded before anything else because the remembered id, the URLs and the
        // game folder below are read from them.
        _settings = Settings.Load();
        _banner = new BannerBox();
        _notices = new NoticeList();
        _rankList = new RankingList();
        _tabNotice = TabLabel("공지사항");
        _tabRanking = TabLabel("계급 랭킹");
        _guildList = new GuildRankingList();
        _tabGuild = TabLabel("길드 랭킹");
        _rankAll = new LinkText("전체 보기 ›", 9f);
        _id = new TextField("아이디", false, 15);
        _pw = new TextField("비밀번호", true, 64);
        _remember = new CheckBox
        {
            Text = "아이디 저장", AutoSize = true, ForeColor = Theme.Muted, BackColor = Theme.Card,
            Font = Theme.F(9f), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        };
        _register = new LinkText("회원가입", 9.5f);
        _start = new GlowButton { Text = "게임 시작" };
        _login = new GlowButton { Text = "로그인" };
        _cash = new GlowButton { Text = "캐시 충전" };
        _home = new GlowButton { Text = "홈페이지" };
        _folder = new GlowButton { Text = "게임 폴더" };
        _serverDot = new Label { AutoSize = true, Font = Theme.F(8.5f), ForeColor = Theme.Muted,
                                 BackColor = Theme.Card, Text = "● 서버 확인 중" };
        _status = new Label { AutoSize = false, Font = Theme.F(9.5f), ForeColor = Theme.Text,
                              BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft,
                              AutoEllipsis = true };
        _version = new Label { AutoSize = false, Font = Theme.F(8.5f), ForeColor = Theme.Muted,
                               BackColor = Theme.Card, TextAlign = ContentAlignment.MiddleRight };
        _progress = new SlimProgress();
        _panel = new Card();

        // Defaults from ServerInfo; a serverArg in HOST:PORT form replaces them further down.
        _host = ServerInfo.Host;
        _port = ServerInfo.ApiPort;
        _apiBase = "";
        _afterSelfUpdate = afterSelfUpdate;

        Text = "케로로 파이터";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Back;
        Font = Theme.F(9f);
        ClientSize = new Size(W, H);
        DoubleBuffered = true;

        var ico = Path.Combine(AppContext.BaseDirectory, "KERORO.ico");
        if (File.Exists(ico)) Icon = new Icon(ico);

        // 명령줄 서버 지원 – HOST:PORT 형식
        if (!string.IsNullOrWhiteSpace(serverArg))
        {
            // For "srv:9000" the host becomes "srv" and the port 9000; with "srv:abc" or just
            // "srv", the host is taken and the default port is kept.
            var parts = serverArg.Split(':');
            _host = parts[0];
            if (parts.Length > 1 && int.TryParse(parts[1], out var p)) _port = p;
        }

        // BuildHeader must run first: it adds the banner and panel to the form, and the body and
        // footer place their controls inside those two.
        BuildHeader();
        BuildBody();
        BuildFooter();

        _remember.Checked = _settings.RememberId;
        // The saved id is only restored when "remember id" was on; SaveSettings writes an empty
        // LastId otherwise.
        if (_settings.RememberId) _id.Text = _settings.LastId;

        _banner.Image = Theme.EmbeddedImage("banner.jpg");
        _notices.SetItems(DefaultNotices());
        // An empty server value means only a homepage URL from settings can show the homepage
        // button; ApplyNoticeAsync calls this again with the server's value.
        SetHomepage("");
        _version.Text = VersionText();

        _start.Click += async (_, _) => await LoginAndStartAsync();
        _register.Click += async (_, _) => await RegisterAsync();
        // Enter in the password box only logs in (it does not start the game), and only while
        // logged out with the login button enabled; SuppressKeyPress keeps the key from reaching
        // the text box.
        _pw.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_loggedId == null && _login.Enabled) await LoginOnlyAsync(); }
        };
        _id.Box.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _pw.Box.Focus(); }
        };
        _cash.Click += async (_, _) => await OpenCashAsync();
        // One button toggles: it logs out when a login is held and logs in otherwise, and
        // SetLoggedIn and Logout swap its caption.
        _login.Click += async (_, _) => { if (_loggedId != null) Logout(); else await LoginOnlyAsync(); };
        _home.Click += (_, _) => OpenUrl(_homepage);
        _folder.Click += (_, _) =>
        {
            // When no game folder resolves, the launcher's own folder is opened instead.
            var dir = _settings.ResolveGameDir();
            OpenUrl(dir.Length > 0 ? dir : AppContext.BaseDirectory);
        };
        _banner.Click += (_, _) => { if (_banner.Link.Length > 0) OpenUrl(_banner.Link); };
        _notices.Open += n => { if (n.Url.Length > 0) OpenUrl(n.Url); };

        Shown += async (_, _) =>
        {
            WindowChrome.RoundCorners(this);
            (_id.Text.Length > 0 ? _pw.Box : _id.Box).Focus();
            // Not awaited, so the server dot updates while the config and update steps below go
            // ahead.
            RefreshServerAsync();
            if (Program.StartTab is 1 or 2) ShowTab(Program.StartTab);
            // BeginInvoke queues the modal ranking dialog until after this handler yields, instead
            // of blocking it inside Shown.
            if (Program.OpenRanking) BeginInvoke(ShowRanking);
            // 순서 중요: 게임 서버에서 업데이트 서버 주소·홈페이지를 먼저 받고
            // 그 다음에 업데이트를 확인합니다.
            if (!await _settings.LoadServerConfigAsync(_host, _port))
                AppendLog("게임 서버에 연결할 수 없어 업데이트 주소를 받지 못했습니다");
            await UseHttpsApiAsync();    // HTTPS가 가로막혀도 게임 서버의 HTTP API로 동작
            await RunUpdateAsync(false);

            // Auto-login runs only when both id and password were passed, and only after the
            // update run, so _patchVersion is already set.
            if (autoId != null && autoPw != null)
            {
                _id.Text = autoId; _pw.Text = autoPw;
                await LoginAndStartAsync();
            }
        };
        FormClosing += (_, _) =>
        {
            // Settings are saved before cancelling, so the remembered id is written even while an
            // update or launch is in progress.
            SaveSettings();
            _cts.Cancel();
        };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000;          // CS_DROPSHADOW
            cp.Style |= 0x00020000;               // WS_MINIMIZEBOX – 작업 표시줄 캡션 버튼용
            return cp;
        }
    }

    // ---------------------------------------------------------------- layout

    private void BuildHeader()
    {
        // The banner covers the left 664 px at full height and the card covers the remaining 336
        // px.
        _banner.Bounds = new Rectangle(0, 0, HeroW, H);
        _panel.Bounds = new Rectangle(HeroW, 0, PanelW, H);
        Controls.Add(_banner);
        Controls.Add(_panel);

        // 왼쪽 상단 로고만 그리고 오른쪽(= 버튼 영역)은 비웁니다.
        var brand = new PaintBox { Bounds = new Rectangle(0, 0, HeroW, 60) };
        // The badge is placed 2 px after the measured title width, so it follows the title
        // whatever size the font renders at.
        brand.Painter = (g, _) =>
        {
            using var titleFont = Theme.F(14f, FontStyle.Bold);
            TextRenderer.DrawText(g, "케로로 파이터", titleFont, new Point(24, 17),
                                  Color.White, TextFormatFlags.Left);
            int x = 24 + TextRenderer.MeasureText("케로로 파이터", titleFont).Width + 2;
            using var badgeFont = Theme.F(7.5f, FontStyle.Bold);
            // The badge is 6 px wider than its measured text and 18 px high, and its text is
            // centred inside it.
            var bw = TextRenderer.MeasureText("ORIGIN", badgeFont).Width + 6;
            var badge = new RectangleF(x, 21, bw, 18);
            using (var path = Theme.Round(badge, 3f))
            using (var br = new SolidBrush(Theme.Accent)) g.FillPath(br, path);
            TextRenderer.DrawText(g, "ORIGIN", badgeFont, Rectangle.Round(badge),
                                  Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        // The logo strip and the panel background both drag the borderless window.
        WindowChrome.MakeDragHandle(this, brand);
        WindowChrome.MakeDragHandle(this, _panel);
        _banner.Controls.Add(brand);

        // Left offsets inside the 336 px panel: 198, 244 and 290 put the three header buttons in a
        // row at its top-right corner.
        var close = new HeaderButton("✕") { Left = 290, HoverBack = Color.FromArgb(200, 60, 60) };
        var min = new HeaderButton("—") { Left = 244 };
        var gear = new HeaderButton("⚙") { Left = 198 };
        close.Click += (_, _) => Close();
        min.Click += (_, _) => WindowState = FormWindowState.Minimized;
        gear.Click += (_, _) => ShowSettings();
        _panel.Controls.AddRange(new Control[] { close, min, gear });
    }

    private void BuildBody()
    {
        // A translucent card laid over the lower part of the banner, 600 × 158 at (24, 362).
        var body = new Card { Glass = true, Bounds = new Rectangle(24, 362, 600, 158) };
        int x = 16;
        // Tabs are laid left to right, each placed at its measured text width + 14 past the one
        // before.
        foreach (var t in new[] { _tabNotice, _tabRanking, _tabGuild })
        {
            t.Location = new Point(x, 12);
            x += TextRenderer.MeasureText(t.Text, t.Font).Width + 14;
        }
        // The three lists share the same bounds and ShowTab keeps exactly one of them visible.
        _notices.Bounds = new Rectangle(12, 42, body.Width - 24, body.Height - 50);
        _rankList.Bounds = _guildList.Bounds = _notices.Bounds;
        // Right-aligned with a 16 px margin by measuring the link text.
        _rankAll.Location = new Point(body.Width - 16 - TextRenderer.MeasureText(_rankAll.Text, _rankAll.Font).Width, 15);
        _tabNotice.Click += (_, _) => ShowTab(0);
        _tabRanking.Click += (_, _) => ShowTab(1);
        _tabGuild.Click += (_, _) => ShowTab(2);
        _rankAll.Click += (_, _) => ShowRanking();
        // Tab 0 sets visibility only and fetches nothing, so calling it before any API address is
        // chosen is harmless.
        ShowTab(0);
        body.Controls.AddRange(new Control[] { _tabNotice, _tabRanking, _tabGuild, _rankAll, _notices, _rankList, _guildList });
        _banner.Controls.Add(body);

        // ----- 우측 패널 -------------------------------------------------
        const int fw = PanelW - Pad * 2;
        var title = new Label { Text = "로그인", AutoSize = true, Font = Theme.F(17f, FontStyle.Bold),
                                ForeColor = Theme.Text, BackColor = Theme.Card, Location = new Point(29, 70) };
        var sub = new Label { Text = "게임 계정으로 로그인하세요", AutoSize = true, Font = Theme.F(9f),
                              ForeColor = Theme.Muted, BackColor = Theme.Card, Location = new Point(31, 108) };
        _serverDot.Location = new Point(214, 82);

        _id.Bounds = new Rectangle(Pad, 144, fw, 46);
        _pw.Bounds = new Rectangle(Pad, 200, fw, 46);
        _remember.Location = new Point(Pad, 258);
        _register.BackColor = Theme.Card;
        _register.Location = new Point(252, 259);

        _login.Bounds = new Rectangle(Pad, 304, 96, 66);
        _login.Font = Theme.F(11f, FontStyle.Bold);
        _login.Radius = 6; _login.Outline = true;
        _login.ForeColor = Theme.Text;
        _login.ColorTop = Theme.Ghost; _login.ColorBottom = Theme.Field;
        // x = 136 = Pad 32 + login width 96 + 8 gap, and width fw - 104 = 168, so the right edge
        // lands at 304 = PanelW - Pad.
        _start.Bounds = new Rectangle(136, 304, fw - 104, 66);
        _start.Font = Theme.F(18f, FontStyle.Bold);
        _start.Radius = 6;

        var sep = new Panel { Bounds = new Rectangle(Pad, 404, fw, 1), BackColor = Theme.CardLine };
        var quick = new Label { Text = "바로 가기", AutoSize = true, Font = Theme.F(9f),
                                ForeColor = Theme.Muted, BackColor = Theme.Card, Location = new Point(31, 420) };
        var row = new FlowLayoutPanel
        {
            Bounds = new Rectangle(Pad, 446, fw + 8, 40),
            BackColor = Theme.Card, FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
        };
        foreach (var b in new[] { _cash, _home, _folder })
        {
            // Each shortcut button is (272 - 16) / 3 = 85 px wide; three of them with 8 px right
            // margins take 279 px, which fits the 280 px row without wrapping.
            b.Size = new Size((fw - 16) / 3, 36);
            b.Margin = new Padding(0, 0, 8, 0);
            b.Font = Theme.F(9f, FontStyle.Bold);
            b.Radius = 5; b.Outline = true;
            b.ForeColor = Theme.Text;
            b.ColorTop = Theme.Ghost; b.ColorBottom = Theme.Field;
        }
        row.Controls.AddRange(new Control[] { _cash, _home, _folder });

        _version.Bounds = new Rectangle(Pad, 562, fw, 20);
        _panel.Controls.AddRange(new Control[] { title, sub, _serverDot, _id, _pw, _remember, _register,
                                                 _login, _start, sep, quick, row, _version });
    }

    private void BuildFooter()
    {
        // The status line and the 6 px progress bar sit under the glass card, inside the banner.
        _status.Bounds = new Rectangle(24, 534, 600, 22);
        _progress.Bounds = new Rectangle(24, 564, 600, 6);
        _banner.Controls.AddRange(new Control[] { _status, _progress });
        SetStatus("준비", 0);
    }

    /// <summary>
    /// The client version is added only after an update run has read a manifest; before that only
    /// the launcher version shows.
    /// </summary>
    private string VersionText() =>
        $"런처 v{UpdateService.AppVersion}" +
        (_clientVersion.Length > 0 ? $"  ·  클라이언트 {_clientVersion}" : "");

    private static IEnumerable<Notice> DefaultNotices()
    {
        yield return new Notice { Tag = "공지", Title = "케로로 파이터 오리진에 오신 것을 환영합니다!" };
    }

    private void SetHomepage(string fromServer)
    {
        // A homepage set in settings wins over the server's value; both are trimmed.
        _homepage = !string.IsNullOrWhiteSpace(_settings.HomepageUrl)
            ? _settings.HomepageUrl.Trim() : fromServer.Trim();
        // Only absolute http or https URLs are accepted; anything else hides the button and
        // empties _homepage, so OpenUrl returns early.
        var ok = Uri.TryCreate(_homepage, UriKind.Absolute, out var u) &&
                 (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        _home.Visible = ok;
        if (!ok) _homepage = "";
    }

    // ----------------------------------------------------------------- status

    private void SetStatus(string text, double? fraction, bool busy = false, Color? color = null)
    {
        // Progress callbacks from UpdateRunner can arrive off the UI thread, so the call is
        // replayed on the UI thread before any control is touched.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(text, fraction, busy, color));
            return;
        }
        _status.Text = text;
        _status.ForeColor = color ?? Theme.Text;
        _progress.Value = fraction;
        _progress.Busy = busy;
    }

    private void AppendLog(string s)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "launcher.log");
            // Simple size cap: once the log passes 512 * 1024 = 524288 bytes it is deleted and
            // started fresh.
            if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024) File.Delete(path);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {s}{Environment.NewLine}");
        }
        catch { /* 로그는 실패해도 무시 */ }
    }

    /// <summary>진행 상태 표시줄 + 로그 파일에 남깁니다.</summary>
    private void Notify(string s, Color? color = null)
    {
        // Unlike SetStatus, this changes only the status text and colour and leaves the progress
        // bar as it is.
        AppendLog(s);
        if (InvokeRequired) { BeginInvoke(() => Notify(s, color)); return; }
        _status.Text = s;
        _status.ForeColor = color ?? Theme.Text;
    }

    /// <summary>
    /// Shell execute lets one call open web URLs in the browser and folders in the file manager;
    /// blank input does nothing.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch
        {
            // Mono's shell-execute finds xdg-open but never runs it, so it is called by name.
            try { Process.Start("xdg-open", $"\"{url}\""); }
            catch { /* 실행할 프로그램 연결이 없으면 무시 */ }
        }
    }

    /// <summary>
    /// fullCheck is true only for a repair requested from the settings dialog; startup and the
    /// update_required path pass false.
    /// </summary>
    private async Task RunUpdateAsync(bool fullCheck)
    {
        if (_updating) return;
        // With updates off or no update URL, the status only reports whether a game folder was
        // found.
        if (Program.NoUpdate || string.IsNullOrWhiteSpace(_settings.UpdateUrl))
        {
            SetStatus(_settings.ResolveGameDir().Length > 0
                ? "게임을 시작할 수 있습니다" : "게임 폴더를 찾을 수 없습니다 – ⚙ 설정에서 지정해 주세요", 1);
            return;
        }
        // 게임이 실행 중이면 파일을 바꾸지 않습니다 (게임 종료 후 다시 시작하면 갱신됨).
        if (GameLauncher.IsGameRunning() || (_game is { HasExited: false }))
        {
            SetStatus("게임이 실행 중이라 업데이트를 건너뜁니다", 1, color: Theme.Warn);
            return;
        }

        // Start is locked for the whole run; the finally block restores its caption and enables it
        // on every exit path.
        _updating = true;
        _start.Enabled = false;
        _start.Text = "업데이트 중";
        try
        {
            // 런처 자신이 최신이 아니면 자가 업데이트 후 재시작되므로 아래는 실행되지 않음
            UpdateRunner.Result result;
            UpdateManifest? manifest;
            // The notice service is disposed before UpdateRunner runs, which gets its URL from
            // _settings itself.
            using (var svc = new UpdateService(_settings.UpdateUrl))
            {
                // 공지가 있으면 파일을 받기 전에 배너를 먼저 바꿉니다
                var notice = await svc.GetNoticeAsync(_cts.Token);
                if (notice is not null) await ApplyNoticeAsync(svc, notice);
            }
            (result, manifest) = await UpdateRunner.RunAsync(_settings, fullCheck, _afterSelfUpdate, new[] { "--updated" },
                p => SetStatus(p.Text, p.Fraction, busy: true),
                AppendLog,
                _cts.Token);
            // The client version shown in the footer follows the manifest whenever one was read.
            if (manifest is not null)
            {
                _clientVersion = manifest.Version;
                _version.Text = VersionText();
            }
            // A launcher self-update needs this process to end; settings are saved first because
            // Environment.Exit ends it right away, and the short delay gives the status text a
            // chance to paint.
            if (result == UpdateRunner.Result.Restarting)
            {
                SetStatus("런처를 업데이트하고 다시 시작합니다…", 1, busy: true);
                SaveSettings();
                await Task.Delay(300);
                Environment.Exit(0);
                return;
            }
            if (result == UpdateRunner.Result.Updated)
            {
                // Both outcomes record the manifest version, which later login and register calls
                // send as the patch version.
                _patchVersion = manifest?.Version ?? "";
                SetStatus($"업데이트 완료 – 게임을 시작할 수 있습니다 ({manifest?.Version})", 1, color: Theme.Accent);
            }
            else
            {
                _patchVersion = manifest?.Version ?? "";
                SetStatus($"최신 버전입니다 ({manifest?.Version})", 1, color: Theme.Accent);
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        { }
        catch (Exception ex)
        {
            // Cancellation caused by closing is swallowed above; any other failure, including
            // timeouts, is logged in full here.
            AppendLog($"업데이트 실패: {ex}");
            // A connection error or timeout gets a fixed "cannot reach update server" message;
            // other errors show their own message.
            var msg = ex is HttpRequestException or TaskCanceledException
                ? "업데이트 서버에 연결할 수 없습니다" : $"업데이트 실패: {ex.Message}";
            // The progress bar is reset to zero and the text warns that play may be refused on an
            // old version.
            SetStatus($"{msg} – 최신 버전이 아니면 접속할 수 없습니다", 0, color: Theme.Warn);
        }
        finally
        {
            _updating = false;
            _start.Text = "게임 시작";
            _start.Enabled = true;
        }
    }

    private async Task ApplyNoticeAsync(UpdateService svc, NoticeDoc n)
    {
        // The notice list is replaced only when the server sends items, so the built-in welcome
        // notice otherwise stays.
        if (n.Notices.Count > 0) _notices.SetItems(n.Notices);
        SetHomepage(n.Homepage);
        // The banner click target follows the notice; an empty link makes the banner click do
        // nothing.
        _banner.Link = n.BannerLink.Trim();
        // An image is only downloaded when the notice names one and the download returns bytes; a
        // stream that will not decode leaves the previous image.
        if (n.Banner.Length > 0 &&
            await svc.GetSmallFileAsync(n.Banner, _cts.Token) is { } bytes)
        {
            try { _banner.Image = Image.FromStream(new MemoryStream(bytes)); }
            catch { /* 손상된 이미지는 무시 */ }
        }
    }

    private static Label TabLabel(string text) => new()
    {
        Text = text, AutoSize = true, Font = Theme.F(10.5f, FontStyle.Bold),
        BackColor = Color.Transparent, Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Started without await from ShowTab; the message is shown only when there is no cached
    /// ranking and the fetch failed.
    /// </summary>
    private async Task RefreshRankingAsync()
    {
        var r = await LoadRankingAsync(false);
        if (r is null) _rankList.SetMessage("랭킹을 불러오지 못했습니다.");
        else _rankList.SetRows(r.List);
    }

    private async Task RefreshGuildRankingAsync()
    {
        var r = await LoadGuildRankingAsync(false);
        if (r is null) _guildList.SetMessage("랭킹을 불러오지 못했습니다.");
        else _guildList.SetRows(r.List);
    }

    /// <summary>
    /// Shared cache loader: a non-forced call within 30 s of the last good fetch returns the cache.
    /// Example: loaded at t, a call at t+20 s returns it, and one at t+31 s fetches again. A null
    /// reply, ok(r) false, or an exception returns the old value (possibly null) without touching
    /// the timestamp, so the next call tries again.
    /// </summary>
    private async Task<T?> LoadAsync<T>(Func<ApiClient, Task<T?>> get, Func<T, bool> ok, T? last, DateTime at,
                                        bool force, Action<T> keep) where T : class
    {
        if (!force && last is not null && DateTime.UtcNow - at < TimeSpan.FromSeconds(30))
            return last;
        try
        {
            // A fresh ApiClient per request, disposed when the method ends.
            using var api = Api();
            var r = await get(api);
            if (r is null || !ok(r)) return last;
            keep(r);
            return r;
        }
        catch (Exception ex) { AppendLog("랭킹 불러오기 실패: " + ex.Message); return last; }
    }

    private Task<ApiClient.Ranking?> LoadRankingAsync(bool force) =>
        LoadAsync<ApiClient.Ranking>(a => a.RankingAsync()!, r => r.Ok, _ranking, _rankingAt, force, r =>
        {
            _ranking = r; _rankingAt = DateTime.UtcNow;
            if (_tab == 1) _rankList.SetRows(r.List);
        });

    private Task<ApiClient.GuildRanking?> LoadGuildRankingAsync(bool force) =>
        LoadAsync<ApiClient.GuildRanking>(a => a.GuildRankingAsync()!, r => r.Ok, _guildRanking, _guildRankingAt, force, r =>
        {
            _guildRanking = r; _guildRankingAt = DateTime.UtcNow;
            if (_tab == 2) _guildList.SetRows(r.List);
        });

    private void ShowRanking()
    {
        // The dialog opens on the guild view when the guild tab is active, and it receives the
        // same loaders, so it shares the 30 s cache.
        using var dlg = new RankingForm(_tab == 2, LoadRankingAsync, LoadGuildRankingAsync);
        dlg.ShowDialog(this);
    }

    private void ShowTab(int tab)
    {
        // Tab colours, list visibility and the "view all" link all follow this one index; the link
        // is hidden on the notice tab.
        _tab = tab;
        _tabNotice.ForeColor = tab == 0 ? Color.White : Theme.Muted;
        _tabRanking.ForeColor = tab == 1 ? Color.White : Theme.Muted;
        _tabGuild.ForeColor = tab == 2 ? Color.White : Theme.Muted;
        _notices.Visible = tab == 0;
        _rankList.Visible = tab == 1;
        _guildList.Visible = tab == 2;
        _rankAll.Visible = tab != 0;
        // Each switch to a ranking tab calls its refresh without awaiting it, and the cache
        // absorbs repeated clicks.
        if (tab == 1) RefreshRankingAsync();
        if (tab == 2) RefreshGuildRankingAsync();
    }

    private void ShowSettings()
    {
        using var dlg = new SettingsForm(_settings);
        // Nothing is saved unless the dialog closes with OK.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        // A repair runs a full update check and skips the status reset below, which the update run
        // overwrites anyway.
        if (dlg.RepairRequested) { RunUpdateAsync(true); return; }
        // The status returns to "ready" only when a game folder resolves and no update is running.
        if (_settings.ResolveGameDir().Length > 0 && !_updating)
            SetStatus("게임을 시작할 수 있습니다", 1);
    }

    private void SaveSettings()
    {
        _settings.RememberId = _remember.Checked;
        // Unchecking "remember id" also clears the stored id instead of keeping it.
        _settings.LastId = _remember.Checked ? _id.Text.Trim() : "";
        _settings.Save();
    }

    /// <summary>
    /// Falls back to the game server's HTTP API whenever no HTTPS base was confirmed.
    /// </summary>
    private ApiClient Api() => new(_apiBase.Length > 0 ? _apiBase : $"http://{_host}:{_port}/");

    private async Task UseHttpsApiAsync()
    {
        // 충전 페이지가 실제로 열리는 곳(SiteUrl)을 먼저 확인합니다 – /cash 가 성공 응답을 줘야 합니다
        if (_settings.SiteUrl.Length > 0)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                using var resp = await http.GetAsync(_settings.SiteUrl + "/cash",
                                                     HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                AppendLog($"충전 페이지: {_settings.SiteUrl}/cash");
            }
            catch (Exception ex)
            {
                // 충전소가 아직 배포되지 않았으면 게임 서버의 충전 페이지를 사용합니다
                AppendLog($"사이트 확인 실패 ({_settings.SiteUrl}): {ex.Message} – 게임 서버의 충전 페이지를 씁니다");
                // Emptying SiteUrl makes the cash page URL use the game server's page instead.
                _settings.SiteUrl = "";
            }
        }

        // With no HTTPS API configured, _apiBase stays empty and the HTTP fallback is used.
        if (_settings.ApiUrl.Length == 0) return;
        try
        {
            using var api = new ApiClient(_settings.ApiUrl);
            var s = await api.StatusAsync();
            // Only an Ok status reply switches the base address; a failed reply or an exception
            // leaves the fallback in place and logs it.
            if (s is { Ok: true })
            {
                _apiBase = _settings.ApiUrl;
                AppendLog($"API: {_apiBase}");
                return;
            }
        }
        catch (Exception ex)
        {
            AppendLog($"HTTPS API 확인 실패 ({_settings.ApiUrl}): {ex.Message}");
        }
        AppendLog($"API: http://{_host}:{_port} (HTTPS 주소가 응답하지 않음)");
    }

    private async Task RefreshServerAsync()
    {
        bool ok;
        try
        {
            using var api = Api();
            var s = await api.StatusAsync();
            // Any exception or a reply that is not Ok shows the disconnected state.
            ok = s != null && s.Ok;
        }
        catch { ok = false; }
        _serverDot.Text = ok ? "● 서버 정상" : "● 연결 안 됨";
        _serverDot.ForeColor = ok ? Theme.Accent : Theme.Bad;
        // The label is AutoSize and its width changes with the text, so it is realigned to end at
        // PanelW - Pad = 304.
        _serverDot.Left = PanelW - Pad - _serverDot.Width;
    }

    private void SetBusy(bool busy)
    {
        // Start stays disabled while an update runs, even after the busy state ends.
        _start.Enabled = !busy && !_updating;
        _login.Enabled = !busy;
        _register.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private async Task RegisterAsync()
    {
        SetBusy(true);
        try
        {
            using var api = Api();
            // The fields are sent as typed, apart from trimming the id; there is no local empty
            // check here, and the server's answer decides.
            var r = await api.RegisterAsync(_id.Text.Trim(), _pw.Text, _patchVersion);
            if (r.Ok)
            {
                Notify($"회원가입 완료: {_id.Text.Trim()}", Theme.Accent);
                MessageBox.Show(this, "회원가입이 완료되었습니다.", Text);
            }
            else
            {
                MessageBox.Show(this, ApiClient.Describe(r.Error), "회원가입 실패",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // An update_required refusal also starts an update run in the background.
                UpdateIfRequired(r.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"서버에 연결할 수 없습니다.\n{ex.Message}", "오류",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    private async Task LoginAndStartAsync()
    {
        // Check order: an update is running, the game is already open, a field is empty, the
        // client is missing; the form only becomes busy after all four pass.
        if (_updating) return;
        if (_game is { HasExited: false } || GameLauncher.IsGameRunning())
        {
            MessageBox.Show(this, "케로로 파이터가 이미 실행 중입니다.", Text);
            return;
        }
        if (_id.Text.Trim().Length == 0 || _pw.Text.Length == 0)
        {
            Notify("아이디와 비밀번호를 입력해 주세요", Theme.Warn);
            (_id.Text.Trim().Length == 0 ? _id.Box : _pw.Box).Focus();
            return;
        }
        var dir = _settings.ResolveGameDir();
        // The client executable is looked up only when a game folder resolves; either miss shows
        // the same error.
        var exe = dir.Length > 0 ? GameLauncher.FindClientExe(dir) : null;
        if (exe == null)
        {
            MessageBox.Show(this, "게임 폴더에서 KeroroFighter.exe 를 찾을 수 없습니다.\n" +
                                  "런처를 게임 폴더 안에 두거나 ⚙ 설정에서 게임 폴더를 지정해 주세요.",
                            "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        SetBusy(true);
        try
        {
            using (var api = Api())
            {
                var r = await api.LoginAsync(_id.Text.Trim(), _pw.Text, _patchVersion);
                // A reply without a token counts as failure because the game later needs it
                // through WndProc.
                if (!r.Ok || string.IsNullOrEmpty(r.Token))
                {
                    MessageBox.Show(this, ApiClient.Describe(r.Error),
                                    "로그인 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    UpdateIfRequired(r.Error);
                    return;
                }
                _token = r.Token;
                // Start also leaves the panel logged in, so cash charging can use the same
                // session.
                SetLoggedIn(r.CashSession);
                Notify("로그인 성공 – 게임을 실행합니다", Theme.Accent);
                SaveSettings();

                // The host name is resolved to an IPv4 address before launch, and that address is
                // handed to StartAsync.
                var ip = await GameLauncher.ResolveIPv4Async(_host);
                var launcher = new GameLauncher
                {
                    CompatLayer = ServerInfo.CompatLayer,
                    Verbose = false,
                    CashUrl = _settings.CashPageUrl(_host, _port, null, _id.Text),
                    Screen = _settings.Screen,
                };
                launcher.Log += s => Notify(s);
                // The form's handle is passed along, which gives the game a window to send its
                // code request to.
                _game = await launcher.StartAsync(exe, Handle, ip, _cts.Token);
            }
            // Required for the Exited event to be raised.
            _game.EnableRaisingEvents = true;
            // Captured so that, if a newer game was started, the exit of an older one does not
            // clear the newer launch's token.
            var thisGame = _game;
            _start.Text = "게임 실행 중";
            // Exited is raised on a thread-pool thread, so the UI work is marshalled back with
            // BeginInvoke.
            _game.Exited += (_, _) => BeginInvoke(() =>
            {
                Notify("게임이 종료되었습니다.");
                if (ReferenceEquals(_game, thisGame)) _token = null;
                _start.Text = "게임 시작";
                WindowState = FormWindowState.Normal;
                Activate();
                RefreshServerAsync();
            });
            // The launcher minimizes while the game runs and is restored and activated when it
            // exits.
            WindowState = FormWindowState.Minimized;
        }
        catch (Exception ex)
        {
            Notify($"실패: {ex.Message}", Theme.Bad);
            MessageBox.Show(this, ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>게임과 별개로 로그인만 합니다 (캐시 충전·로그아웃용).</summary>
    private async Task LoginOnlyAsync()
    {
        // Unlike game start, the empty-field check comes before the update check here.
        if (_id.Text.Trim().Length == 0 || _pw.Text.Length == 0)
        {
            Notify("아이디와 비밀번호를 입력해 주세요", Theme.Warn);
            (_id.Text.Trim().Length == 0 ? _id.Box : _pw.Box).Focus();
            return;
        }
        if (_updating) { Notify("업데이트가 끝난 뒤 로그인해 주세요", Theme.Warn); return; }

        SetBusy(true);
        try
        {
            using var api = Api();
            // No token is kept: this login only sets the logged-in state and the cash session.
            var r = await api.LoginAsync(_id.Text.Trim(), _pw.Text, _patchVersion);
            if (!r.Ok)
            {
                MessageBox.Show(this, ApiClient.Describe(r.Error), "로그인 실패",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                UpdateIfRequired(r.Error);
                return;
            }
            SetLoggedIn(r.CashSession);
            SaveSettings();
            Notify($"{_loggedId} 로그인됨 – 게임 시작 또는 캐시 충전을 누르세요", Theme.Accent);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"서버에 연결할 수 없습니다.\n{ex.Message}", "오류",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Reacts only to the exact error code update_required, and not while an update is already
    /// running; the task is discarded.
    /// </summary>
    private void UpdateIfRequired(string? error)
    {
        if (error == "update_required" && !_updating) _ = RunUpdateAsync(false);
    }

    private void SetLoggedIn(string? cashSession)
    {
        _loggedId = _id.Text.Trim();
        // An empty cash session is stored as null, so OpenCashAsync goes straight to the
        // account-based page.
        _cashSession = string.IsNullOrEmpty(cashSession) ? null : cashSession;
        _id.Enabled = false;
        _pw.Enabled = false;
        _login.Text = "로그아웃";
    }

    private void Logout()
    {
        // _token is left as it is; only the exit of the launched game clears it, so a running game
        // can still get its code after logout.
        _loggedId = null;
        _cashSession = null;
        _id.Enabled = true;
        _pw.Enabled = true;
        _pw.Text = "";
        _login.Text = "로그인";
        Notify("로그아웃했습니다");
        _pw.Box.Focus();
    }

    private async Task OpenCashAsync()
    {
        // 로그인 상태면 충전 티켓으로 충전 페이지를 엽니다
        if (_cashSession != null)
        {
            try
            {
                using var api = Api();
                var t = await api.CashTicketAsync(_cashSession);
                if (t.Ok && !string.IsNullOrEmpty(t.Ticket))
                {
                    OpenUrl(_settings.CashPageUrl(_host, _port, t.Ticket, null));
                    return;
                }
                // A refused ticket drops the session so later clicks skip the request; an
                // exception only logs and keeps the session.
                _cashSession = null;   // 만료됨 – 계정만 넘기는 방식으로 대체
            }
            catch (Exception ex) { AppendLog($"충전 티켓 실패: {ex.Message}"); }
        }
        // The fallback uses the logged-in id when there is one, else whatever is typed in the id
        // box.
        OpenUrl(_settings.CashPageUrl(_host, _port, null, _loggedId ?? _id.Text));
    }

    // -------------------------------------------------- 실행 중인 게임에 인증 코드 보내기

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmRequestCode)
        {
            var gameHwnd = m.WParam;
            // The first request from a window binds it to the current _token; later requests from
            // that window reuse the stored value even after _token is cleared.
            if (!_windowTokens.TryGetValue(gameHwnd, out var token))
            {
                token = _token;
                if (token != null) _windowTokens[gameHwnd] = token;
            }
            // The message is always acknowledged with 1, even when there is no token to send.
            m.Result = (IntPtr)1;
            if (token != null)
                BeginInvoke(() =>
                {
                    // Sending is queued with BeginInvoke so it happens after this message has been
                    // answered; a failed send is only logged.
                    if (!GameLauncher.SendAuthCode(gameHwnd, Handle, token))
                        AppendLog("인증 코드 전달 실패 (게임 창 없음)");
                });
            return;
        }
        // Every other message gets the default form handling.
        base.WndProc(ref m);
    }
}
