using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace CalroFen;

/// <summary>게임 클라이언트 찾기·실행, 그리고 실행된 게임 창에 인증 코드 넘기기.</summary>
internal sealed class GameLauncher
{
    private const string ClientName = "KeroroFighter";
    private const int WmCopyData = 0x004A;
    private const int AuthCodeData = 1;   // COPYDATASTRUCT.dwData: 이 메시지가 인증 코드임을 표시

    public string CompatLayer { get; set; } = "";
    public bool Verbose { get; set; }
    public string CashUrl { get; set; } = "";
    public ScreenMode Screen { get; set; } = ScreenMode.Windowed;
    public event Action<string>? Log;

    /// <summary>dir 안의 KeroroFighter.exe 전체 경로, 없으면 null.</summary>
    public static string? FindClientExe(string dir)
    {
        var exe = Path.GetFullPath(Path.Combine(dir, ClientName + ".exe"));
        return File.Exists(exe) ? exe : null;
    }

    /// <summary>
    /// Windows only in effect: under Mono a managed client runs as "mono-sgen", so MainForm also
    /// checks the process it started itself.
    /// </summary>
    public static bool IsGameRunning()
    {
        var ps = Process.GetProcessesByName(ClientName);
        foreach (var p in ps) p.Dispose();
        return ps.Length > 0;
    }

    /// <summary>The client only takes an IPv4 address. Dns returns an address literal as it is, without a lookup.</summary>
    public static async Task<string> ResolveIPv4Async(string host)
    {
        var all = await Dns.GetHostAddressesAsync(host);
        return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString()
               ?? throw new InvalidOperationException($"{host} 의 IPv4 주소를 찾을 수 없습니다");
    }

    public Task<Process> StartAsync(string exe, IntPtr launcherHandle, string ip, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // 인자 형식: -ip=주소 -hwnd=런처 창 핸들(10진수) -screen=ScreenMode 숫자 -cash="캐시샵 주소"
        var args = $"-ip={ip} -hwnd={launcherHandle.ToInt64()} -screen={(int)Screen} -cash=\"{CashUrl}\"";
        var psi = new ProcessStartInfo(exe, args)
        {
            // The client loads its data files relative to the current folder.
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        if (CompatLayer.Length > 0) psi.EnvironmentVariables["__COMPAT_LAYER"] = CompatLayer;
        Log?.Invoke(Verbose ? $"게임 실행: \"{exe}\" {args}" : $"게임 실행: {Path.GetFileName(exe)}");
        var p = Process.Start(psi) ?? throw new InvalidOperationException("게임을 실행하지 못했습니다");
        return Task.FromResult(p);
    }

    /// <summary>
    /// Answers the game's code request (MainForm.WndProc) with WM_COPYDATA: the token as
    /// null-terminated UTF-8, wParam = the launcher window. False when the game window is gone.
    /// </summary>
    public static bool SendAuthCode(IntPtr gameWindow, IntPtr launcherWindow, string token)
    {
        if (!IsWindow(gameWindow)) return false;
        var bytes = Encoding.UTF8.GetBytes(token + "\0");
        var mem = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, mem, bytes.Length);
            var cds = new CopyDataStruct { dwData = (IntPtr)AuthCodeData, cbData = bytes.Length, lpData = mem };
            // SendMessage waits until the game has handled it, so the buffer can be freed afterwards.
            SendMessage(gameWindow, WmCopyData, launcherWindow, ref cds);
            return true;
        }
        finally { Marshal.FreeHGlobal(mem); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CopyDataStruct
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam);
}
