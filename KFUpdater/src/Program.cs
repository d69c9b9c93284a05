/*
 * Applies a staged update. It parses paired flags, waits for the given process to exit, copies
 * every file under the source tree into the target tree with retries, then starts an executable in
 * the target with the collected arguments. It exits with 2 for missing directories, 1 when any
 * file stayed locked or the restart failed, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace KFUpdater;

/// <summary>
/// Launcher update applier. The running launcher can't overwrite its own .exe,
/// so it stages the new version and runs this tool, which waits for the
/// launcher to exit, copies the staged files over the game directory and
/// starts the launcher again with the original arguments.
///
/// Usage:
///   OriginUpdater --pid 1234 --from D:\...\update --to D:\...\launcher \
///                 [--run OriginLauncher.exe] [--arg value ...]
/// </summary>
internal static class Program
{
    /// <summary>
    /// Stays empty until Main points it at updater.log in the target folder, so Log calls before
    /// that write nothing.
    /// </summary>
    private static string _log = "";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// Appends a timestamped line, and any write failure is swallowed so logging can never stop the
    /// update.
    /// </summary>
    private static void Log(string s)
    {
        try
        {
            if (_log.Length > 0)
                File.AppendAllText(_log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {s}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private static int Main(string[] args)
    {
        var pid = 0;
        var from = "";
        var to = "";
        var run = "";
        var launchArgs = new List<string>();
        // Reads arguments as flag/value pairs: an unknown flag is skipped together with its value,
        // and a trailing flag with no value is ignored. For example, "--arg -x --arg 5" adds two
        // launch arguments in that order.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--pid":
                    // A non-numeric value leaves pid at 0, which skips the wait below.
                    int.TryParse(args[i + 1], out pid);
                    break;
                case "--from":
                    from = args[i + 1];
                    break;
                case "--to":
                    to = args[i + 1];
                    break;
                case "--run":
                    run = args[i + 1];
                    break;
                case "--arg":
                    launchArgs.Add(args[i + 1]);
                    break;
            }
        }

        // Without two existing directories, it shows an information box (0x40) pointing the user
        // to the launcher and exits with 2.
        if (from.Length == 0 || to.Length == 0 || !Directory.Exists(from) || !Directory.Exists(to))
        {
            MessageBoxW(IntPtr.Zero, "OriginLauncher 가 실행하는 업데이트 도구입니다.\n" +
                                   "런처(OriginLauncher.exe)를 실행해 주세요.",
                "케로로 파이터 업데이트", 0x40);
            return 2;
        }

        _log = Path.Combine(to, "updater.log");
        Log($"start: pid {pid}, {from} -> {to}");

        // Wait for the launcher to let the files go.
        if (pid > 0)
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, for example
                // because it already exited, and the empty catch treats that as finished waiting.
                using var p = Process.GetProcessById(pid);
                if (!p.WaitForExit(30000))
                    Log("launcher still running after 30 s – trying anyway");
            }
            catch (ArgumentException)
            {
            }

        var src = Path.GetFullPath(from);
        var dst = Path.GetFullPath(to);
        var locked = new List<string>();
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, file);
            var target = Path.GetFullPath(Path.Combine(dst, rel)); // checked below
            // Skips any target that resolves outside the destination folder. The appended
            // separator stops a sibling folder such as "launcher2" from passing as "launcher".
            if (!target.StartsWith(dst.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Log("skip " + rel);
                continue;
            }

            var done = false;
            // Each file gets up to 40 tries spaced 250 ms apart, about 10 seconds in all, and only
            // the final failure's message is logged.
            for (var attempt = 0; attempt < 40 && !done; attempt++)
                try
                {
                    // Recreates missing subfolders so nested staged files keep their relative
                    // paths.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, true);
                    done = true;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    if (attempt == 39) Log(rel + ": " + e.Message);
                    Thread.Sleep(250);
                }

            if (done)
                Log("updated " + rel);
            else
                locked.Add(rel);
        }

        // Deletes the staging folder only when every file copied. Otherwise the staged files stay
        // in place and a warning box (0x30) lists the locked paths.
        if (locked.Count == 0)
            try
            {
                Directory.Delete(src, true);
            }
            catch (Exception e)
            {
                Log("staging not removed: " + e.Message);
            }
        else
            MessageBoxW(IntPtr.Zero, "런처 파일을 바꾸지 못했습니다:\n" + string.Join("\n", locked) +
                                   "\n\n다른 프로그램이 파일을 쓰고 있지 않은지 확인한 뒤 런처를 다시 실행해 주세요.",
                "케로로 파이터 업데이트", 0x30);

        // Start the (new) launcher again.
        var exe = Path.Combine(dst, string.IsNullOrWhiteSpace(run) ? "OriginLauncher.exe" : run);
        try
        {
            // An empty --run falls back to the default executable name. With UseShellExecute off,
            // ArgumentList passes each --arg value as its own argument.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = dst };
            foreach (var a in launchArgs) psi.ArgumentList.Add(a);
            Process.Start(psi);
            Log("restarted " + exe + " " + string.Join(' ', launchArgs));
        }
        catch (Exception e)
        {
            Log("restart failed: " + e.Message);
            MessageBoxW(IntPtr.Zero, "런처를 다시 시작하지 못했습니다.\n" + exe + "\n" + e.Message, "케로로 파이터 업데이트",
                0x10);
            return 1;
        }

        // The launcher is restarted even when files stayed locked, but that case still returns 1.
        return locked.Count == 0 ? 0 : 1;
    }
}
