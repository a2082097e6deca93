/*
 * Stand-in for the desktop app (DesktopConnect.exe), which is not part of this code: it only
 * prints that it started and from which folder, so that the updater's restart can be seen.
 */
using System;

namespace DesktopConnect
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("DesktopConnect started from " + Environment.CurrentDirectory);
        }
    }
}
