/*
 * Starts OriginUpdater.exe under mono as a child process, as the launcher does. The tests pass
 * --from for a staged folder, --to for the target folder, --run for the program to restart and
 * repeated --arg values. They then check the exit code (0 applied, 1 restart failed, 2 bad start),
 * the stderr text and updater.log in the target folder.
 */
using System.Diagnostics;

namespace CalroFen.Tests;

/// <summary>OriginUpdater run as the launcher runs it: a process under mono.</summary>
public class UpdaterTests
{
    private static (int code, string err) Run(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "OriginUpdater.exe");
        // Each argument is wrapped in double quotes so temporary paths stay single arguments.
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => $"\"{a}\"")))
            { UseShellExecute = false, RedirectStandardError = true };
        // The child's shared-library search path is set to the stubs/user32 folder under
        // StubServer.Root.
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(StubServer.Root, "stubs/user32");
        using var p = Process.Start(psi)!;
        // Reading stderr to the end before WaitForExit keeps the child from blocking on a full
        // pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err);
    }

    [Fact]
    public void AppliesStagedTreeAfterLauncherExitsAndRestartsIt()
    {
        string from = Temp.Dir(), to = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(from, "sub"));
        File.WriteAllText(Path.Combine(from, "sub", "a.dll"), "new");
        // b.txt exists only in the target and must survive, because the staged tree is laid over
        // the target rather than replacing it.
        File.WriteAllText(Path.Combine(to, "b.txt"), "kept");
        // 재시작되는 "런처": 받은 인자를 남기는 스크립트
        Temp.Script(to, "run.sh", "echo \"$@\" > \"$(dirname \"$0\")/args.txt\"");
        // Mono can't wait for a process that isn't its child, so the --pid wait is Windows' alone.
        var (code, _) = Run("--from", from, "--to", to, "--run", "run.sh",
                            "--arg", "--server=127.0.0.1:1", "--arg", "--updated");

        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "sub", "a.dll")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(to, "b.txt")));
        Assert.False(Directory.Exists(from));
        // The restarted script runs on its own, so this waits for args.txt up to 50 × 100 ms,
        // about five seconds.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(to, "args.txt")); i++) Thread.Sleep(100);
        // Both --arg values reach the restarted program in the order given.
        Assert.Equal("--server=127.0.0.1:1 --updated", File.ReadAllText(Path.Combine(to, "args.txt")).Trim());
        Assert.Contains("updated sub", File.ReadAllText(Path.Combine(to, "updater.log")));
    }

    [Fact]
    public void FailedRestartExitsWithOne()
    {
        string from = Temp.Dir(), to = Temp.Dir();
        File.WriteAllText(Path.Combine(from, "a.dll"), "new");
        // missing.exe does not exist in the target, so the restart fails after the files are
        // applied.
        var (code, err) = Run("--from", from, "--to", to, "--run", "missing.exe");
        Assert.Equal(1, code);
        Assert.Contains("런처를 다시 시작하지 못했습니다", err);
        Assert.Contains("restart failed", File.ReadAllText(Path.Combine(to, "updater.log")));
    }

    [Fact]
    public void StartedByHandOrWithMissingFolderSaysSoAndExitsTwo()
    {
        // Starting with no arguments, or with a --from folder that does not exist, exits with code
        // 2.
        Assert.Equal(2, Run().code);
        var (code, err) = Run("--from", Path.Combine(Temp.Dir(), "none"), "--to", Temp.Dir());
        Assert.Equal(2, code);
        Assert.Contains("런처(OriginLauncher.exe)를 실행해 주세요", err);
    }
}
