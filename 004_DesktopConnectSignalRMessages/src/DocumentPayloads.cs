/*
 * Pairs a user id with a document id, once for uploads and once for downloads.
 */
namespace DesktopConnect.SignalR.Messages
{
    public class DocumentUploadPayload
    {
        public long UserId { get; set; }
        public long DocumentId { get; set; }
    }

    public class DocumentDownloadPayload
    {
        public long UserId { get; set; }
        public long DocumentId { get; set; }
        /// <summary>
        /// By default a download is not read-only and has no connection id.
        /// </summary>
        public bool ReadOnly { get; set; } = false;
        public string ConnectionId { get; set; } = null;
    }
}
