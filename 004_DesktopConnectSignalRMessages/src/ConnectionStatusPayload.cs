/*
 * Holds one settable flag saying whether a connection is up.
 */
namespace DesktopConnect.SignalR.Messages
{
    public class ConnectionStatusPayload
    {
        public bool IsConnected { get; set; }
    }
}
