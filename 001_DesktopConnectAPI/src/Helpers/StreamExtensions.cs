/*
 * Copies one stream into another in fixed-size chunks, reporting the running byte total after each
 * chunk and honoring cancellation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopConnect.API.Helpers
{
    public static class StreamExtensions
    {
        /// <summary>
        /// An instance method wins over an extension, so a call with no progress argument binds to
        /// Stream's own CopyToAsync rather than this one.
        /// </summary>
        public static async System.Threading.Tasks.Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (!source.CanRead)
                throw new ArgumentException("Has to be readable", "source");
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (!destination.CanWrite)
                throw new ArgumentException("Has to be writable", "destination");
            if (bufferSize < 0)
                throw new ArgumentOutOfRangeException("bufferSize");

            // A bufferSize of 0 passes the check, but every read then asks for zero bytes, gets 0
            // back and ends the loop at once.
            var buffer = new byte[bufferSize];
            long totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) != 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                totalBytesRead += bytesRead;
                // Reports the cumulative total: reads of 4096, 4096 and 1000 bytes report 4096,
                // 8192 and 9192. An empty source reports nothing.
                progress?.Report(totalBytesRead);
            }
        }
    }
}
