/*
 * Holds the version string and url from the version check, with the string also parsed into a
 * System.Version.
 */
using System;
using System.Linq;

namespace DesktopConnect.API.Model
{
    public class VersionResponse : BaseResponse
    {
        public string version { get; set; }
        public string url { get; set; }
        public Version Version
        {
            get
            {
                if (!string.IsNullOrEmpty(version))
                {
                    // System.Version needs at least two parts, so "5" is rewritten in the field
                    // itself as "5.0" before parsing.
                    if (!version.Contains("."))
                    {
                        version += ".0";
                    }
                    return new Version(version);
                }
                // An empty or missing version gives 0.0.
                return new Version();
            }
        }
    }
}
