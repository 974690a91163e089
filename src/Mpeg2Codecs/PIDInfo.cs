using System;

namespace Mpeg2Codecs
{
    /// <summary>
    /// What the splitter keeps for one PID: the handler its packets go to and the last continuity counter.
    /// </summary>
    public class PIDInfo
    {
        public PIDInfo(int pid, PIDPacketHandler packetHandler)
        {
            PID = pid;
            PacketHandler = packetHandler;
            ContinuityCounter = -1;
        }

        public int PID { get; private set; }

        public PIDPacketHandler PacketHandler { get; private set; }

        /// <summary>
        /// -1 while no packet has been seen.
        /// </summary>
        public int ContinuityCounter { get; set; }

        public virtual void Reset()
        {
            ContinuityCounter = -1;
        }
    }

    /// <summary>
    /// A PID that carries a PSI table, gathered in PsiList and handed to Processor once complete.
    /// </summary>
    public class PSI_PIDInfo : PIDInfo
    {
        public PSI_PIDInfo(int pid, PIDPacketHandler packetHandler, PsiTableProcessor processor)
            : base(pid, packetHandler)
        {
            Processor = processor;
            PsiList = new PsiList();
        }

        public PsiList PsiList { get; private set; }

        public PsiTableProcessor Processor { get; private set; }

        public override void Reset()
        {
            base.Reset();
            PsiList = new PsiList();
        }
    }

    public class PMT_PIDInfo : PSI_PIDInfo
    {
        public PMT_PIDInfo(int pid, PIDPacketHandler packetHandler, PsiTableProcessor processor, int programNumber)
            : base(pid, packetHandler, processor)
        {
            ProgramNumber = programNumber;
            Version = -1;
        }

        public int ProgramNumber { get; private set; }

        /// <summary>
        /// -1 until a PMT is read.
        /// </summary>
        public int Version { get; set; }

        public int PCR_PID { get; set; }
    }

    /// <summary>
    /// A PID that carries one elementary stream, with the PES being gathered.
    /// </summary>
    public class Stream_PIDInfo : PIDInfo
    {
        private const int MaxPesLength = 65536;

        public Stream_PIDInfo(int pid, PIDPacketHandler packetHandler, int programNumber, int streamType)
            : base(pid, packetHandler)
        {
            ProgramNumber = programNumber;
            StreamType = streamType;
            ProgramStreamMapEntry = new ProgramStreamMapEntry();
            Data = new byte[MaxPesLength];
            DataLength = -1;
        }

        public int ProgramNumber { get; private set; }

        /// <summary>
        /// The PMT's stream_type byte.
        /// </summary>
        public int StreamType { get; private set; }

        public ProgramStreamMapEntry ProgramStreamMapEntry { get; private set; }

        public MpegStreamDefinition Stream { get; private set; }

        public int StreamId { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>
        /// The PES_packet_length being gathered: -1 none in progress, 0 unbounded.
        /// </summary>
        public int DataLength { get; set; }

        public int DataReceived { get; set; }

        /// <summary>
        /// An unbounded PES outgrew Data, and the part already handed on held its header.
        /// </summary>
        public bool DataOverflow { get; set; }

        public void CreateStream(int streamId)
        {
            StreamId = streamId;
            Stream = new MpegStreamDefinition(streamId);
        }

        public override void Reset()
        {
            base.Reset();
            DataLength = -1;
            DataOverflow = false;
        }
    }
}
