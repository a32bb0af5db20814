/*
 * Gzip helpers for request bodies: GZipCompress always compresses, and TryGZipCompressData keeps
 * the result only when it is smaller, telling the caller through isZipped which form it got.
 */
using System.IO;
using System.IO.Compression;
using Elvatra.Common.Utility;

namespace Elvatra.Common.WebServices
{
    public class CompressionHelper
    {
        public static ArraySegment<byte> GZipCompress(byte[] data)
        {
            Param.RequireNotNull(data, "data");

            using var ms = new MemoryStream(Math.Max(data.Length >> 2, 256));
            // The inner block must close first: disposing the gzip stream writes its final bytes,
            // and leaveOpen keeps ms usable afterwards.
            using (var gzipStream = new GZipStream(ms, CompressionLevel.Fastest, true))
            {
                gzipStream.Write(data, 0, data.Length);
            }
            return StreamUtility.GetArraySegment(ms);
        }

        /// <summary>
        /// The gzip of the data when that is smaller, otherwise the data itself.
        /// </summary>
        public static ArraySegment<byte> TryGZipCompressData(byte[] data, out bool isZipped)
        {
            Param.RequireNotNull(data, "data");

            // Empty input skips compression and is returned as is.
            if (data.Length > 0)
            {
                ArraySegment<byte> compressed = GZipCompress(data);
                if (compressed.Count < data.Length)
                {
                    isZipped = true;
                    return compressed;
                }
            }

            isZipped = false;
            return new ArraySegment<byte>(data);
        }
    }
}
