/*
 * Declares what the MPEG-TS demuxer, its callers and its per-PID handlers share: the IDeMuxer
 * contract, the status enum each layer returns, the stream classification enums and the callback
 * delegates. A caller calls Demux repeatedly and acts on the DemuxStatus, per-PID handlers report
 * ProcessPacketStatus, and a connected stream consumer reports DecoderStatus. Per the tests,
 * OutputFull there gets the same bytes offered again on the next Demux.
 */
using System;

namespace Mpeg2Codecs
{
    /// <summary>
    /// What a caller drives a demuxer with.
    /// </summary>
    public interface IDeMuxer
    {
        DemuxStatus Demux();

        bool MoveTo(long position);

        event StreamDefinitionEvent StreamFound;
    }

    public enum DemuxStatus
    {
        End,
        InvalidBytes,
        SourceEmpty,
        OutputFull,
    }

    public enum ProcessPacketStatus
    {
        PacketDone,
        StreamEnd,
        OutputFull,
        InvalidPacketBytes,
    }

    public enum DecoderStatus
    {
        Ok,
        OutputFull,
    }

    public enum Payload
    {
        Start,
        Continuation,
    }

    /// <summary>
    /// The two adaptation_field_control bits of a packet header; 0 is reserved.
    /// </summary>
    public enum AdaptationControl
    {
        /// <summary>
        /// The values equal the two header bits, so a header byte 3 of 0x30 gives (0x30 &gt;&gt; 4)
        /// &amp; 3 = 3, AdaptationPlusPayload.
        /// </summary>
        NoAdaptation = 1,
        AdaptationOnly = 2,
        AdaptationPlusPayload = 3,
    }

    public enum Discontinuity
    {
        Unknown,
        False,
        True,
        Error,
    }

    public enum StreamType
    {
        Unknown,
        Video,
        Audio,
    }

    public enum Codec
    {
        Unknown,
        Mpeg2Video,
        H264,
        MpegAudio,
        Aac,
        Ac3,
    }

    public delegate void StreamDefinitionEvent(object sender, StreamDefinitionEventArgs e);

    /// <summary>
    /// A handler may set continueDemux; per the tests, false makes Demux return InvalidBytes, and
    /// true lets it run on to End.
    /// </summary>
    public delegate void NoPacketStartEvent(object sender, long nextPosition, long bytesWithoutPacket, ref bool continueDemux);

    public delegate ProcessPacketStatus PIDPacketHandler(PIDInfo info, int payloadOffset, int bytesLeft, Discontinuity discontinuity, Payload payloadStart);

    public delegate void PsiTableProcessor(PSI_PIDInfo info, PsiList psiList);

    public class StreamDefinitionEventArgs : EventArgs
    {
        public StreamDefinitionEventArgs(StreamDefinition streamDefinition)
        {
            StreamDefinition = streamDefinition;
        }

        public StreamDefinition StreamDefinition { get; private set; }
    }
}
