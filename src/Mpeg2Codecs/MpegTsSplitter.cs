/*
 * Splits an MPEG-2 transport stream read from an ISource into its elementary streams. Bytes are
 * read in fixed-size chunks, cut into 188-byte packets that start with the 0x47 sync byte, and
 * routed by PID to the handler stored for that PID in pidList. At construction only PID 0 (the
 * PAT) is known: ProcessPAT then adds PMT and network PIDs, and ProcessPMT adds stream PIDs, so
 * stream data is ignored until those tables have been parsed. Demux is a resumable state machine:
 * demuxStatus, buffer, bufferOffset and bytesLeft persist between calls, and an OutputFull result
 * leaves the current packet unconsumed so the next call retries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValraVan.HLSMediaSource;
using System.Text;
using ValraVan.Utilities;

namespace Mpeg2Codecs
{
    public class MpegTsSplitter : IDeMuxer, IDisposable
    {
        /// <summary>
        /// Static, so one tracer is shared by every instance of the splitter; its default level is
        /// Warning.
        /// </summary>
        static TraceCrm tracer = new TraceCrm(MethodBase.GetCurrentMethod().ReflectedType, TraceType.Warning);

        /// <summary>
        /// readBufferLength is initialised from this and is only read afterwards, so every read
        /// buffer is this many bytes.
        /// </summary>
        private const int DefaultReadBufferLength = 100000;
        private const int DefaultPacketReadBufferMultiplier = 10;

        /// <summary>
        /// packetSize copies this value, and all packet stepping, sync checks and payload lengths
        /// are based on it.
        /// </summary>
        private const int TransportStreamPacketSize = 188;

        /// <summary>
        /// Sync byte that begins every transport packet; both packet validation and resync search
        /// for it.
        /// </summary>
        private const byte TransportStreamPacketId = 0x47;
        /// <summary>
        /// PID 0x1fff marks null (padding) packets, which ProcessPacket skips before any pidList
        /// lookup.
        /// </summary>
        private const int NullPacketPID = 0x1fff;
        /// <summary>
        /// Stream types at or above this value use FindTSPrivateStreamCodec instead of
        /// FindTSStreamCodec for codec detection.
        /// </summary>
        private const byte PrivateStreamTypeMinimum = 0x80;
        private const byte PrivateStream1Code = 0xbd;

        private bool disposed = false;

        /// <summary>
        /// Trace level used for sync-loss and resync messages, so callers can raise or lower how
        /// loudly they are logged.
        /// </summary>
        TraceType resyncErrorTraceType;

        private int readBufferLength = DefaultReadBufferLength;
        private int packetReadBufferMultiplier = DefaultPacketReadBufferMultiplier;

        ISource source;
        ISeekableSource seeker;

        /// <summary>
        /// Maps each PID to its handler and reassembly state. ProcessPAT adds or overwrites
        /// entries, ProcessPMT only adds entries for PIDs that are missing, and nothing in this
        /// class removes an entry.
        /// </summary>
        SortedDictionary<int, PIDInfo> pidList = new SortedDictionary<int, PIDInfo>();
        int packetSize = TransportStreamPacketSize;
        /// <summary>
        /// Tells Demux what to do with the buffer before the next parse. It starts as Complete, the
        /// enum's first and default value, so the first Demux call reads fresh data.
        /// </summary>
        DemuxBufferStatus demuxStatus;
        byte[] buffer;
        /// <summary>
        /// Spare array of the same size that is swapped with buffer when leftover partial-packet
        /// bytes must be moved to offset 0, so each compaction does not allocate a new array.
        /// </summary>
        byte[] backBuffer;
        /// <summary>
        /// Count of unconsumed bytes starting at bufferOffset; each consumed packet subtracts
        /// packetSize from it.
        /// </summary>
        int bytesLeft;
        int bufferOffset;
        /// <summary>
        /// Running total of bytes skipped during resync without finding a packet start. It is
        /// reported to NoPacketStart and reset to 0 as soon as a packet passes the sync check.
        /// </summary>
        long bytesWithoutPacket;
        /// <summary>
        /// Starts at -1 so the first PAT is always treated as new, because no PAT version number
        /// can equal -1.
        /// </summary>
        int patVersion = -1;
        /// <summary>
        /// Only PES data for this program number is delivered; -1 delivers every program (see
        /// StreamPacketHandler).
        /// </summary>
        int programToDemux;
        /// <summary>
        /// Set when a fixed-length source has no more data while whole packets remain. This lets
        /// DemuxCurrentBuffer consume the final packets without seeing the sync bytes of the two
        /// packets after them. MoveTo clears it.
        /// </summary>
        bool sourceEnded;

        /// <summary>
        /// seeker is null when the source is not seekable, and MoveTo then always returns false.
        /// </summary>
        public MpegTsSplitter(ISource source, int program)
        {
            this.source = source;
            seeker = source as ISeekableSource;
            programToDemux = program;

            // PID 0 carries the PAT: PsiPacketHandler assembles its sections and calls ProcessPAT
            // once they are complete.
            pidList[0] = new PSI_PIDInfo(0, PsiPacketHandler, ProcessPAT);
        }

        public TraceType ResyncErrorTraceType
        {
            get { return resyncErrorTraceType; }
            set { resyncErrorTraceType = value; }
        }

        public long ReadBufferLength
        {
            get { return readBufferLength; }
        }

        public int PacketReadBufferMultiplier
        {
            get { return packetReadBufferMultiplier; }
            set { packetReadBufferMultiplier = value; }
        }

        public event StreamDefinitionEvent StreamFound;

        /// <summary>
        /// Raised from StreamPacketHandler the first time a PID's codec is recognised.
        /// </summary>
        protected void OnStreamFound(StreamDefinition streamDef)
        {
            if (StreamFound != null) { StreamFound(this, new StreamDefinitionEventArgs(streamDef)); }
        }

        public event NoPacketStartEvent NoPacketStart;

        /// <summary>
        /// Handlers receive continueDemux by reference. Setting it to false makes Demux return
        /// InvalidBytes instead of reading on past bytes that hold no packet start.
        /// </summary>
        protected void OnNoPacketStart(long nextPosition, long bytesWithoutPacket, ref bool continueDemux)
        {
            if (NoPacketStart != null) { NoPacketStart(this, nextPosition, bytesWithoutPacket, ref continueDemux); }
        }

        /// <summary>
        /// Built from the PMT entries in pidList, so it is empty until a current PAT has been
        /// processed. The SortedDictionary removes duplicate program numbers and returns them in
        /// ascending order.
        /// </summary>
        public IList<int> ProgramList
        {
            get
            {
                SortedDictionary<int, object> programDict = new SortedDictionary<int, object>();

                foreach (PIDInfo info in pidList.Values)
                {
                    PMT_PIDInfo pmtInfo = info as PMT_PIDInfo;

                    if (pmtInfo != null)
                    {
                        programDict[pmtInfo.ProgramNumber] = null;
                    }
                }

                return programDict.Keys.ToList();
            }
        }

        /// <summary>
        /// Raised by ProcessPAT only after a new, current PAT has registered its PIDs.
        /// </summary>
        public event EventHandler ProgramAssociationFound;

        protected void OnProgramAssociationFound()
        {
            if (ProgramAssociationFound != null) { ProgramAssociationFound(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Each pass first acts on demuxStatus (refill, append or resync the buffer) and then lets
        /// DemuxCurrentBuffer parse packets and choose the next status. The loop ends with
        /// OutputFull, or returns early on End, SourceEmpty or a stopped resync.
        /// </summary>
        public DemuxStatus Demux()
        {
            do
            {
                tracer.WriteLine(TraceType.Information, "Demux status {0}", demuxStatus);

                switch (demuxStatus)
                {
                    case DemuxBufferStatus.End:
                        // demuxStatus stays End, so every later call returns End again without
                        // reading.
                        buffer = null;
                        return DemuxStatus.End;

                    case DemuxBufferStatus.InvalidBytes:
                        {
                            // Any partial PSI sections or PES data are discarded because the bytes
                            // skipped during resync break their continuity.
                            ClearPacketState();
                            // The search starts one byte past the failed position so the same bad
                            // start is not found again.
                            int nextStartCode = FindStartCode(buffer, bufferOffset + 1, bytesLeft - 1, packetSize);

                            if (nextStartCode == -1)
                            {
                                // Everything left in the buffer counts as skipped; setting
                                // Complete makes the next pass read a fresh buffer.
                                bytesWithoutPacket += bytesLeft;

                                demuxStatus = DemuxBufferStatus.Complete;

                                tracer.WriteLine(resyncErrorTraceType, "Resyncing at {0} nothing in buffer", BufferPosition);
                                bool continueDemux = true;
                                OnNoPacketStart(BufferPosition, bytesWithoutPacket, ref continueDemux);

                                if (continueDemux)
                                {
                                    continue;
                                }

                                else
                                {
                                    return DemuxStatus.InvalidBytes;
                                }
                            }

                            else
                            {
                                tracer.WriteLine(resyncErrorTraceType, "Resyncing at {0} nextStartCode {1}", BufferPosition, nextStartCode - bufferOffset);

                                // Example: bufferOffset 1000 and nextStartCode 1050 drop 50 bytes,
                                // so bytesLeft shrinks by 50 and parsing resumes at 1050.
                                bytesLeft -= (nextStartCode - bufferOffset);
                                bufferOffset = nextStartCode;
                            }
                        }
                        break;

                    case DemuxBufferStatus.Complete:
                        // Reallocated only when missing or of the wrong size; otherwise the same
                        // array is reused for every read.
                        if (buffer == null || buffer.Length != readBufferLength)
                        {
                            buffer = new byte[readBufferLength];
                        }

                        bufferOffset = 0;
                        // Reading starts at index 0. Any leftover bytes are discarded: after a
                        // normal parse there are none, and after a failed resync they have already
                        // been counted as skipped.
                        bytesLeft = source.NextData(buffer, 0, buffer.Length);

                        // No data: a fixed-length source has ended, while any other source just
                        // has nothing yet. demuxStatus stays Complete, so the next call tries the
                        // read again.
                        if (bytesLeft == 0)
                        {
                            if (source.IsFixedLength)
                            {
                                return DemuxStatus.End;
                            }

                            else
                            {
                                return DemuxStatus.SourceEmpty;
                            }
                        }

                        break;

                    case DemuxBufferStatus.PartialPacket:
                        {
                            // Leftover bytes are copied to index 0 of the spare array and the two
                            // arrays swap roles, so new data can be appended straight after them.
                            // This is skipped when the leftovers already start at 0 in a full-size
                            // buffer.
                            if (bufferOffset != 0 || buffer.Length != readBufferLength)
                            {
                                if (backBuffer == null || backBuffer.Length != readBufferLength)
                                {
                                    backBuffer = new byte[readBufferLength];
                                }

                                byte[] tempBuff = backBuffer;
                                Buffer.BlockCopy(buffer, bufferOffset, tempBuff, 0, bytesLeft);
                                backBuffer = buffer;
                                buffer = tempBuff;
                                bufferOffset = 0;
                            }

                            // Appends into the space after the leftover partial packet; bytesLeft
                            // is also the write offset.
                            int bytesRead = source.NextData(buffer, bytesLeft, buffer.Length - bytesLeft);

                            if (bytesRead == 0)
                            {
                                if (source.IsFixedLength)
                                {
                                    // Less than one packet remains at the end of a fixed-length
                                    // source, so those bytes are dropped and demuxing ends.
                                    if (bytesLeft < packetSize)
                                    {
                                        return DemuxStatus.End;
                                    }

                                    sourceEnded = true;     // the last whole packets have no packets after them
                                }

                                else
                                {
                                    return DemuxStatus.SourceEmpty;
                                }
                            }

                            bytesLeft += bytesRead;
                        }

                        break;
                }

                // Runs after every state action, including a successful resync, which parses from
                // the new start code.
                demuxStatus = DemuxCurrentBuffer();
            }

            while (demuxStatus != DemuxBufferStatus.OutputFull);

            return DemuxStatus.OutputFull;
        }

        /// <summary>
        /// Converts the absolute target into a relative seek. On success, bytes still in the buffer
        /// are abandoned by switching to Complete, and all reassembly state is cleared because the
        /// data no longer follows on.
        /// </summary>
        public bool MoveTo(long position)
        {
            if (seeker != null && seeker.SeekOffset(position - seeker.Position))
            {
                demuxStatus = DemuxBufferStatus.Complete;
                sourceEnded = false;
                ClearPacketState();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets reassembly state for every registered PID but keeps the registrations themselves.
        /// </summary>
        private void ClearPacketState()
        {
            foreach (KeyValuePair<int, PIDInfo> entry in pidList)
            {
                entry.Value.Reset();
            }
        }

        /// <summary>
        /// Stream offset of the byte at bufferOffset, given that source.Position lies just past the
        /// last byte read into buffer.
        /// </summary>
        protected long BufferPosition { get { return source.Position - bytesLeft; } }

        /// <summary>
        /// Returns the first index whose byte is 0x47 and is confirmed by 0x47 one and two packets
        /// later. Near the end of the range only one later packet is checked, and finally a lone
        /// byte. Example with countDown 500: the first loop tests 124 positions with three checks,
        /// the second loop tests 188 positions with two checks, then one position gets a single
        /// check; otherwise it returns -1. The limits keep every index within the countDown bytes
        /// being searched.
        /// </summary>
        private static int FindStartCode(byte[] buffer, int nextByteToCheck, int countDown, int packetSize)
        {
            int tooCloseLimit = packetSize * 2 + 1;

            while (countDown >= tooCloseLimit)
            {
                if (buffer[nextByteToCheck + 2 * packetSize] == TransportStreamPacketId &&
                    buffer[nextByteToCheck + packetSize] == TransportStreamPacketId &&
                    buffer[nextByteToCheck] == TransportStreamPacketId)
                {
                    return nextByteToCheck;
                }

                countDown--;
                nextByteToCheck++;
            }

            tooCloseLimit = packetSize + 1;

            while (countDown >= tooCloseLimit)
            {
                if (buffer[nextByteToCheck + packetSize] == TransportStreamPacketId &&
                    buffer[nextByteToCheck] == TransportStreamPacketId)
                {
                    return nextByteToCheck;
                }

                countDown--;
                nextByteToCheck++;
            }

            if (countDown > 0 && buffer[nextByteToCheck] == TransportStreamPacketId)
            {
                return nextByteToCheck;
            }

            return -1;
        }

        /// <summary>
        /// Consumes packets while their sync can be checked. It needs 2*packetSize+1 bytes so the
        /// packet after next is visible, unless the source has ended and at least one whole packet
        /// remains. Example: 300 bytes gives PartialPacket. With sourceEnded set, one packet is
        /// processed, the remaining 112 bytes give PartialPacket, and Demux then returns End.
        /// </summary>
        private DemuxBufferStatus DemuxCurrentBuffer()
        {
            if (bytesLeft < 0)
            {
                // bytesLeft must never be negative; every consumer subtracts exactly packetSize
                // from a value of at least packetSize.
                throw new ArgumentOutOfRangeException("bytesLeft is negative, what the...");
            }

            while (bytesLeft > 0)
            {
                if (bytesLeft < (packetSize * 2 + 1) && !(sourceEnded && bytesLeft >= packetSize))
                {
                    return DemuxBufferStatus.PartialPacket;
                }

                // The current byte must be 0x47, and so must the bytes one and two packets ahead
                // wherever those fall inside bytesLeft. Any mismatch means packet alignment has
                // been lost.
                if (buffer[bufferOffset] != TransportStreamPacketId || (bytesLeft > packetSize && buffer[bufferOffset + packetSize] != TransportStreamPacketId) || (bytesLeft > 2 * packetSize && buffer[bufferOffset + 2 * packetSize] != TransportStreamPacketId))
                {
                    tracer.WriteLine(resyncErrorTraceType, "Invalid Bytes at {0:x}", BufferPosition);
                    return DemuxBufferStatus.InvalidBytes;
                }

                bytesWithoutPacket = 0;

                // PacketDone and InvalidPacketBytes both keep the loop going, because
                // ProcessPacket has already stepped past the packet.
                switch (ProcessPacket())
                {
                    case ProcessPacketStatus.StreamEnd:
                        return DemuxBufferStatus.End;

                    case ProcessPacketStatus.OutputFull:
                        return DemuxBufferStatus.OutputFull;
                }
            }   //  while (bytesLeft > 0)

            // Only reached when bytesLeft is exactly 0, so a Complete refill loses no data.
            return DemuxBufferStatus.Complete;
        }

        /// <summary>
        /// Decodes the 4-byte packet header, drops null, unknown, damaged, duplicate or malformed
        /// packets, tracks the 4-bit continuity counter per PID, and passes the payload to the
        /// PID's handler. The packet is consumed in every case except OutputFull.
        /// </summary>
        protected virtual ProcessPacketStatus ProcessPacket()
        {
            ProcessPacketStatus processPacketStatus = ProcessPacketStatus.PacketDone;

            // Transport Packet Header
            int headerByte2 = buffer[bufferOffset + 1];
            int headerByte3 = buffer[bufferOffset + 2];

            bool transportError = (headerByte2 & 0x80) != 0;
            Payload payloadStart = ((headerByte2 & 0x40) == 0) ? Payload.Continuation : Payload.Start;

            // 13-bit PID made from the low 5 bits of byte 2 and all of byte 3. Example: 0x41 0x00
            // sets the payload-start bit and gives PID 0x100.
            int PID = ((headerByte2 & 0x1f) << 8) + headerByte3;

            int headerByte4 = buffer[bufferOffset + 3];

            // The two adaptation-control bits select whether an adaptation field, a payload or
            // both follow; the low four bits are the continuity counter.
            AdaptationControl adaptControl = (AdaptationControl)((headerByte4 & 0x30) >> 4);
            int continuityCounter = headerByte4 & 0xf;

            long packetPosition = BufferPosition;

            if (PID == NullPacketPID)
            {
                bufferOffset += packetSize;
                bytesLeft -= packetSize;

                return ProcessPacketStatus.PacketDone;
            }

            PIDInfo packetStats = null;

            // Packets are skipped until a PAT or PMT has registered their PID.
            if (!pidList.TryGetValue(PID, out packetStats))
            {
                tracer.WriteLine(TraceType.Information, "Packet Found for unknown PID: {0:x} cont {1} offset {2:x}", PID, continuityCounter, packetPosition);
                bufferOffset += packetSize;    // Unknown packet ignore
                bytesLeft -= packetSize;

                return ProcessPacketStatus.PacketDone;
            }

            int payloadOffset = bufferOffset + 4;

            Discontinuity discontinuity = Discontinuity.Unknown;

            // Gotta Check Adaption control
            if (adaptControl == AdaptationControl.AdaptationOnly || adaptControl == AdaptationControl.AdaptationPlusPayload)
            {
                // The length byte counts only the bytes after itself. 4 header bytes plus that
                // byte leave packetSize-5 (183) bytes at most, so a larger value would run past
                // the packet.
                int adaptationFieldLength = buffer[payloadOffset];

                if (adaptationFieldLength > packetSize - 5)
                {
                    tracer.WriteLine(TraceType.Warning, "Adaptation field overran packet: pid {0:x} cont {1} offset {2:x}", PID, continuityCounter, packetPosition);
                    packetStats.Reset();
                    bufferOffset += packetSize;    // ignore
                    bytesLeft -= packetSize;

                    return ProcessPacketStatus.PacketDone;
                }

                if (adaptationFieldLength != 0)
                {
                    // The top bit of the first flag byte is the discontinuity indicator, which
                    // turns off the continuity check for this packet.
                    byte flags = buffer[payloadOffset + 1];

                    if ((flags & 0x80) == 0)
                    {
                        discontinuity = Discontinuity.False;
                    }

                    else
                    {
                        discontinuity = Discontinuity.True;
                    }
                }

                // Skips the length byte and the field itself to reach the payload.
                payloadOffset += adaptationFieldLength + 1;
            }

            // Checked only when a previous counter is known (not -1) and no discontinuity is
            // signalled. Adaptation-only packets skip the check because the counter advances only
            // for packets that carry a payload.
            if (packetStats.ContinuityCounter != -1 && discontinuity != Discontinuity.True)
            {
                // Gotta Check Continuity Counter
                if (adaptControl == AdaptationControl.NoAdaptation || adaptControl == AdaptationControl.AdaptationPlusPayload)
                {
                    // A payload packet repeating the previous counter is a duplicate; it is
                    // dropped without updating the stored counter.
                    if (continuityCounter == packetStats.ContinuityCounter)
                    {
                        if (adaptControl == AdaptationControl.NoAdaptation || adaptControl == AdaptationControl.AdaptationPlusPayload)
                        {
                            // Got a duplicate packet
                            tracer.WriteLine(TraceType.Important, "Duplicate Packet Found: pid {0} cont {1} offset {2:x}", PID, continuityCounter, packetPosition);
                            bufferOffset += packetSize;    // ignore
                            bytesLeft -= packetSize;

                            return ProcessPacketStatus.PacketDone;
                        }
                    }

                    // The counter wraps modulo 16, so after 15 the expected value is 0. Storing -1
                    // on a mismatch turns off the check for the next packet, and the handler
                    // receives Discontinuity.Error.
                    if (continuityCounter != ((packetStats.ContinuityCounter + 1) % 16))
                    {
                        discontinuity = Discontinuity.Error;
                        tracer.WriteLine(TraceType.Important, "Continuity Error found: pid {0:x} cont {1} offset {2:x}", PID, continuityCounter, packetPosition);
                        continuityCounter = -1;
                    }
                }
            }

            // Packets with the transport error bit are dropped, but their counter is still
            // recorded so the next packet is checked against it.
            if (transportError)
            {
                tracer.WriteLine(TraceType.Important, "Error Packet Found: pid {0:x} cont {1} offset {2:x}", PID, continuityCounter, packetPosition);
                bufferOffset += packetSize;    // ignore
                bytesLeft -= packetSize;

                packetStats.ContinuityCounter = continuityCounter;

                return ProcessPacketStatus.PacketDone;
            }

            if (adaptControl == AdaptationControl.NoAdaptation || adaptControl == AdaptationControl.AdaptationPlusPayload)
            {
                // The payload runs from payloadOffset to the end of the packet; without an
                // adaptation field that is 184 bytes.
                processPacketStatus = packetStats.PacketHandler(packetStats, payloadOffset, bufferOffset + packetSize - payloadOffset, discontinuity, payloadStart);

                // A handler rejecting the payload clears this PID's reassembly state, but the
                // packet is still consumed below.
                if (processPacketStatus == ProcessPacketStatus.InvalidPacketBytes)
                {
                    packetStats.Reset();
                }
            }

            // On OutputFull the packet is neither consumed nor counted, so the next Demux call
            // reprocesses it and does not treat it as a duplicate.
            if (processPacketStatus != ProcessPacketStatus.OutputFull)
            {
                bufferOffset += packetSize;
                bytesLeft -= packetSize;

                packetStats.ContinuityCounter = continuityCounter;
            }

            return processPacketStatus;
        }

        /// <summary>
        /// Assembles PSI sections across packets. In a payload-start packet the first byte
        /// (pointer) gives how many bytes finish the previous section before a new one begins. When
        /// a section list is complete it goes to the entry's Processor (ProcessPAT or ProcessPMT)
        /// and the entry is reset.
        /// </summary>
        private ProcessPacketStatus PsiPacketHandler(PIDInfo info, int payloadOffset, int bytesLeft, Discontinuity discontinuity, Payload payloadStart)
        {
            // BufferPosition is the offset of bufferOffset, so this converts payloadOffset into
            // the stream offset of the payload.
            long packetPosition = BufferPosition - bufferOffset + payloadOffset;

            PSI_PIDInfo psiInfo = info as PSI_PIDInfo;

            if (payloadStart == Payload.Start)
            {
                if (bytesLeft < 1)
                {
                    tracer.WriteLine(TraceType.Warning, "Invalid PSI at {0:x}", packetPosition);
                    return ProcessPacketStatus.InvalidPacketBytes;
                }

                // Example: a pointer of 10 means 10 bytes finish the pending section and the new
                // section starts 10 bytes later.
                int pointer = buffer[payloadOffset];
                ++payloadOffset;
                --bytesLeft;

                if (pointer > bytesLeft)
                {
                    tracer.WriteLine(TraceType.Warning, "Invalid PSI pointer at {0:x}", packetPosition);
                    return ProcessPacketStatus.InvalidPacketBytes;
                }

                // Finishes the pending section with exactly the pointer bytes. Copies of the
                // offset and count are used so the main ones still point at the pointer bytes,
                // which are skipped just below.
                if (psiInfo.PsiList.IsPartial)
                {
                    int throwawayOffset = payloadOffset;
                    int throwawayBytes = pointer;

                    try
                    {
                        psiInfo.PsiList.AddBytes(buffer, ref throwawayOffset, ref throwawayBytes);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        tracer.WriteLine(TraceType.Warning, "Invalid PSI bytes at {0:x}", packetPosition);
                        return ProcessPacketStatus.InvalidPacketBytes;
                    }

                    if (psiInfo.PsiList.IsComplete)
                    {
                        psiInfo.Processor(psiInfo, psiInfo.PsiList);
                    }
                    else
                    {
                        tracer.WriteLine(TraceType.Warning, "Incomplete PSI at {0:x}", packetPosition);
                    }

                    // Reset whether or not the section was completed; an unfinished section is
                    // lost at every new payload start.
                    psiInfo.Reset();
                }

                payloadOffset += pointer;
                bytesLeft -= pointer;

                try
                {
                    psiInfo.PsiList.AddBytes(buffer, ref payloadOffset, ref bytesLeft);
                }
                catch (ArgumentOutOfRangeException)
                {
                    tracer.WriteLine(TraceType.Warning, "Invalid PSI bytes at {0:x}", packetPosition);
                    return ProcessPacketStatus.InvalidPacketBytes;
                }

                if (psiInfo.PsiList.IsComplete)
                {
                    psiInfo.Processor(psiInfo, psiInfo.PsiList);
                    psiInfo.Reset();
                }
            }

            else
            {
                // A continuation with no pending section means its start was missed, for example
                // after a resync or reset.
                if (!psiInfo.PsiList.IsPartial)
                {
                    tracer.WriteLine(TraceType.Warning, "Unknown PSI bytes at {0:x}", packetPosition);
                    return ProcessPacketStatus.InvalidPacketBytes;
                }

                try
                {
                    psiInfo.PsiList.AddBytes(buffer, ref payloadOffset, ref bytesLeft);
                }
                catch (ArgumentOutOfRangeException)
                {
                    tracer.WriteLine(TraceType.Warning, "Invalid PSI bytes at {0:x}", packetPosition);
                    return ProcessPacketStatus.InvalidPacketBytes;
                }

                if (psiInfo.PsiList.IsComplete)
                {
                    psiInfo.Processor(psiInfo, psiInfo.PsiList);
                    psiInfo.Reset();
                }
            }

            // AddBytes advances payloadOffset and bytesLeft by reference, so anything left after
            // the section should be 0xff stuffing; other values are only logged.
            if (bytesLeft != 0 && buffer[payloadOffset] != 0xff)
            {
                tracer.WriteLine(TraceType.Warning, "PSI Packet with BAD STUFFING at {0:x}", packetPosition);
            }

            return ProcessPacketStatus.PacketDone;
        }

        /// <summary>
        /// Registered for program number 0 in the PAT; these packets are only logged.
        /// </summary>
        private ProcessPacketStatus NetworkPacketHandler(PIDInfo info, int payloadOffset, int bytesLeft, Discontinuity discontinuity, Payload payloadStart)
        {
            long packetPosition = BufferPosition - bufferOffset + payloadOffset;

            tracer.WriteLine(TraceType.Information, "Network Packet found at {0:x}", packetPosition);

            return ProcessPacketStatus.PacketDone;
        }

        /// <summary>
        /// Reassembles PES packets. DataLength -1 means no PES is in progress, 0 means the PES
        /// declared no length and is flushed at the next payload start or when Data would overflow,
        /// and any other value is the declared byte count.
        /// </summary>
        private ProcessPacketStatus StreamPacketHandler(PIDInfo info, int payloadOffset, int bytesLeft, Discontinuity discontinuity, Payload payloadStart)
        {
            Stream_PIDInfo streamInfo = info as Stream_PIDInfo;

            long packetPosition = BufferPosition;

            // Only the selected program's streams are delivered; other programs' packets are
            // consumed unread.
            if (programToDemux != -1 && streamInfo.ProgramNumber != programToDemux)
            {
                return ProcessPacketStatus.PacketDone;
            }

            // Saved so that an OutputFull while delivering a completed PES can roll the state back
            // and the retried packet can rebuild it.
            int previousDataLength = streamInfo.DataLength;
            int previousDataReceived = streamInfo.DataReceived;

            if (payloadStart == Payload.Start)
            {
                // A new payload start ends the PES in progress: an unbounded one is flushed now,
                // and an unfinished bounded one is dropped with a warning.
                if (streamInfo.DataLength != -1)
                {
                    if (streamInfo.DataLength == 0)
                    {
                        // Returning before any state changes lets the retried packet attempt the
                        // same flush again.
                        ProcessPacketStatus status = ProcessStreamPacket(streamInfo);

                        if (status == ProcessPacketStatus.OutputFull)
                        {
                            return status;
                        }
                    }

                    else
                    {
                        tracer.WriteLine(TraceType.Warning, "PES cut-off on pid {0} at {1:x}", streamInfo.PID, packetPosition);
                    }

                    streamInfo.DataLength = -1;
                    streamInfo.DataOverflow = false;
                    previousDataLength = -1;
                }

                // Needs the 00 00 01 start prefix, the stream id and the two-byte length, which is
                // 6 bytes.
                if (bytesLeft >= 6 && buffer[payloadOffset] == 0 && buffer[payloadOffset + 1] == 0 && buffer[payloadOffset + 2] == 1)
                {
                    int streamId = buffer[payloadOffset + 3];

                    // The first PES on a PID fixes its stream id; later PES with a different id
                    // are dropped.
                    if (streamInfo.Stream == null)
                    {
                        streamInfo.CreateStream(streamId);
                    }

                    else
                    {
                        if (streamId != streamInfo.StreamId)
                        {
                            tracer.WriteLine(TraceType.Warning, "PES with wrong StreamID found on pid {0} at {1:x}", streamInfo.PID, packetPosition);
                            return ProcessPacketStatus.PacketDone;
                        }
                    }

                    // The codec is detected from the PMT stream type and descriptors on the first
                    // PES. StreamFound is raised once a codec is recognised, and packets are
                    // dropped while it stays unknown.
                    if (streamInfo.Stream.Codec == Codec.Unknown)
                    {
                        if (streamInfo.StreamType >= PrivateStreamTypeMinimum)
                        {
                            streamInfo.Stream.FindTSPrivateStreamCodec(streamInfo.ProgramStreamMapEntry, streamInfo.StreamType);
                        }

                        else
                        {
                            streamInfo.Stream.FindTSStreamCodec(streamInfo.ProgramStreamMapEntry, streamInfo.StreamType);
                        }

                        if (streamInfo.Stream.Codec != Codec.Unknown)
                        {
                            OnStreamFound(streamInfo.Stream);
                        }

                        else
                        {
                            return ProcessPacketStatus.PacketDone;
                        }
                    }

                    // The PES length counts the bytes after the length field, so Data starts at
                    // the header flag bytes that ProcessStreamPacket parses. Example: 0x01 0x2c
                    // gives 300.
                    streamInfo.DataLength = (buffer[payloadOffset + 4] << 8) + buffer[payloadOffset + 5];
                    streamInfo.DataReceived = 0;
                    payloadOffset += 6;
                    bytesLeft -= 6;
                }

                else
                {
                    return ProcessPacketStatus.InvalidPacketBytes;
                }
            }

            else
            {
                // Continuations are ignored until a recognised stream has started a PES.
                if (streamInfo.Stream == null || streamInfo.Stream.Codec == Codec.Unknown)
                {
                    return ProcessPacketStatus.PacketDone;
                }

                if (streamInfo.DataLength == -1)
                {
                    tracer.WriteLine(TraceType.Warning, "Partial PES found on pid {0} at {1:x}", streamInfo.PID, packetPosition);
                    return ProcessPacketStatus.PacketDone;
                }
            }

            int bytesThisPacket;

            // For an unbounded PES, current contents are delivered before Data would overflow.
            // That first flush parses the PES header; DataOverflow then makes later flushes pass
            // raw bytes.
            if (streamInfo.DataLength == 0)
            {
                if (streamInfo.DataReceived + bytesLeft > streamInfo.Data.Length)
                {
                    ProcessPacketStatus status = ProcessStreamPacket(streamInfo);

                    if (status == ProcessPacketStatus.OutputFull)
                    {
                        return status;
                    }

                    streamInfo.DataOverflow = true;
                    streamInfo.DataReceived = 0;
                }

                bytesThisPacket = bytesLeft;
            }

            else
            {
                // Copies no more than the declared length still outstanding. Example: DataLength
                // 300 with 184 already received takes min(184, 116) = 116 bytes, and any extra is
                // ignored.
                bytesThisPacket = Math.Min(bytesLeft, streamInfo.DataLength - streamInfo.DataReceived);
            }

            Buffer.BlockCopy(buffer, payloadOffset, streamInfo.Data, streamInfo.DataReceived, bytesThisPacket);
            streamInfo.DataReceived += bytesThisPacket;
            ProcessPacketStatus ret = ProcessPacketStatus.PacketDone;

            if (streamInfo.DataLength != 0 && streamInfo.DataReceived == streamInfo.DataLength)
            {
                ret = ProcessStreamPacket(streamInfo);

                if (ret == ProcessPacketStatus.OutputFull)
                {
                    // Restores the state from before this packet so its reprocessing rebuilds the
                    // same PES.
                    streamInfo.DataLength = previousDataLength;
                    streamInfo.DataReceived = previousDataReceived;
                }

                else
                {
                    streamInfo.DataLength = -1;
                }
            }

            return ret;
        }

        /// <summary>
        /// Parses the PES header at the start of Data: byte 0 must have top bits 10, byte 1 holds
        /// the PTS/DTS flags, and byte 2 holds the header data length. The payload after the header
        /// goes to HandleStreamBytes. Overflowed PES chunks skip parsing and are passed raw.
        /// </summary>
        private ProcessPacketStatus ProcessStreamPacket(Stream_PIDInfo streamInfo)
        {
            if (streamInfo.Stream.Codec == Codec.Unknown)
            {
                return ProcessPacketStatus.PacketDone;
            }

            if (streamInfo.DataOverflow)
            {
                DecoderStatus status = HandleStreamBytes(streamInfo.Stream, streamInfo.Data, 0, streamInfo.DataReceived, BufferPosition);

                if (status == DecoderStatus.OutputFull)
                {
                    return ProcessPacketStatus.OutputFull;
                }

                return ProcessPacketStatus.PacketDone;
            }

            if ((streamInfo.Data[0] & 0xc0) != 0x80)
            {
                tracer.WriteLine(TraceType.Warning, "Malformed Stream Packet at {0:x}", BufferPosition);
                return ProcessPacketStatus.InvalidPacketBytes;
            }

            // Ignore all but PTS and DTS bits
            int flags2 = streamInfo.Data[1] & 0xc0;

            // Example: Data[2] = 5 (PTS only) gives headerLength 8.
            int headerLength = 3 + streamInfo.Data[2];

            streamInfo.Stream.IsPtsNew = false;
            streamInfo.Stream.IsDtsNew = false;

            if ((flags2 & 0x80) != 0)
            {
                // The 33-bit PTS is spread over five bytes with marker bits masked out. Dividing
                // by 90 converts 90 kHz ticks to milliseconds, so 90000 ticks become 1000.
                long pts = ((streamInfo.Data[3] & 0x0eL) << 29) | (long)(streamInfo.Data[4] << 22) | ((streamInfo.Data[5] & 0xfeL) << 14) | (long)(streamInfo.Data[6] << 7) | (long)(streamInfo.Data[7] >> 1);
                float ptsFloat = Convert.ToSingle(pts) / 90.0f;

                if (ptsFloat != streamInfo.Stream.Pts && streamInfo.Stream.StreamType == StreamType.Audio && streamInfo.Stream.IsConnected)
                {
                    tracer.WriteLine(TraceType.Information, "Demuxer type {0} oldPts {1} Pts {2}", streamInfo.Stream.StreamType, streamInfo.Stream.Pts, ptsFloat);

                    // For a connected audio stream, a PTS that goes backwards or jumps forward
                    // more than 1000 ms is only logged.
                    if (ptsFloat < streamInfo.Stream.Pts || ptsFloat - 1000.0f > streamInfo.Stream.Pts)
                    {
                        tracer.WriteLine(TraceType.Warning, "Demuxer Audio DISCONTINUITY diff = {0}", ptsFloat - streamInfo.Stream.Pts);
                    }
                }

                streamInfo.Stream.Pts = ptsFloat;
                streamInfo.Stream.IsPtsNew = true;

                // DTS is read only when PTS is also present, taken from the five bytes after it.
                if ((flags2 & 0x40) != 0)
                {
                    long dts = ((streamInfo.Data[8] & 0x0eL) << 29) | (long)(streamInfo.Data[9] << 22) | ((streamInfo.Data[10] & 0xfeL) << 14) | (long)(streamInfo.Data[11] << 7) | (long)(streamInfo.Data[12] >> 1);
                    float dtsFloat = Convert.ToSingle(dts) / 90.0f;

                    streamInfo.Stream.Dts = dtsFloat;
                    streamInfo.Stream.IsDtsNew = true;
                }
            }

            StreamType streamType = streamInfo.Stream.StreamType;

            if (streamType == StreamType.Video)
            {
                streamInfo.Stream.RateLocked = true;
            }

            tracer.WriteLine(TraceType.Information, "Complete PES found on pid {0} length {1} PTS {2}", streamInfo.PID, streamInfo.DataReceived, streamInfo.Stream.Pts);

            // Passes the payload after the header. BufferPosition is the offset of the packet
            // being processed, which for a flush triggered by the next payload start is the packet
            // after the PES data.
            DecoderStatus decoderStatus = HandleStreamBytes(streamInfo.Stream, streamInfo.Data, headerLength, streamInfo.DataReceived - headerLength, BufferPosition);

            if (decoderStatus == DecoderStatus.OutputFull)
            {
                return ProcessPacketStatus.OutputFull;
            }

            return ProcessPacketStatus.PacketDone;
        }

        /// <summary>
        /// Overridable delivery point; an OutputFull result here travels back up to Demux.
        /// </summary>
        protected virtual DecoderStatus HandleStreamBytes(MpegStreamDefinition stream, byte[] data, int offset, int length, long position)
        {
            DecoderStatus decoderStatus = stream.HandleBytes(data, offset, length, position);

            if (stream.IsConnected && stream.StreamType == StreamType.Audio)
            {
                tracer.WriteLine(TraceType.Information, "HandleStreamBytes pid {0} length {1} position {2} status {3}", stream.Id, length, position, decoderStatus);
            }

            return decoderStatus;
        }

        /// <summary>
        /// Rejects the whole list if any section has a table id other than 0 or repeats the last
        /// accepted version. Otherwise, for a current PAT, each program's PID is registered.
        /// </summary>
        private void ProcessPAT(PSI_PIDInfo info, PsiList psiList)
        {
            long packetPosition = BufferPosition;

            foreach (ProgramSpecificInfo psi in psiList.Sections)
            {
                if (psi.TableId != 0)
                {
                    tracer.WriteLine(TraceType.Warning, "PAT table id != 0 at {0:x}", packetPosition);
                    return;
                }

                if (psi.Version == patVersion)
                {
                    tracer.WriteLine(TraceType.Information, "Duplicate PAT version at {0:x}", packetPosition);
                    return;
                }

            }

            tracer.WriteLine(TraceType.Information, "Found NEW PAT version {0} at {1:x}", psiList.Sections[0].Version, packetPosition);
            // Recorded before the current check, so the version is kept even when the table is not
            // applied.
            patVersion = psiList.Sections[0].Version;

            ProgramSpecificInfo lastsection = psiList.Sections[psiList.Sections.Count - 1];

            if (!lastsection.IsCurrent)
            {
                tracer.WriteLine(TraceType.Information, "Non-current PAT at {0:x}", packetPosition);
                return;
            }

            foreach (ProgramSpecificInfo psi in psiList.Sections)
            {
                // Each program entry is 4 bytes: a 16-bit program number, then 3 reserved bits and
                // a 13-bit PID. The bound keeps every entry whole; for example DataLength 12 gives
                // dataLimit 8 and entries at 0 and 4.
                int dataLimit = psi.DataLength - 4;              // Ignore the CRC remember

                byte[] data = psi.Data;

                for (int index = 0; index < dataLimit - 3; index += 4)
                {
                    int programNumber = (data[index] << 8) + data[index + 1];
                    int programPID = ((data[index + 2] & 0x1f) << 8) + data[index + 3];

                    // Program 0 names the network PID; every other program names its PMT PID. An
                    // existing entry for that PID is replaced, losing its state.
                    if (programNumber == 0)
                    {
                        pidList[programPID] = new PIDInfo(programPID, NetworkPacketHandler);
                    }

                    else
                    {
                        pidList[programPID] = new PMT_PIDInfo(programPID, PsiPacketHandler, ProcessPMT, programNumber);
                    }
                }
            }

            OnProgramAssociationFound();
        }

        /// <summary>
        /// Validates like ProcessPAT but uses the version stored on this PMT entry. It then reads
        /// the PCR PID, skips the program descriptors, and walks 5-byte stream entries: stream
        /// type, 13-bit PID and 12-bit ES info length.
        /// </summary>
        private void ProcessPMT(PSI_PIDInfo info, PsiList psiList)
        {
            long packetPosition = BufferPosition;

            PMT_PIDInfo pmtInfo = info as PMT_PIDInfo;

            foreach (ProgramSpecificInfo psi in psiList.Sections)
            {
                if (psi.TableId != 2)
                {
                    tracer.WriteLine(TraceType.Warning, "PMT table id != 2 at {0:x}", packetPosition);
                    return;
                }

                if (psi.Version == pmtInfo.Version)
                {
                    tracer.WriteLine(TraceType.Information, "Duplicate PMT version at {0:x}", packetPosition);
                    return;
                }
            }

            tracer.WriteLine(TraceType.Information, "Found New PMT version {0} on pid {1} program {2} at {3:x}", psiList.Sections[0].Version, pmtInfo.PID, pmtInfo.ProgramNumber, packetPosition);
            pmtInfo.Version = psiList.Sections[0].Version;

            ProgramSpecificInfo lastsection = psiList.Sections[psiList.Sections.Count - 1];

            if (!lastsection.IsCurrent)
            {
                tracer.WriteLine(TraceType.Information, "Non-current PMT at {0:x}", packetPosition);
                return;
            }

            foreach (ProgramSpecificInfo psi in psiList.Sections)
            {
                int dataLimit = psi.DataLength - 4;              // Ignore the CRC remember

                byte[] data = psi.Data;

                if (dataLimit < 4)
                {
                    tracer.WriteLine(TraceType.Warning, "PMT table too small at {0:x}", packetPosition);
                    continue;
                }

                pmtInfo.PCR_PID = ((data[0] & 0x1f) << 8) + data[1];
                // 12-bit program_info_length; those program-level descriptors are skipped.
                int programInfoLength = ((data[2] & 0x0f) << 8) + data[3];
                int offset = 4 + programInfoLength;

                if (offset > dataLimit)
                {
                    tracer.WriteLine(TraceType.Warning, "Program Info overran PMT table at {0:x}", packetPosition);
                    continue;
                }

                while (offset < dataLimit)
                {
                    if (offset + 5 > dataLimit)
                    {
                        tracer.WriteLine(TraceType.Warning, "Stream Info header overran PMT table at {0:x}", packetPosition);
                        break;
                    }

                    int streamType = data[offset];
                    int streamPID = ((data[offset + 1] & 0x1f) << 8) + data[offset + 2];

                    int esInfoPrefix = ((data[offset + 3] & 0x04) << 8) + data[offset + 4];
                    tracer.WriteLine(TraceType.Information, esInfoPrefix.ToString());

                    // 12-bit ES_info_length: for example, bytes 0xF0 0x06 give 6 descriptor bytes.
                    int esInfoLength = ((data[offset + 3] & 0x0f) << 8) + data[offset + 4];

                    tracer.WriteLine(TraceType.Information, "Program {0} Stream {1} Type {2:x} mapped", pmtInfo.ProgramNumber, streamPID, streamType);
                    Stream_PIDInfo streamInfo = new Stream_PIDInfo(streamPID, StreamPacketHandler, pmtInfo.ProgramNumber, streamType);

                    // Added only when the PID is not yet registered, so a repeated or updated PMT
                    // keeps existing stream reassembly state.
                    if (!pidList.ContainsKey(streamPID))
                    {
                        pidList[streamPID] = streamInfo;
                    }

                    offset += 5;

                    if (offset + esInfoLength > dataLimit)
                    {
                        tracer.WriteLine(TraceType.Warning, "Program Info overran PMT table at {0:x}", packetPosition);
                        break;
                    }

                    if (streamInfo != null && esInfoLength > 0)
                    {
                        ProgramStreamMapEntry programMapEntry = streamInfo.ProgramStreamMapEntry;

                        // The descriptor bytes are kept whole; the loop below then walks them as
                        // tag, length and body, reading only tags 0x05 and 0x0a.
                        programMapEntry.Descriptor = new byte[esInfoLength];
                        Buffer.BlockCopy(data, offset, programMapEntry.Descriptor, 0, esInfoLength);

                        int tagLength;

                        for (int tagOffset = offset, tagLimit = offset + esInfoLength; tagOffset + 2 <= tagLimit; tagOffset += tagLength)
                        {
                            int tag = data[tagOffset];
                            tagLength = data[tagOffset + 1];
                            tagOffset += 2;

                            if (tagOffset + tagLength > tagLimit)
                            {
                                tracer.WriteLine(TraceType.Warning, "Program Map Descriptor overran PMT table at {0:x}", packetPosition);
                                break;
                            }

                            switch (tag)
                            {
                                case 0x05:
                                    if (tagLength >= 4)
                                    {
                                        // Registration descriptor: a 4-byte big-endian format
                                        // identifier.
                                        programMapEntry.RegistrationId = (((long)data[tagOffset]) << 24) + (((long)data[tagOffset + 1]) << 16) + (((long)data[tagOffset + 2]) << 8) + data[tagOffset + 3];
                                    }
                                    break;

                                case 0x0a:
                                    if (tagLength >= 3)
                                    {
                                        // Language descriptor: the first three body bytes form the
                                        // language code.
                                        programMapEntry.Lang = Encoding.ASCII.GetString(data, tagOffset, 3);
                                    }
                                    break;
                            }
                        }
                    }

                    // Steps past this entry's descriptors to the next stream entry.
                    offset += esInfoLength;
                }       // while (offset < dataLimit)
            }       // foreach section
        }

        /// <summary>
        /// Marks the instance disposed; later calls change nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer runs Dispose(false); the public Dispose prevents it by suppressing
        /// finalization.
        /// </summary>
        ~MpegTsSplitter()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Complete means the buffer is used up and needs a fresh read. InvalidBytes means sync
        /// failed at bufferOffset, PartialPacket means too few bytes to check sync, OutputFull
        /// means a stream's output is full, and End means the stream has ended.
        /// </summary>
        private enum DemuxBufferStatus
        {
            Complete,
            InvalidBytes,
            PartialPacket,
            OutputFull,
            End,
        }
    }
}
