/*
 * Checks GameLauncher's process start on Linux through /proc, client lookup in a game folder and
 * localhost resolution. Also checks that SettingsForm changes Settings only through 확인.
 */
using System.Diagnostics;

namespace CalroFen.Tests;

public sealed class GameTests
{
    [Fact]
    public async Task StartsTheStandInClientFromItsFolderWithTheArguments()
    {
        var dir = Temp.Dir();
        Temp.Copy(Path.Combine(StubServer.Root, "stubs/GameClient/bin/Debug/net48"), dir);
        var launcher = new GameLauncher
        {
            CompatLayer = "RunAsInvoker", CashUrl = "http://127.0.0.1:1/cash?id=kero", Screen = ScreenMode.Borderless,
        };
        var log = new List<string>();
        launcher.Log += log.Add;
        // The handle 4660 and the Borderless screen mode show up below as -hwnd=4660 and
        // -screen=1.
        using var p = await launcher.StartAsync(GameLauncher.FindClientExe(dir)!, (IntPtr)4660, "127.0.0.1", CancellationToken.None);
        try
        {
            Assert.Equal(new[] { "-ip=127.0.0.1", "-hwnd=4660", "-screen=1", "-cash=http://127.0.0.1:1/cash?id=kero" },
                         Temp.ClientArgs(p.Id));
            // The compat layer reaches the child as the __COMPAT_LAYER environment variable, read
            // from its NUL-separated environ file.
            Assert.Contains("__COMPAT_LAYER=RunAsInvoker", File.ReadAllText($"/proc/{p.Id}/environ").Split('\0'));
            using var cwd = Process.Start(new ProcessStartInfo("readlink", $"/proc/{p.Id}/cwd") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // The working directory, read through readlink on /proc, must be the game folder
            // itself.
            Assert.Equal(dir, cwd.StandardOutput.ReadToEnd().Trim());
            // WaitForExit returning false after a second means the process is still running; the
            // finally block kills it either way.
            Assert.False(p.WaitForExit(1000), "the stand-in client should keep its window open");
            Assert.Equal("게임 실행: KeroroFighter.exe", Assert.Single(log));
        }
        finally { p.Kill(); }
    }

    [Fact]
    public void SavedGameDirCountsOnlyWhenItHoldsTheClient()
    {
        var dir = Temp.Dir();
        // The folder counts only once KeroroFighter.exe exists there; the file's contents do not
        // matter.
        Assert.Null(GameLauncher.FindClientExe(dir));
        Assert.Equal("", new Settings { GameDir = dir }.ResolveGameDir());
        File.WriteAllText(Path.Combine(dir, "KeroroFighter.exe"), "client");
        Assert.Equal(Path.Combine(dir, "KeroroFighter.exe"), GameLauncher.FindClientExe(dir));
        Assert.Equal(dir, new Settings { GameDir = dir }.ResolveGameDir());
    }

    [Fact]
    public async Task LocalhostResolvesToIPv4() =>
        Assert.Equal("127.0.0.1", await GameLauncher.ResolveIPv4Async("localhost"));

    [Fact]
    public void SettingsDialogWritesOnlyOnOk() => Ui.Run(() =>
    {
        var s = new Settings { GameDir = "/old", Screen = ScreenMode.Windowed };
        // Both rounds share one Settings. 취소 must leave /old and Windowed, which is also why the
        // second round can still find the text box by /old before 확인 writes /new and Fullscreen.
        foreach (var (button, dir, screen) in new[] { ("취소", "/old", ScreenMode.Windowed), ("확인", "/new", ScreenMode.Fullscreen) })
        {
            using var f = new SettingsForm(s);
            f.Show();
            Ui.Find(f, "/old").Text = "/new";
            ((RadioButton)Ui.Find(f, "전체 화면")).Checked = true;
            Ui.Click(Ui.Find(f, button));
            Assert.Equal((dir, screen), (s.GameDir, s.Screen));
            Assert.False(f.RepairRequested);
        }
    });
}
