using System;

namespace ValraVan.HLSMediaSource {
    /// <summary>
    /// One NAL unit of an H.264 stream, as its bytes.
    /// </summary>
    public class NALUnit {

        public byte[] Data { get; private set; }

        public NALUnit(byte[] data) {
            Data = data;
        }

    }
}
