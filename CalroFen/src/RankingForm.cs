/*
 * Shows a dialog with two tabs, one for character rankings and one for guild rankings, and loads
 * each tab through a delegate passed in by the caller. Each tab pairs a header panel with a list,
 * and only the active pair is visible. ShowTabAsync records the requested tab, shows a loading
 * line, awaits the loader and then fills the list and the summary line. A result that arrives
 * after the user has switched tabs is dropped. The starting tab loads once the form is shown, and
 * the refresh button reloads the current tab with force set to true.
 */
using System.Drawing.Drawing2D;

namespace CalroFen;

/// <summary>랭킹 팝업.</summary>
internal sealed class RankingForm : Form
{
    /// <summary>
    /// Loaders take a force flag and return null on failure; the form only ever passes true from
    /// the refresh button.
    /// </summary>
    private readonly Func<bool, Task<ApiClient.Ranking?>> _loadChars;
    private readonly Func<bool, Task<ApiClient.GuildRanking?>> _loadGuilds;
    private readonly RankingList _chars = new() { Full = true, RowH = 30 };
    private readonly GuildRankingList _guilds = new() { Full = true, RowH = 30 };
    private readonly Panel _charHead = new() { BackColor = Theme.Card };
    private readonly Panel _guildHead = new() { BackColor = Theme.Card };
    private readonly Label _tabChars, _tabGuilds;
    private readonly Label _sub = new() { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.F(9), Location = new(24, 52) };
    /// <summary>
    /// Holds the last requested tab, not the last loaded one. The refresh handler and the
    /// stale-result check both read it.
    /// </summary>
    private bool _guildTab;

    public RankingForm(bool guilds, Func<bool, Task<ApiClient.Ranking?>> loadChars,
                       Func<bool, Task<ApiClient.GuildRanking?>> loadGuilds)
    {
        _loadChars = loadChars;
        _loadGuilds = loadGuilds;

        Text = "랭킹";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.F(9.5f);
        ClientSize = new Size(560, 600);

        _tabChars = Tab("계급 랭킹");
        _tabGuilds = Tab("길드 랭킹");
        _tabChars.Location = new(22, 16);
        // The guild tab starts 16 pixels after the measured text width of the character tab, so
        // the gap stays even at any font size.
        _tabGuilds.Location = new(_tabChars.Location.X + TextRenderer.MeasureText(_tabChars.Text, _tabChars.Font).Width + 16, 16);
        _tabChars.Click += async (_, _) => await ShowTabAsync(false, force: false);
        _tabGuilds.Click += async (_, _) => await ShowTabAsync(true, force: false);

        // With a 560-pixel client width this gives a 512-pixel-wide list area for both lists.
        var rect = new Rectangle(24, 112, ClientSize.Width - 48, 420);
        _chars.Bounds = _guilds.Bounds = rect;

        // The headers sit at y 84 with height 22, above the one-pixel line at 108 and the lists at
        // 112.
        _charHead.Bounds = _guildHead.Bounds = new(24, 84, rect.Width, 22);
        // Column offsets come from the list's own layout so the headers line up with the drawn
        // rows. The experience header fills the space from rank+96 to cols.exp.
        var cols = RankingList.Columns(rect.Width);
        _charHead.Controls.AddRange(new Control[]
        {
            Head("순위", 0, 42, ContentAlignment.MiddleCenter), Head("닉네임", cols.nick, 120),
            Head("길드", cols.guild, 100), Head("계급", cols.rank, 96),
            Head("경험치", cols.rank + 96, cols.exp - cols.rank - 96, ContentAlignment.MiddleRight)
        });
        var gcols = GuildRankingList.Columns(rect.Width);
        _guildHead.Controls.AddRange(new Control[]
        {
            Head("순위", 0, 42, ContentAlignment.MiddleCenter), Head("길드", gcols.name, 120),
            Head("길드장", gcols.master, 100),
            Head("인원", gcols.members, gcols.war - gcols.members - 4, ContentAlignment.MiddleCenter),
            Head("길드전", gcols.war, 86, ContentAlignment.MiddleCenter),
            Head("점수", gcols.war + 86, gcols.score - gcols.war - 86, ContentAlignment.MiddleRight)
        });
        var line = new Panel { Bounds = new(24, 108, rect.Width, 1), BackColor = Theme.CardLine };

        var refresh = Button("새로고침", 340, 548, 96);
        refresh.Click += async (_, _) => await ShowTabAsync(_guildTab, force: true);
        var close = Button("닫기", 444, 548, 92, primary: true);
        close.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { _tabChars, _tabGuilds, _sub, _charHead, _guildHead, line, _chars, _guilds, refresh, close });

        Shown += async (_, _) => await ShowTabAsync(guilds, force: false);
    }

    private static Label Tab(string text) =>
        new() { Text = text, AutoSize = true, Font = Theme.F(13, FontStyle.Bold), Cursor = Cursors.Hand, BackColor = Theme.Card };

    private async Task ShowTabAsync(bool guilds, bool force)
    {
        // This is set before the await, so a later click overwrites it and the comparison after
        // the await detects the switch.
        _guildTab = guilds;
        _tabChars.ForeColor = guilds ? Theme.Muted : Theme.Text;
        _tabGuilds.ForeColor = guilds ? Theme.Text : Theme.Muted;
        _charHead.Visible = _chars.Visible = !guilds;
        _guildHead.Visible = _guilds.Visible = guilds;
        _sub.Text = "불러오는 중…";

        string? sub;
        if (guilds)
        {
            var r = await _loadGuilds(force);
            // Rows are replaced only on success. On failure the old rows stay in place until
            // SetMessage runs.
            if (r is not null) _guilds.SetRows(r.List);
            sub = r is null ? null : $"상위 {r.List.Count}개 · 전체 {r.Total:N0}개 길드{At(r.Updated)} · 길드 점수 순";
        }
        else
        {
            var r = await _loadChars(force);
            if (r is not null) _chars.SetRows(r.List);
            sub = r is null ? null : $"상위 {r.List.Count}명 · 전체 {r.Total:N0}명{At(r.Updated)} · 계급, 같으면 경험치 순";
        }

        // 답이 오는 사이 탭을 옮겼으면 그 탭은 손대지 않음
        if (_guildTab != guilds)
            return;

        // A null summary means the loader returned null.
        if (sub is null)
        {
            (guilds ? (Action<string>)_guilds.SetMessage : _chars.SetMessage)(
                "랭킹을 불러오지 못했습니다. 잠시 뒤 다시 시도해 주세요.");
            _sub.Text = "서버에 연결할 수 없습니다";
            return;
        }
        _sub.Text = sub;
    }

    /// <summary>
    /// A timestamp of zero or less adds nothing. Otherwise the value is read as Unix seconds and
    /// shown as local HH:mm.
    /// </summary>
    private static string At(long unix) =>
        unix <= 0 ? "" : $" · {DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime():HH:mm} 기준";

    /// <summary>
    /// The primary button gets an accent gradient without an outline, and the others get an
    /// outlined ghost-to-field gradient. Height is fixed at 34.
    /// </summary>
    internal static GlowButton Button(string text, int x, int y, int w, bool primary = false) => new()
    {
        Text = text,
        Bounds = new(x, y, w, 34),
        Font = Theme.F(9.5f, FontStyle.Bold),
        Radius = 6,
        ColorTop = primary ? Theme.Accent : Theme.Ghost,
        ColorBottom = primary ? Theme.AccentDark : Theme.Field,
        Outline = !primary
    };

    /// <summary>
    /// Y is 0 because the label is placed inside a 22-pixel header panel and fills its height.
    /// </summary>
    internal static Label Head(string t, int x, int w, ContentAlignment a = ContentAlignment.MiddleLeft) => new()
    {
        Text = t, AutoSize = false, Bounds = new(x, 0, w, 22), TextAlign = a,
        ForeColor = Theme.Muted, Font = Theme.F(8.5f, FontStyle.Bold)
    };
}
