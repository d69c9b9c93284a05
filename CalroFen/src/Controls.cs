/*
 * Owner-drawn WinForms controls for the launcher's dark layout: a banner that paints a
 * cover-scaled image under dark gradients, translucent cards, glyph and gradient buttons, a
 * rounded text field, an accent link and a slim progress bar. Most set
 * SupportsTransparentBackColor with a transparent BackColor, so the parent's background, notably
 * what BannerBox.OnPaintBackground paints, shows through before each control draws its own shapes.
 * Rounded outlines all come from Theme.Round and colors from Theme. Hover and pressed states live
 * in private flags that the mouse overrides set before calling Invalidate, so OnPaint alone
 * decides the look from those flags.
 */
using System.Drawing.Drawing2D;
using static System.Windows.Forms.ControlStyles;

namespace CalroFen;

/// <summary>왼쪽 배너: 이미지를 꽉 채워 그리고 그 위에 로고·탭·상태 줄을 얹습니다.</summary>
internal sealed class BannerBox : Panel
{
    private Image? _image;
    // 32비트 비트맵으로 복사해 둡니다: Mono(libgdiplus)에서 JPEG 를 투명 자식의 이중 버퍼에 그리면
    // 그 뒤의 그리기가 모두 사라집니다.
    public Image? Image
    {
        get => _image;
        // Disposes the previous copy before replacing it, and null clears the banner. The caller
        // keeps ownership of the image it passed in, since only the copy is stored here and later
        // disposed.
        set { _image?.Dispose(); _image = value is null ? null : new Bitmap(value); Invalidate(); }
    }
    public string Link { get; set; } = "";

    public BannerBox()
    {
        DoubleBuffered = true;
        BackColor = Theme.Back;
        ForeColor = Color.White;
    }

    // 배경에 그려야 투명한 자식 컨트롤이 부모 배경을 다시 그릴 때 이미지가 함께 나옵니다.
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The solid fill comes first, so with no image the banner is plain Theme.Back under the
        // two gradients.
        using (var back = new SolidBrush(Theme.Back)) g.FillRectangle(back, ClientRectangle);
        if (_image != null)
        {
            // Cover scaling: the larger of the two ratios makes the image fill both dimensions,
            // and the centered offsets crop the overflow evenly. For a 400×600 panel and an
            // 800×600 image, s = max(0.5, 1) = 1, so the image is drawn 800×600 at x = -200,
            // trimming 200 px from each side.
            var s = Math.Max((float)Width / _image.Width, (float)Height / _image.Height);
            var w = _image.Width * s; var h = _image.Height * s;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_image, (Width - w) / 2, (Height - h) / 2, w, h);
        }
        // 위·아래를 어둡게 해서 흰 글씨가 어떤 배너 위에서도 읽히게 합니다.
        using var top = new LinearGradientBrush(new Rectangle(0, 0, Width, 91), Color.FromArgb(150, Theme.Back), Color.FromArgb(0, Theme.Back), 90f);
        // The top shade fades from alpha 150 to 0 over the first 90 px; its brush rectangle is one
        // pixel taller than the fill, so the last filled row never reaches the point where the
        // gradient brush starts repeating.
        g.FillRectangle(top, 0, 0, Width, 90);
        // The bottom shade starts transparent one third of the way down and reaches alpha 235 at
        // the bottom edge; its brush rectangle reaches a pixel past both ends of the band for the
        // same reason, and the fill height of Height runs past the control and is clipped.
        using var bottom = new LinearGradientBrush(new Rectangle(0, Height / 3 - 1, Width, Height * 2 / 3 + 2), Color.FromArgb(0, Theme.Back), Color.FromArgb(235, Theme.Back), 90f);
        g.FillRectangle(bottom, 0, Height / 3, Width, Height);
    }
}

/// <summary>Theme.Card 색의 판. Glass 면 배너 위의 반투명한 어두운 상자.</summary>
internal sealed class Card : Panel
{
    private bool _glass;
    /// <summary>
    /// Glass makes the panel transparent, so base painting shows the parent's background, such as
    /// the banner image, and the translucent rounded box is then laid over it.
    /// </summary>
    public bool Glass { get => _glass; set { _glass = value; BackColor = value ? Color.Transparent : Theme.Card; } }

    public Card()
    {
        DoubleBuffered = true;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Runs first so that in glass mode the parent's pixels are already in place under the
        // translucent fill.
        base.OnPaintBackground(e);
        if (!_glass) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the one-pixel outline inside the client area; a full-size
        // path would lose its right and bottom edges.
        using var path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 8);
        // Alpha 175 darkens the banner while leaving the image faintly visible; the outline is
        // white at alpha 45.
        using var fill = new SolidBrush(Color.FromArgb(175, 9, 12, 21));
        using var line = new Pen(Color.FromArgb(45, 255, 255, 255));
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(line, path);
    }
}

/// <summary>투명한 바탕에 Painter 로 그리는 컨트롤 (로고 줄).</summary>
internal sealed class PaintBox : Control
{
    /// <summary>
    /// Called with the graphics and the client rectangle on every paint; with no painter set only
    /// the transparent background is drawn.
    /// </summary>
    public Action<Graphics, Rectangle>? Painter { get; set; }

    public PaintBox()
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        SetStyle(Selectable, false);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Painter?.Invoke(e.Graphics, ClientRectangle);
    }
}

/// <summary>오른쪽 패널 위의 닫기·최소화·설정 버튼.</summary>
internal sealed class HeaderButton : Control
{
    private bool _hover;
    /// <summary>
    /// Fill drawn behind the glyph while the mouse is over the button; it can be replaced per
    /// button.
    /// </summary>
    public Color HoverBack { get; set; } = Theme.Ghost;

    public HeaderButton(string glyph)
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        SetStyle(Selectable, false);
        BackColor = Color.Transparent;
        Text = glyph;
        Font = Theme.F(11f);
        // Fixed 36×30 size with a top offset of 12; X is left at 0.
        Bounds = new Rectangle(0, 12, 36, 30);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Only the hover state draws a background; otherwise the button is just its glyph in
        // Theme.Muted over whatever lies behind it, and the glyph turns white on hover.
        if (_hover)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 5);
            using var br = new SolidBrush(HoverBack);
            e.Graphics.FillPath(br, path);
        }
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, _hover ? Color.White : Theme.Muted,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>둥근 그라데이션 버튼 (색을 안 주면 강조색).</summary>
internal sealed class GlowButton : Control
{
    private bool _hover, _down;
    public Color ColorTop { get; set; } = Theme.Accent;
    public Color ColorBottom { get; set; } = Theme.AccentDark;
    public int Radius { get; set; } = 8;
    public bool Outline { get; set; }

    public GlowButton()
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        BackColor = Color.Transparent;
        ForeColor = Color.White;
        Font = Theme.F(10f, FontStyle.Bold);
        Size = new Size(120, 40);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving clears the pressed flag too, so dragging out with the button held shows the normal
    /// look again.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only the left button counts as a press; any other button clears the flag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
    // 비활성이 되면 마우스 떠남이 오지 않으므로 눌림·올림 상태를 여기서 지웁니다.
    protected override void OnEnabledChanged(EventArgs e) { _hover = _down = false; Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // States are checked in priority order: disabled wins over pressed, and pressed over
        // hover. Disabled blends 60% toward the card color, pressed darkens by 15% and hover
        // lightens by 12%.
        var (top, bottom) = !Enabled ? (Mix(ColorTop, Theme.Card, .6f), Mix(ColorBottom, Theme.Card, .6f))
            : _down ? (Mix(ColorTop, Color.Black, .15f), Mix(ColorBottom, Color.Black, .15f))
            : _hover ? (Mix(ColorTop, Color.White, .12f), Mix(ColorBottom, Color.White, .12f))
            : (ColorTop, ColorBottom);
        using var path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), Radius);
        // The brush rectangle starts one pixel above the control and ends at its bottom edge, so
        // the path's first row does not sit on the brush's edge.
        using (var br = new LinearGradientBrush(new Rectangle(0, -1, Width, Height + 1), top, bottom, 90f)) g.FillPath(br, path);
        // The optional outline brightens from Theme.CardLine to Theme.Muted on hover.
        if (Outline)
            using (var pen = new Pen(_hover ? Theme.Muted : Theme.CardLine)) g.DrawPath(pen, path);
        // Disabled text is drawn in Theme.Muted instead of ForeColor, and NoPrefix keeps an & in
        // the caption literal.
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : Theme.Muted,
                              TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Blends each RGB channel linearly by t in 0..1 and truncates toward zero; alpha is not
    /// carried over, so the result is always opaque. For example, R 200 toward white at t = .12
    /// gives 200 + 55 × .12 = 206.6, stored as 206.
    /// </summary>
    private static Color Mix(Color a, Color b, float t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}

/// <summary>둥근 입력 칸. 안쪽 TextBox(Box)가 실제 입력을 받고, 비어 있으면 안내 글이 보입니다.</summary>
internal sealed class TextField : Control
{
    /// <summary>
    /// Placeholder label laid over the inner box, visible only while the box is empty.
    /// </summary>
    private readonly Label _hint;
    /// <summary>
    /// Borderless, so the rounded outline painted in OnPaint is the field's only frame; the fill
    /// there reads this BackColor.
    /// </summary>
    public TextBox Box { get; } = new()
    {
        BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.F(11f),
    };

    public TextField(string placeholder, bool password, int maxLength)
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        // The wrapper itself never takes focus: clicks reach Box directly or go through the hint,
        // which forwards focus to Box.
        SetStyle(Selectable, false);
        BackColor = Color.Transparent;
        Box.UseSystemPasswordChar = password;
        Box.MaxLength = maxLength;
        // 안내 글은 커서 오른쪽에 두어, 빈 칸에 포커스가 있어도 커서가 가려지지 않습니다.
        _hint = new Label { Text = placeholder, AutoSize = true, Font = Box.Font, ForeColor = Theme.Muted,
                            BackColor = Theme.Field, Cursor = Cursors.IBeam };
        _hint.Click += (_, _) => Box.Focus();
        // Setting Text in code also raises TextChanged, so the hint hides when a value is filled
        // in programmatically; it starts out visible because Box is empty at construction.
        Box.TextChanged += (_, _) => _hint.Visible = Box.Text.Length == 0;
        // Entering or leaving the box repaints the wrapper, so the outline switches between
        // Theme.Accent and Theme.CardLine.
        Box.Enter += (_, _) => Invalidate();
        Box.Leave += (_, _) => Invalidate();
        Controls.Add(_hint);
        Controls.Add(Box);
    }

    /// <summary>
    /// Text reads and writes the inner box, so callers and the hint logic see a single value.
    /// </summary>
    public override string Text { get => Box.Text; set => Box.Text = value; }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Box keeps its own height and is centered vertically with 14 px margins at both sides;
        // for Height 40 and a 19 px box it sits at y = 10. The hint follows, 3 px right of the
        // box's left edge and centered on it.
        Box.SetBounds(14, (Height - Box.Height) / 2, Width - 28, Box.Height);
        _hint.Location = new Point(Box.Left + 3, Box.Top + (Box.Height - _hint.Height) / 2);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        // The hint and the box take the same color, so the placeholder never shows as a
        // differently colored patch; the outline fill in OnPaint reads Box.BackColor as well.
        Box.BackColor = _hint.BackColor = Enabled ? Theme.Field : Theme.Card;
        Box.ForeColor = Enabled ? Theme.Text : Theme.Muted;
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Round(new RectangleF(0, 0, Width - 1, Height - 1), 6);
        using var br = new SolidBrush(Box.BackColor);
        // Box.Focused is read at paint time, which is why Enter and Leave trigger a repaint.
        using var pen = new Pen(Box.Focused ? Theme.Accent : Theme.CardLine);
        e.Graphics.FillPath(br, path);
        e.Graphics.DrawPath(pen, path);
    }
}

/// <summary>강조색의 누를 수 있는 글 (회원가입, 전체 보기).</summary>
internal sealed class LinkText : Label
{
    public LinkText(string text, float size)
    {
        Text = text;
        AutoSize = true;
        Font = Theme.F(size);
        ForeColor = Theme.Accent;
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
    }

    // 기본 비활성 글씨(음각)는 어두운 바탕에서 오히려 밝게 보이므로 흐린 색으로 직접 그립니다.
    protected override void OnPaint(PaintEventArgs e) =>
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? ForeColor : Theme.Muted, TextFormatFlags.NoPrefix);
}

/// <summary>상태 줄 아래의 얇은 진행 막대. Value 가 null 이면 아무것도 그리지 않습니다.</summary>
internal sealed class SlimProgress : Control
{
    /// <summary>
    /// Animation clock for the busy sweep: each 30 ms tick advances the band by 8 px, and Busy
    /// simply turns the timer on or off.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private double? _value;
    private int _phase;

    public double? Value { get => _value; set { _value = value; Invalidate(); } }
    /// <summary>
    /// Busy only runs the sweep, and the sweep is painted only while Value is non-null, because
    /// OnPaint returns early otherwise.
    /// </summary>
    public bool Busy { get => _timer.Enabled; set { _timer.Enabled = value; Invalidate(); } }

    public SlimProgress()
    {
        SetStyle(SupportsTransparentBackColor | OptimizedDoubleBuffer | AllPaintingInWmPaint | UserPaint, true);
        SetStyle(Selectable, false);
        BackColor = Color.Transparent;
        // The phase wraps at Width + 160, so the 160 px band travels from fully left of the bar
        // until it is past the right end, then starts over.
        _timer.Tick += (_, _) => { _phase = (_phase + 8) % (Width + 160); Invalidate(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A null Value hides the bar completely, track included.
        if (_value is not { } v) return;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height gives pill-shaped ends.
        var r = Height / 2f;
        using var track = Theme.Round(new RectangleF(0, 0, Width, Height), r);
        using (var br = new SolidBrush(Color.FromArgb(50, 255, 255, 255))) g.FillPath(br, track);
        // Value is clamped to 0..1 before scaling, so out-of-range values draw an empty or a full
        // bar.
        var w = (float)(Width * Math.Max(0, Math.Min(1, v)));
        // The fill is skipped until it is at least as wide as the bar is tall, because a rounded
        // path narrower than its two end caps cannot form. With Width 300 and Height 4, values
        // below about .0134 show only the track.
        if (w >= Height)
            using (var fill = Theme.Round(new RectangleF(0, 0, w, Height), r))
            using (var br = new LinearGradientBrush(new RectangleF(0, 0, w + 1, Height), Theme.AccentDark, Theme.Accent, 0f))
                g.FillPath(br, fill);
        if (!Busy) return;
        // 일하는 중: 밝은 띠가 막대를 따라 지나갑니다.
        g.SetClip(track);
        // The band spans _phase - 160 to _phase and is clipped to the track above, so it never
        // spills past the rounded ends.
        var band = new RectangleF(_phase - 160, 0, 160, Height);
        using var glow = new LinearGradientBrush(band, Color.FromArgb(0, Color.White), Color.FromArgb(150, Color.White), 0f);
        // The bell shape puts the brightest point in the band's middle and fades both edges to
        // transparent.
        glow.SetSigmaBellShape(.5f);
        g.FillRectangle(glow, band);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is owned by the control and is disposed with it.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
