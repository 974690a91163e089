/*
 * Event arguments that join the data of a list of NAL units into one contiguous byte array and
 * carry a PES header alongside it.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;


namespace ValraVan.HLSMediaSource {
    public class NALUSReceivedEventArgs : EventArgs {

        public byte[] NALUStream { get; private set; }
        public MpegPESHeader PESHeader { get; private set; }

        public NALUSReceivedEventArgs(MpegPESHeader pesHeader, List<NALUnit> lstNALUs) {
            PESHeader = pesHeader;
            // The first pass adds up the lengths so the array is allocated once. The second copies
            // the units in list order: units of 5 and 3 bytes fill offsets 0–4 and 5–7.
            int total = 0;
            foreach (var unit in lstNALUs) {
                total += unit.Data.Length;
            }
            NALUStream = new byte[total];
            int target = 0;
            foreach (var unit in lstNALUs) {
                Array.Copy(unit.Data, 0, NALUStream, target, unit.Data.Length);
                target += unit.Data.Length;
            }


        }

    }
}
