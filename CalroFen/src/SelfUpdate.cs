using System.Diagnostics;
using System.IO;

namespace CalroFen;

/// <summary>
/// 실행 중인 런처는 자기 exe 를 덮어쓸 수 없으므로 새 파일을 StagingDir 에 받아 두고
/// OriginUpdater 가 런처 종료 후 옮긴 뒤 다시 실행합니다.
/// </summary>
internal static class SelfUpdate
{
    public static string StagingDir => Path.Combine(AppContext.BaseDirectory, "update");

    public static bool Start(string exe, IEnumerable<string> restartArgs, Action<string>? log)
    {
        try
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "OriginUpdater.exe"))
                { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
            foreach (var a in new[] { "--pid", Process.GetCurrentProcess().Id.ToString(), "--from", StagingDir,
                                      "--to", AppContext.BaseDirectory, "--run", exe })
                psi.ArgumentList.Add(a);
            // The launcher comes back with its own arguments (--server= etc.) plus restartArgs.
            foreach (var a in Environment.GetCommandLineArgs().Skip(1).Concat(restartArgs))
            {
                psi.ArgumentList.Add("--arg");
                psi.ArgumentList.Add(a);
            }
            using var p = Process.Start(psi);
            log?.Invoke($"업데이트 도구 실행: {psi.FileName} {psi.Arguments}");
            return p is not null;
        }
        catch (Exception e)
        {
            log?.Invoke($"업데이트 도구를 실행하지 못했습니다: {e.Message}");
            return false;
        }
    }
}
