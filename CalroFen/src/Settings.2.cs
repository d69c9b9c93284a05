using System.Text.Json;

namespace CalroFen;

/// <summary>
/// 화면 모드.
/// 창모드(0) / 테두리 없는 창모드(1) / 전체화면(2).
/// </summary>
enum ScreenMode
{
    /// <summary>
    /// Explicit numbers keep each mode's value fixed if members are reordered.
    /// </summary>
    Windowed = 0,
    Borderless = 1,
    Fullscreen = 2
}

/// <summary>서버 정보</summary>
static class ServerInfo
{
    public const string Host = "203.0.113.10";
    public const int ApiPort = 18680;
    public const string CompatLayer = "RunAsInvoker FaultTolerantHeap";
}
