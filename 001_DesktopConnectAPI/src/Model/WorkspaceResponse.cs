/*
 * Describes a workspace: its id, name, permission string and whether it is a company workspace.
 */
namespace DesktopConnect.API.Model
{
    public class WorkspaceResponse : BaseResponse
    {
        public long id { get; set; }
        public string name { get; set; }
        public string permission { get; set; }
        public bool companyWorkspace { get; set; }
    }
}
