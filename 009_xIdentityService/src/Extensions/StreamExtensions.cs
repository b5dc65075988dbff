/*
 * Turns a stream into async sequences read in fixed-size chunks, yielded either as raw byte arrays
 * or as each chunk's text deserialized from JSON. Both loops end at the first read that returns
 * zero bytes. The cancellation token is passed to every read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using xCommons.Extensions;

namespace xIdentityService.Extensions
{
    public static class StreamExtensions
    {
        public static async IAsyncEnumerable<byte[]> ToAsyncEnumerable(
                                this Stream stream,
                                int bufferSize = 8192,
                                [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[bufferSize];
            var bytesAvailable = true;

            while (bytesAvailable)
            {
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                if (bytesRead == 0)
                {
                    bytesAvailable = false;
                    continue;
                }

                // The buffer is reused by the next read, so each yielded chunk is a fresh copy of
                // just the bytes read; for example, 100 bytes out of an 8192-byte buffer.
                byte[] chunk = buffer.Take(bytesRead).ToArray();
                yield return chunk;
            }
        }

        public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(
                                this Stream stream,
                                int bufferSize = 8192,
                                [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[bufferSize];
            var bytesAvailable = true;

            while (bytesAvailable)
            {
                // Reset on each pass, so a chunk that is empty or fails to parse yields default(T)
                // rather than the previous entity.
                T entity = default;
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);

                if (bytesRead == 0)
                {
                    bytesAvailable = false;
                    continue;
                }

                byte[] chunk = buffer.Take(bytesRead).ToArray();
                // Every read is decoded and parsed on its own, so JSON that spans two reads is not
                // joined before parsing.
                string jsonData = chunk.FromBytes();

                if (jsonData.IsNullOrEmpty())
                {
                    yield return entity;
                    continue;
                }

                try
                {
                    entity = jsonData.FromJSON<T>();
                }
                catch { }

                yield return entity;
            }
        }
    }
}
