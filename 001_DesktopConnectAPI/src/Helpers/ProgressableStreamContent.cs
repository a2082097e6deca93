/*
 * Wraps an HttpContent and writes it in chunks of bufferSize, reporting the bytes sent so far and
 * the total after each chunk. The wrapped content's headers (the multipart boundary among them)
 * are carried over.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace DesktopConnect.API.Helpers
{
    public class ProgressableStreamContent : HttpContent
    {
        private readonly HttpContent content;
        private readonly int bufferSize;
        private readonly Action<long, long> progress;

        public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long> progress)
        {
            this.content = content;
            this.bufferSize = bufferSize;
            this.progress = progress;

            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        protected override async System.Threading.Tasks.Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // The wrapped content is serialized anew on each send, so a retried request sends it whole.
            using (var source = new MemoryStream())
            {
                await content.CopyToAsync(source);
                source.Position = 0;

                var buffer = new byte[bufferSize];
                long sent = 0;
                int length;
                while ((length = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, length);
                    sent += length;
                    progress(sent, source.Length);
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            var contentLength = content.Headers.ContentLength;
            length = contentLength.GetValueOrDefault();
            return contentLength.HasValue;
        }
    }
}
