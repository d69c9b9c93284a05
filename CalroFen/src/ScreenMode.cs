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
