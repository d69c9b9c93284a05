/*
 * Holds the fixed game server host, its API port and compatibility-layer names.
 */
namespace CalroFen;

/// <summary>서버 정보</summary>
static class ServerInfo
{
    public const string Host = "203.0.113.10";
    public const int ApiPort = 18680;
    public const string CompatLayer = "RunAsInvoker FaultTolerantHeap";
}
