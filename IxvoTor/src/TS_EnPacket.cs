/*
 * Keeps a private per-PID table sized for every 13-bit PID.
 */
namespace IxvoTor
{
    /// <summary>
    /// TSパケットにエンコードをするクラスです。
    /// </summary>
    public class TS_EnPacket
    {
        TS_PID_INFO[] m_pid_table = new TS_PID_INFO[8192];
    }
}
