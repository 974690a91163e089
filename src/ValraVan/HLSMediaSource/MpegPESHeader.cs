using System;

namespace ValraVan.HLSMediaSource {
    /// <summary>
    /// The header of the PES packet that a set of NAL units came from; it travels with them in
    /// NALUSReceivedEventArgs, and none of its fields is read here.
    /// </summary>
    public class MpegPESHeader {
    }
}
