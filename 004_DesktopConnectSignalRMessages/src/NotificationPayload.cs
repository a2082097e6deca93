/*
 * Reports a success flag and a message to a user.
 */
namespace DesktopConnect.SignalR.Messages
{
    public class NotificationPayload
    {
        public long UserId { get; set; }
        /// <summary>
        /// Nullable, so the notification id can be absent.
        /// </summary>
        public long? NotificationId { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
