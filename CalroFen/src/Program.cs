namespace CalroFen;

/// <summary>
/// 실행 인자: --server=HOST:PORT, --id=ID --pw=PW (자동 로그인), --updated (자기갱신 뒤 재시작),
/// --noupdate, --tab=1|2, --ranking.
/// </summary>
internal static class Program
{
    public static bool NoUpdate { get; set; }
    public static int StartTab { get; set; }
    public static bool OpenRanking { get; set; }

    [STAThread]
    private static void Main(string[] args)
    {
        string? server = null, id = null, pw = null;
        var updated = false;
        foreach (var a in args)
        {
            var v = a.Substring(a.IndexOf('=') + 1);
            if (a.StartsWith("--server=")) server = v;
            else if (a.StartsWith("--id=")) id = v;
            else if (a.StartsWith("--pw=")) pw = v;
            else if (a.StartsWith("--tab=")) StartTab = int.TryParse(v, out var t) ? t : 0;
            else if (a == "--updated") updated = true;
            else if (a == "--noupdate") NoUpdate = true;
            else if (a == "--ranking") OpenRanking = true;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(server, id, pw, updated));
    }
}
