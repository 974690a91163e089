using System;

namespace Mpeg2Codecs
{
    public delegate DecoderStatus StreamBytesHandler(StreamDefinition stream, byte[] data, int offset, int length, long position);

    /// <summary>
    /// An elementary stream the demuxer found; its PES payloads go to the handler the caller connects.
    /// </summary>
    public class StreamDefinition
    {
        private StreamBytesHandler handler;

        public StreamDefinition(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The PES stream_id.
        /// </summary>
        public int Id { get; private set; }

        public StreamType StreamType { get; protected set; }

        public Codec Codec { get; protected set; }

        public string Language { get; protected set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public float Pts { get; set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public float Dts { get; set; }

        public bool IsPtsNew { get; set; }

        public bool IsDtsNew { get; set; }

        public bool IsConnected
        {
            get { return handler != null; }
        }

        public void Connect(StreamBytesHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// With nothing connected the bytes are dropped.
        /// </summary>
        public DecoderStatus HandleBytes(byte[] data, int offset, int length, long position)
        {
            if (handler == null)
            {
                return DecoderStatus.Ok;
            }

            return handler(this, data, offset, length, position);
        }
    }

    public class MpegStreamDefinition : StreamDefinition
    {
        private const long Ac3RegistrationId = 0x41432d33;     // "AC-3"
        private const int Ac3StreamType = 0x81;

        public MpegStreamDefinition(int streamId)
            : base(streamId)
        {
        }

        /// <summary>
        /// Set once a video PES has been handed on.
        /// </summary>
        public bool RateLocked { get; set; }

        public void FindTSStreamCodec(ProgramStreamMapEntry entry, int streamType)
        {
            Language = entry.Lang;

            switch (streamType)
            {
                case 0x02:
                    SetCodec(Codec.Mpeg2Video, StreamType.Video);
                    break;

                case 0x1b:
                    SetCodec(Codec.H264, StreamType.Video);
                    break;

                case 0x03:
                case 0x04:
                    SetCodec(Codec.MpegAudio, StreamType.Audio);
                    break;

                case 0x0f:
                    SetCodec(Codec.Aac, StreamType.Audio);
                    break;
            }
        }

        public void FindTSPrivateStreamCodec(ProgramStreamMapEntry entry, int streamType)
        {
            Language = entry.Lang;

            if (entry.RegistrationId == Ac3RegistrationId || streamType == Ac3StreamType)
            {
                SetCodec(Codec.Ac3, StreamType.Audio);
            }
        }

        private void SetCodec(Codec codec, StreamType streamType)
        {
            Codec = codec;
            StreamType = streamType;
        }
    }

    /// <summary>
    /// What the PMT's descriptors say of one elementary stream.
    /// </summary>
    public class ProgramStreamMapEntry
    {
        public byte[] Descriptor { get; set; }

        public long RegistrationId { get; set; }

        /// <summary>
        /// The ISO 639 language code.
        /// </summary>
        public string Lang { get; set; }
    }
}
