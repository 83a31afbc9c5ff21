using System;
using System.IO;
using Amazon.Runtime.Internal.Util;

namespace pdrcmd
{
    /// <summary> 
    /// CustomPartialWrapperStream is a stream class used to read a given number of
    /// bytes.
    /// </summary> 
    public class CustomPartialWrapperStream : WrapperStream
    {
        /// <summary>
        /// Number of bytes to read.
        /// </summary>
        private long _partSize;

        /// <summary>
        /// Constructs a CustomPartialWrapperStream, inner stream is wrapped
        /// partially based upon partSize.
        /// </summary>
        public CustomPartialWrapperStream(Stream stream, long partSize) : base(stream)
        {
            _partSize = partSize;
        }

        /// <summary>
        /// Returns true.
        /// </summary>
        public override bool CanSeek
        {
            get { return true; }
        }

        /// <summary>
        /// Returns length of the part.
        /// </summary>
        public override long Length
        {
            get
            {
                // Reports the part size rather than the inner stream's length, so consumers see
                // only partSize bytes as the stream's extent.
                return (_partSize);
            }
        }

        /// <summary>
        /// Returns position of the part.
        /// </summary>
        public override long Position
        {
            get
            {
                // Always reads as 0, however much of the part has been consumed.
                return 0;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // Only a zero offset is accepted, from any origin; the inner stream is never moved and
            // 0 is always returned.
            if (offset != 0)
                throw new NotSupportedException("CustomPartialWrapperStream does not support seeking");

            return 0;
        }
    }
}
