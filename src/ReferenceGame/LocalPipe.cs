/*
 * Opens a named pipe on the local machine, optionally writes one request line, and reads back one
 * newline-terminated UTF-8 reply under a byte cap. Receiver uses it for the ownership challenge,
 * the pipe ticket and the preview handoff.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace ReferenceGame
{
    public static class LocalPipe
    {
        /// <summary>
        /// No byte-order mark, and invalid bytes throw instead of being replaced, so a malformed
        /// reply fails rather than decoding silently.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new(false, true);

        /// <summary>Sends one newline-terminated line and returns the newline-terminated reply.</summary>
        public static async Task<string> Exchange(string name, string? request, int maxReplyBytes,
            CancellationToken cancellation)
        {
            // The name must be 1 to 128 characters, each an ASCII letter, a digit, '-', '.' or
            // '_'.
            if (name.Length is 0 or > 128 || name.Any(c => !char.IsAsciiLetterOrDigit(c) &&
                                                          c is not ('-' or '.' or '_')))
                throw new FormatException("The pipe name is not valid.");
            // A null request opens the pipe read-only. CurrentUserOnly and anonymous impersonation
            // are set when it connects.
            using var pipe = new NamedPipeClientStream(".", name,
                request == null ? PipeDirection.In : PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous);
            await pipe.ConnectAsync(cancellation);
            if (request != null) await pipe.WriteAsync(Utf8.GetBytes(request + "\n"), cancellation);
            // The buffer is one byte larger than the limit so a reply of exactly maxReplyBytes
            // plus its newline fits. With a limit of 32, "RECORDED\n" returns, but 33 bytes with
            // no newline fill the buffer and end the loop with the size error.
            var frame = new byte[maxReplyBytes + 1];
            var used = 0;
            while (used < frame.Length)
            {
                var read = await pipe.ReadAsync(frame.AsMemory(used), cancellation);
                if (read == 0) throw new EndOfStreamException();
                // Only the bytes from this read are searched; anything after the first newline is
                // ignored.
                var end = Array.IndexOf(frame, (byte)'\n', used, read);
                if (end >= 0)
                {
                    // A carriage return just before the newline is dropped, so both LF and CRLF
                    // replies give the same text.
                    var length = end > 0 && frame[end - 1] == '\r' ? end - 1 : end;
                    return Utf8.GetString(frame, 0, length);
                }
                used += read;
            }
            throw new FormatException("The reply exceeded its size limit.");
        }
    }
}
