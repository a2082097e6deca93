/*
 * Describes one file as the service returns it: title, last editor and date, workspace, labels,
 * likes, inline flag and version number.
 */
using System.Collections.Generic;

namespace DesktopConnect.API.Model
{
    public class FileResponse : BaseResponse
    {
        public long id { get; set; }
        public string title { get; set; }
        public UserResponse updatedBy { get; set; }
        /// <summary>
        /// Kept as the raw JSON string; no date parsing happens here.
        /// </summary>
        public string updateDate { get; set; }
        public WorkspaceResponse workspace { get; set; }
        public List<LabelResponse> labels { get; set; }
        public List<UserResponse> likes { get; set; }
        public bool inline { get; set; }
        public long version { get; set; }

    }
}
