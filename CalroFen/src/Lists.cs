/*
 * Lists drawn in a single OnPaint over a transparent background instead of with child controls.
 * NoticeList shows a fixed set of notice rows and raises Open with the clicked one; its hit tests
 * are plain integer division of the mouse Y by the row height. RowList<T> holds either ranking
 * rows or a message, scrolls with the wheel through a top index and hands each visible row to
 * DrawRow. RankingList and GuildRankingList place their cells through static Columns functions
 * that headers can share.
 */
using System.Drawing.Drawing2D;
using static System.Windows.Forms.ControlStyles;

namespace CalroFen;

/// <summary>notice.json 의 공지 한 줄 ({"tag","title","url"}).</summary>
internal sealed class Notice
{
    /// <summary>
    /// Properties start as empty strings rather than null, so measuring and painting never see a
    /// null tag or title.
    /// </summary>
    public string Tag { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>공지 목록: 말머리 배지와 제목. 줄을 누르면 Open.</summary>
internal sealed class NoticeList : Control
{
    private const int RowH = 27;
    private List<Notice> _items = new();
    private int _hot = -1;

    public event Action<Notice>? Open;

    public NoticeList()
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        SetStyle(Selectable, false);
        BackColor = Color.Transparent;
    }

    public void SetItems(IEnumerable<Notice> items)
    {
        // A copy of the sequence is kept, and the hover index is reset because old row numbers no
        // longer apply.
        _items = items.ToList();
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Integer division maps the pointer to a row: Y = 60 with 27 px rows is row 2. Rows past
        // the end give -1, meaning no row is hot.
        var i = e.Y / RowH < _items.Count ? e.Y / RowH : -1;
        // The cursor and the repaint change only when the hot row changes, not on every move.
        if (i != _hot) { _hot = i; Cursor = i < 0 ? Cursors.Default : Cursors.Hand; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { _hot = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Uses the same division as the hit test, so a click below the last row raises nothing.
        if (e.Y / RowH < _items.Count) Open?.Invoke(_items[e.Y / RowH]);
        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var small = Theme.F(8f, FontStyle.Bold);
        using var f = Theme.F(9.5f);
        // There is no scrolling here; rows that would start below the height are not drawn.
        for (var i = 0; i < _items.Count && i * RowH < Height; i++)
        {
            var n = _items[i];
            var y = i * RowH;
            if (i == _hot)
                using (var hot = new SolidBrush(Color.FromArgb(22, 255, 255, 255))) g.FillRectangle(hot, 0, y, Width, RowH);
            // The badge is the tag's text width plus 8 px wide and 17 px tall, inset 5 px from the
            // row top; the title starts 10 px after the badge and is cut with an ellipsis 4 px
            // before the right edge.
            var badge = new RectangleF(4, y + 5, TextRenderer.MeasureText(n.Tag, small).Width + 8, RowH - 10);
            using (var path = Theme.Round(badge, 3))
            using (var br = new SolidBrush(Theme.Accent)) g.FillPath(br, path);
            TextRenderer.DrawText(g, n.Tag, small, Rectangle.Round(badge), Color.White,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            var x = (int)badge.Right + 10;
            TextRenderer.DrawText(g, n.Title, f, new Rectangle(x, y, Width - x - 4, RowH), Theme.Text,
                                  TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}

/// <summary>
/// 랭킹 목록의 공통 부분. 줄 수가 칸보다 많으면 휠로 내려 봅니다 (휠은 포커스가 있는 컨트롤로
/// 가므로 큰 창(Full)에서는 마우스가 들어오면 포커스를 가져옵니다).
/// </summary>
internal abstract class RowList<T> : Control
{
    private List<T> _rows = new();
    private string _message = "";
    /// <summary>
    /// Index of the first visible row; only the wheel and SetRows change it.
    /// </summary>
    private int _top;

    public bool Full { get; set; }
    public int RowH { get; set; } = 27;

    protected RowList()
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        BackColor = Color.Transparent;
    }

    /// <summary>
    /// Keeps the given list itself rather than a copy, clears the message and scrolls back to the
    /// top.
    /// </summary>
    public void SetRows(List<T> rows) { _rows = rows; _message = ""; _top = 0; Invalidate(); }
    /// <summary>
    /// Empties the rows so OnPaint shows the message instead; the scroll index is left as it is
    /// until the next SetRows resets it.
    /// </summary>
    public void SetMessage(string text) { _rows = new(); _message = text; Invalidate(); }

    protected abstract void DrawRow(Graphics g, T row, Rectangle r, Font f);

    /// <summary>x 부터 right 까지의 칸에 한 줄을 그립니다.</summary>
    protected static void Cell(Graphics g, string s, Font f, int x, int right, Rectangle r, Color c,
                               TextFormatFlags align = TextFormatFlags.Left) =>
        TextRenderer.DrawText(g, s, f, new Rectangle(x, r.Y, right - x, r.Height), c, align | TextFormatFlags.VerticalCenter |
                              TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

    /// <summary>
    /// This control stays selectable, so Focus succeeds and wheel messages then arrive here.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { if (Full) Focus(); base.OnMouseEnter(e); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Each notch moves three rows, clamped between 0 and the row count minus the rows that
        // fit. With 50 rows, Height 270 and RowH 27, 10 rows fit and _top ranges 0..40; a wheel-up
        // delta of +120 moves it up by 3. With fewer rows than fit, the upper bound goes negative
        // and the outer Max pins _top at 0.
        _top = Math.Max(0, Math.Min(_rows.Count - Height / RowH, _top - Math.Sign(e.Delta) * 3));
        Invalidate();
        base.OnMouseWheel(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using var f = Theme.F(Full ? 10f : 9f);
        // With no rows the message is drawn centered and word-wrapped, even when it is empty.
        if (_rows.Count == 0)
        {
            TextRenderer.DrawText(g, _message, f, ClientRectangle, Theme.Muted,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        using var line = new Pen(Theme.CardLine);
        // Drawing starts at _top and stops at the bottom edge; only the full view draws a
        // separator on each row's last pixel line.
        for (int i = _top, y = 0; i < _rows.Count && y < Height; i++, y += RowH)
        {
            if (Full) g.DrawLine(line, 0, y + RowH - 1, Width, y + RowH - 1);
            DrawRow(g, _rows[i], new Rectangle(0, y, Width, RowH), f);
        }
    }
}

/// <summary>계급 랭킹: 순위 닉네임 길드 계급 경험치.</summary>
internal sealed class RankingList : RowList<ApiClient.RankRow>
{
    /// <summary>머리글과 줄이 함께 쓰는 x 위치. exp 는 오른쪽 끝.</summary>
    public static (int nick, int guild, int rank, int exp) Columns(int width) => (48, 190, width - 206, width - 8);

    protected override void DrawRow(Graphics g, ApiClient.RankRow r, Rectangle b, Font f)
    {
        // For a 600 px list the columns are nick at 48, guild at 190, grade from 394 to 490 and
        // experience right-aligned from 490 to 592; each text cell ends 8 px short of the next
        // column.
        var c = Columns(Width);
        // The top three ranks are drawn in the accent color.
        Cell(g, r.Rank.ToString(), f, 0, 42, b, r.Rank <= 3 ? Theme.Accent : Theme.Muted, TextFormatFlags.HorizontalCenter);
        Cell(g, r.Nick, f, c.nick, c.guild - 8, b, Theme.Text);
        Cell(g, r.Guild, f, c.guild, c.rank - 8, b, Theme.Muted);
        Cell(g, r.Grade.ToString(), f, c.rank, c.rank + 96, b, Theme.Text);
        Cell(g, r.Exp.ToString("N0"), f, c.rank + 96, c.exp, b, Theme.Text, TextFormatFlags.Right);
    }
}

/// <summary>길드 랭킹: 순위 길드 길드장 인원 길드전 점수.</summary>
internal sealed class GuildRankingList : RowList<ApiClient.GuildRow>
{
    /// <summary>머리글과 줄이 함께 쓰는 x 위치. score 는 오른쪽 끝.</summary>
    public static (int name, int master, int members, int war, int score) Columns(int width) =>
        (48, 180, width - 222, width - 172, width - 8);

    protected override void DrawRow(Graphics g, ApiClient.GuildRow r, Rectangle b, Font f)
    {
        // For a 600 px list: name at 48, master at 180, members centered from 378 to 424, the
        // win–loss record from 428 to 514 and the score right-aligned from 514 to 592.
        var c = Columns(Width);
        Cell(g, r.Rank.ToString(), f, 0, 42, b, r.Rank <= 3 ? Theme.Accent : Theme.Muted, TextFormatFlags.HorizontalCenter);
        Cell(g, r.Name, f, c.name, c.master - 8, b, Theme.Text);
        Cell(g, r.Master, f, c.master, c.members - 8, b, Theme.Muted);
        Cell(g, r.Members.ToString(), f, c.members, c.war - 4, b, Theme.Text, TextFormatFlags.HorizontalCenter);
        Cell(g, $"{r.Win}승 {r.Lose}패", f, c.war, c.war + 86, b, Theme.Muted, TextFormatFlags.HorizontalCenter);
        Cell(g, r.Score.ToString("N0"), f, c.war + 86, c.score, b, Theme.Text, TextFormatFlags.Right);
    }
}
