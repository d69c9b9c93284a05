// Stand-in for the game client, not the real one: built as KeroroFighter.exe, it only shows what
// the launcher handed it (-ip= -hwnd= -screen= -cash= and __COMPAT_LAYER) and ends when closed.
namespace GameClient;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var lines = args.Concat(new[] { "", "__COMPAT_LAYER=" + Environment.GetEnvironmentVariable("__COMPAT_LAYER") });
        var text = new Label { Dock = DockStyle.Fill, Padding = new Padding(8), Text = string.Join(Environment.NewLine, lines) };
        var form = new Form { Text = "KeroroFighter (stand-in)", ClientSize = new Size(560, 200) };
        form.Controls.Add(text);
        Application.Run(form);
    }
}
