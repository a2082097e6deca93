/*
 * Holds only a parameterless constructor; the class is internal to this assembly.
 */
using DesktopConnect.API.Exceptions;
using System.Net.Http;

namespace DesktopConnect.API
{
    class Post
    {
        public Post()
        { }
    }
}
