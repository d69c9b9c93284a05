using System.IO;

namespace CalroFen;

/// <summary>
/// 업데이트 절차 - 시작 시 1회 실행자(MainForm)와 설정 창 "복구" 버튼이 함께 사용.
/// 흐름: 매니페스트 가져오기 → 런처 자기갱신(구버전이면 받고 즉시 재시작) → 게임 파일 갱신 → 옛 파일 정리.
/// </summary>
static class UpdateRunner
{
    public enum Result { NoServer, UpToDate, Updated, Restarting }

    /// <summary>
    /// alreadyRestarted: 이번 실행이 이미 자기갱신 재시작으로 뛴 두 번째 실행이면 true(무한 재시작 방지).
    /// restartArgs: 자기갱신 스크립트가 다시 실행할 인자(예: --updated).
    /// </summary>
    public static async Task<(Result result, UpdateManifest? manifest)> RunAsync(Settings s, bool fullCheck,
        bool alreadyRestarted, IEnumerable<string> restartArgs, Action<UpdateProgress>? progress, Action<string>? log,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(s.UpdateUrl))
            return (Result.NoServer, null);

        using var up = new UpdateService(s.UpdateUrl);
        if (progress != null) up.Progress += progress;
        if (log != null) up.Log += log;

        progress?.Invoke(new UpdateProgress("업데이트 확인 중…"));
        UpdateManifest m = await up.GetManifestAsync(ct);

        // 1) 런처 자기갱신 - 바뀐 파일이 있으면 받아 잠금 해제 후 재시작
        var launcherFiles = UpdateService.OutdatedLauncherFiles(m, AppContext.BaseDirectory);
        if (launcherFiles.Count > 0)
        {
            // In the run after a self-update restart, a mismatch is only logged so a persistently
            // differing file cannot loop restarts.
            if (alreadyRestarted)
            {
                log?.Invoke($"런처 파일 {launcherFiles.Count}개가 여전히 서버와 다릅니다 – 이번에는 건너뜁니다");
            }
            else
            {
                // Clear old staging first so leftovers from an interrupted earlier download are
                // not applied with the new files.
                if (Directory.Exists(SelfUpdate.StagingDir))
                    Directory.Delete(SelfUpdate.StagingDir, recursive: true);
                await up.DownloadAsync(launcherFiles, "launcher", SelfUpdate.StagingDir, "런처 업데이트", ct);
                // If the restart fails to start, execution falls through and game files still
                // update.
                if (SelfUpdate.Start(m.Launcher.Exe, restartArgs, log))
                    return (Result.Restarting, m);   // 호출부는 곧바로 종료해야 함
            }
        }

        // 2) 게임 파일 갱신
        string gameDir = s.UpdateTargetDir();
        var clientFiles = await up.OutdatedClientFilesAsync(m, gameDir, fullCheck, ct);
        // Deletes run before the up-to-date return, so stale files go even when nothing downloads.
        up.ApplyDeletes(m, gameDir);

        if (clientFiles.Count == 0)
        {
            progress?.Invoke(new UpdateProgress($"최신 버전입니다 ({m.Version})", 1));
            return (Result.UpToDate, m);
        }

        // Sizes are bytes; 3,145,728 bytes shows as 3.0 MB.
        log?.Invoke($"업데이트할 파일 {clientFiles.Count}개 ({clientFiles.Sum(f => f.Size) / 1048576.0:0.0} MB)");
        await up.DownloadAsync(clientFiles, "files", gameDir, "다운로드", ct);
        progress?.Invoke(new UpdateProgress($"업데이트 완료 ({m.Version})", 1));
        return (Result.Updated, m);
    }
}
