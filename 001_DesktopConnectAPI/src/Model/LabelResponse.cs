/*
 * A label on a file, with its id, name and color.
 */
namespace DesktopConnect.API.Model
{
    public class LabelResponse
    {
        public long id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
    }
}
