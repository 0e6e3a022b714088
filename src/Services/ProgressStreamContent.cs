/*
 * Sends a source stream as an HTTP request body, copying it in fixed-size chunks and reporting the
 * cumulative bytes after each write. The total is known only for a seekable source: it is then
 * both the reported total and the content length, and otherwise the total is reported as -1. The
 * content disposes the source stream together with itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ObneBex.Services
{
    internal sealed class ProgressStreamContent : HttpContent
    {
        private const int DefaultBufferSize = 81920;
        private readonly Stream sourceStream;
        private readonly int bufferSize;
        private readonly IProgress<UploadProgressInfo> progress;
        private readonly CancellationToken cancellationToken;

        public ProgressStreamContent(Stream sourceStream, IProgress<UploadProgressInfo> progress, CancellationToken cancellationToken, int bufferSize = DefaultBufferSize)
        {
            if (sourceStream == null)
            {
                throw new ArgumentNullException(nameof(sourceStream));
            }

            this.sourceStream = sourceStream;
            this.progress = progress;
            this.cancellationToken = cancellationToken;
            // A zero or negative buffer size falls back to 81920 bytes.
            this.bufferSize = bufferSize > 0 ? bufferSize : DefaultBufferSize;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            byte[] buffer = new byte[bufferSize];
            // Length is the whole stream length regardless of the current position; -1 marks an
            // unknown total, which UploadProgressInfo.Percent turns into 0.
            long totalBytes = sourceStream.CanSeek ? sourceStream.Length : -1;
            long bytesSent = 0;

            while (true)
            {
                // Cancellation is checked before each read as well as passed to the read and write
                // calls themselves.
                cancellationToken.ThrowIfCancellationRequested();
                int bytesRead = await sourceStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                if (bytesRead <= 0)
                {
                    break;
                }

                await stream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                bytesSent += bytesRead;

                if (progress != null)
                {
                    // A report is made after each chunk; for example, a 200000-byte source with
                    // the default buffer reports 81920, 163840 and then 200000.
                    progress.Report(new UploadProgressInfo
                    {
                        BytesSent = bytesSent,
                        TotalBytes = totalBytes
                    });
                }
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            if (sourceStream.CanSeek)
            {
                length = sourceStream.Length;
                return true;
            }

            // Returning false leaves the body length unknown to the HTTP stack instead of
            // declaring a Content-Length.
            length = 0;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                sourceStream.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
