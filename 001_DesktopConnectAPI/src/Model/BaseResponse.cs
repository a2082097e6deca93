/*
 * Error code and message fields that every response type here inherits.
 */
namespace DesktopConnect.API.Model
{
    public class BaseResponse
    {
        public int errCode { get; set; }
        public string errMsg { get; set; }
    }
}
