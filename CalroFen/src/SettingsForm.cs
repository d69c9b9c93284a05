/*
 * Modal dialog that edits the game folder and screen mode on its own controls and copies them into
 * the shared Settings only when 확인 or 복구 is pressed. 복구 also sets RepairRequested and then applies
 * the edits just as 확인 does, while 취소 and closing leave Settings untouched. As the folder text
 * changes, a temporary Settings resolves it and the label below shows which folder would be used.
 */
namespace CalroFen;

/// <summary>⚙ 설정: 게임 폴더와 화면 모드. 확인·복구만 Settings 를 바꾸고, 저장은 MainForm 이 함.</summary>
internal sealed class SettingsForm : Form
{
    private readonly Settings _s;
    private readonly TextBox _dir;
    private readonly Label _found = new() { AutoSize = false, AutoEllipsis = true, Bounds = new(24, 80, 412, 20), ForeColor = Theme.Muted, Font = Theme.F(8.5f) };
    // Index = (int)ScreenMode
    private readonly RadioButton[] _modes;

    public bool RepairRequested { get; private set; }

    public SettingsForm(Settings s)
    {
        _s = s;
        Text = "설정";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Font = Theme.F(9.5f);
        ClientSize = new Size(460, 250);

        _dir = new TextBox
        {
            Text = s.GameDir, Bounds = new(24, 46, 300, 26), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Field, ForeColor = Theme.Text,
        };
        // A typed or chosen folder shows right away what the launcher would find with it.
        _dir.TextChanged += (_, _) => ShowFound();
        // The handler is attached after Text was set in the initializer, so this call fills the
        // label for the starting folder.
        ShowFound();
        var browse = RankingForm.Button("찾아보기…", 332, 42, 104);
        browse.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "KeroroFighter.exe 가 있는 게임 폴더를 고르세요", SelectedPath = _dir.Text };
            if (dlg.ShowDialog(this) == DialogResult.OK) _dir.Text = dlg.SelectedPath;
        };

        // The labels must stay in ScreenMode order, because the array index is cast to and from
        // the enum; they sit 130 px apart on one row.
        _modes = new[] { "창 모드", "테두리 없는 창", "전체 화면" }.Select((t, i) => new RadioButton
        {
            Text = t, AutoSize = true, Location = new(24 + i * 130, 140), FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Card, ForeColor = Theme.Text, Cursor = Cursors.Hand,
        }).ToArray();
        // s.Screen must be a valid index here; its button starts out checked, so one mode is
        // selected from the beginning.
        _modes[(int)s.Screen].Checked = true;

        var line = new Panel { Bounds = new(24, 184, 412, 1), BackColor = Theme.CardLine };
        var repair = RankingForm.Button("복구", 24, 200, 96);
        repair.Click += (_, _) => { RepairRequested = true; Apply(); };
        var cancel = RankingForm.Button("취소", 248, 200, 92);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var ok = RankingForm.Button("확인", 344, 200, 92, primary: true);
        ok.Click += (_, _) => Apply();

        Controls.AddRange(new Control[] { Head("게임 폴더", 22), _dir, browse, _found, Head("화면 모드", 114) });
        Controls.AddRange(_modes);
        Controls.AddRange(new Control[] { line, repair, cancel, ok });
    }

    private void ShowFound()
    {
        // Trimmed the same way as in Apply, so the preview matches what would be saved.
        var d = new Settings { GameDir = _dir.Text.Trim() }.ResolveGameDir();
        _found.Text = d.Length > 0 ? "찾은 게임 폴더: " + d : "찾은 게임 폴더: 찾지 못함";
    }

    /// <summary>Only here are the edits written into Settings, so 취소 or ✕ leaves it as it was.</summary>
    private void Apply()
    {
        _s.GameDir = _dir.Text.Trim();
        // FindIndex turns the checked button back into its ScreenMode value.
        _s.Screen = (ScreenMode)Array.FindIndex(_modes, r => r.Checked);
        DialogResult = DialogResult.OK;
    }

    private static Label Head(string t, int y) =>
        new() { Text = t, AutoSize = true, Location = new(22, y), ForeColor = Theme.Muted, Font = Theme.F(9f, FontStyle.Bold) };
}
