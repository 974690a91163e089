using System;

namespace ValraVan.HLSMediaSource {
    /// <summary>
    /// Where a demuxer reads its bytes from, in order.
    /// </summary>
    public interface ISource : IDisposable {

        long Position { get; }

        /// <summary>
        /// False for a source that may still grow: running out of data then means "not yet".
        /// </summary>
        bool IsFixedLength { get; }

        /// <summary>
        /// Reads up to length bytes into buffer at offset; returns how many were read, 0 when none are left.
        /// </summary>
        int NextData(byte[] buffer, int offset, int length);

    }

    public interface ISeekableSource : ISource {

        /// <summary>
        /// Moves the position by byteCount; returns false, without moving, when it can't.
        /// </summary>
        bool SeekOffset(long byteCount);

    }
}
