/*
 * Models a single notification and a list type that a JSON array of notifications deserializes
 * into directly.
 */
using System.Collections.Generic;

namespace DesktopConnect.API.Model
{
    public class NotificationResponse : List<Notification>
    {
    }

    public class Notification : BaseResponse {
        public long id { get; set; }
        public UserResponse byWho { get; set; }
        public string sentDate { get; set; }
        public bool read { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Stays null when the JSON has no targetId.
        /// </summary>
        public long? targetId { get; set; }
        public string targetType { get; set; }
    }
}
