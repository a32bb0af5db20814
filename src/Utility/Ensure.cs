/*
 * Offers a check that a stream was read to its last byte, so trailing data counts as an error.
 */
using System.IO;

namespace Elvatra.Common.Utility
{
    public static class Ensure
    {
        /// <summary>
        /// Throws when bytes remain after the stream's position.
        /// </summary>
        public static void IsEndOfStream(Stream stream)
        {
            Param.RequireNotNull(stream, nameof(stream));

            // Position and Length need a seekable stream.
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException($"Expected the end of the stream at position {stream.Position}, but it is {stream.Length} bytes long.");
            }
        }
    }
}
