/*
 * Tests MpegTsSplitter on a real one-second sample segment and on copies of it altered packet by
 * packet: inserted garbage, duplicates, null and unknown PIDs, a PMT split over two packets, a
 * transport error, a program filter and a restart through MoveTo. Demuxed drives a splitter as a
 * caller would, connecting a handler to every stream found and recording each PES payload with its
 * PTS and DTS, so an altered run can be compared with an unaltered reference run. Small helpers
 * cut the sample into 188-byte packets and read or rewrite header fields. PsiList, private-stream
 * codec detection and an empty live source are tested on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mpeg2Codecs;
using ValraVan.HLSMediaSource;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HLSMediaSource.Tests
{
    public class MpegTsSplitterTests
    {
        const int PacketSize = 188;
        /// <summary>
        /// The PES stream_id values the splitter reports as StreamDefinition.Id for the sample's
        /// streams.
        /// </summary>
        const int VideoId = 0xe0, AudioId = 0xc0, PrivateStream1 = 0xbd;
        /// <summary>
        /// The PIDs in the sample's packet headers, as Pid() reads them back.
        /// </summary>
        const int VideoPid = 0x100, AudioPid = 0x101, PmtPid = 0x1000;

        // 1 s of 32x32 H.264 and mono AAC ('eng'), made with ffmpeg.
        static readonly byte[] Sample = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "samples", "segment0.ts"));

        /// <summary>
        /// A splitter as a caller drives it, with a handler connected to each stream found.
        /// </summary>
        class Demuxed
        {
            public readonly MpegTsSplitter Splitter;
            public readonly List<StreamDefinition> Streams = new List<StreamDefinition>();
            /// <summary>
            /// Keyed by stream Id; each entry is one PES payload, copied out of the handler's
            /// array.
            /// </summary>
            public readonly Dictionary<int, List<byte[]>> Payloads = new Dictionary<int, List<byte[]>>();
            /// <summary>
            /// For each payload, {Pts, Dts} in ms, with -1 where that timestamp was not new for the
            /// PES.
            /// </summary>
            public readonly Dictionary<int, List<float[]>> Timestamps = new Dictionary<int, List<float[]>>();
            public bool ProgramAssociationFound;
            /// <summary>
            /// Lets a test refuse a payload with OutputFull; by default every payload is accepted.
            /// </summary>
            public Func<byte[], DecoderStatus> Decoder = bytes => DecoderStatus.Ok;

            public Demuxed(byte[] ts, int program = -1)
            {
                Splitter = new MpegTsSplitter(new MemSource(ts), program);
                Splitter.ProgramAssociationFound += (sender, e) => ProgramAssociationFound = true;
                Splitter.StreamFound += (sender, e) =>
                {
                    Streams.Add(e.StreamDefinition);
                    e.StreamDefinition.Connect(HandleBytes);
                };
            }

            DecoderStatus HandleBytes(StreamDefinition stream, byte[] data, int offset, int length, long position)
            {
                var bytes = new byte[length];
                Buffer.BlockCopy(data, offset, bytes, 0, length);

                // A refused payload is not recorded, so a payload offered again is recorded only
                // once.
                if (Decoder(bytes) == DecoderStatus.OutputFull)
                {
                    return DecoderStatus.OutputFull;
                }

                if (!Payloads.ContainsKey(stream.Id))
                {
                    Payloads[stream.Id] = new List<byte[]>();
                    Timestamps[stream.Id] = new List<float[]>();
                }

                Payloads[stream.Id].Add(bytes);
                Timestamps[stream.Id].Add(new[] { stream.IsPtsNew ? stream.Pts : -1, stream.IsDtsNew ? stream.Dts : -1 });
                return DecoderStatus.Ok;
            }

            /// <summary>
            /// Demuxes until End; returns how often Demux stopped on OutputFull.
            /// </summary>
            public int DemuxToEnd()
            {
                int outputFull = 0;
                DemuxStatus status;

                // Any status other than End or OutputFull, such as InvalidBytes or SourceEmpty,
                // fails the test.
                while ((status = Splitter.Demux()) != DemuxStatus.End)
                {
                    Assert.Equal(DemuxStatus.OutputFull, status);
                    outputFull++;
                }

                return outputFull;
            }
        }

        static List<byte[]> Packets(byte[] ts)
        {
            // Integer division drops trailing bytes short of a full packet.
            return Enumerable.Range(0, ts.Length / PacketSize).Select(i => ts.Skip(i * PacketSize).Take(PacketSize).ToArray()).ToList();
        }

        static int Pid(byte[] packet)
        {
            // The 13-bit PID is the low 5 bits of byte 1 followed by byte 2; e.g. 0x41, 0x00 gives
            // 0x100.
            return ((packet[1] & 0x1f) << 8) + packet[2];
        }

        static bool IsPayloadStart(byte[] packet)
        {
            // payload_unit_start_indicator: the packet starts a PES or, for PSI, carries a
            // pointer_field.
            return (packet[1] & 0x40) != 0;
        }

        static byte[] WithPid(byte[] packet, int pid)
        {
            var copy = (byte[])packet.Clone();
            // Keeps the top three flag bits of byte 1 and replaces the PID; e.g. 0x1fff puts 0x1f
            // in byte 1's low bits and 0xff in byte 2.
            copy[1] = (byte)((copy[1] & 0xe0) | (pid >> 8));
            copy[2] = (byte)pid;
            return copy;
        }

        /// <summary>
        /// A packet whose adaptation field stuffs it out around the given payload.
        /// </summary>
        static byte[] StuffedPacket(int pid, bool payloadStart, int continuityCounter, byte[] payload)
        {
            // The 0xff fill doubles as adaptation-field stuffing.
            var packet = Enumerable.Repeat((byte)0xff, PacketSize).ToArray();
            packet[0] = 0x47;
            packet[1] = (byte)((payloadStart ? 0x40 : 0) | (pid >> 8));
            packet[2] = (byte)pid;
            // 0x30 means adaptation field plus payload, and the continuity counter sits in the low
            // 4 bits, so 16 wraps to 0.
            packet[3] = (byte)(0x30 | (continuityCounter & 0x0f));
            // adaptation_field_length counts the bytes after itself up to the payload: 188 minus 4
            // header bytes, the length byte and the payload; e.g. a 10-byte payload gives 173.
            packet[4] = (byte)(PacketSize - 5 - payload.Length);
            // All adaptation flags are clear, so the rest of the field is stuffing.
            packet[5] = 0;
            // The payload fills the packet's tail, right after the stuffing.
            payload.CopyTo(packet, PacketSize - payload.Length);
            return packet;
        }

        static Demuxed DemuxAll(byte[] ts, int program = -1)
        {
            var demuxed = new Demuxed(ts, program);
            demuxed.DemuxToEnd();
            return demuxed;
        }

        [Fact]
        public void DemuxFindsTheProgramItsStreamsAndTheirPesPayloads()
        {
            var demuxed = DemuxAll(Sample);

            Assert.True(demuxed.ProgramAssociationFound);
            // ProgramList holds the program numbers from the PAT; the sample has only program 1.
            Assert.Equal(new[] { 1 }, demuxed.Splitter.ProgramList);
            Assert.Equal(2, demuxed.Streams.Count);
            var video = demuxed.Streams.Single(s => s.Id == VideoId);
            Assert.Equal(StreamType.Video, video.StreamType);
            Assert.Equal(Codec.H264, video.Codec);
            var audio = demuxed.Streams.Single(s => s.Id == AudioId);
            Assert.Equal(StreamType.Audio, audio.StreamType);
            Assert.Equal(Codec.Aac, audio.Codec);
            Assert.Equal("eng", audio.Language);

            // Unbounded video PES, each handed on when the next starts: an access unit behind its delimiter.
            int videoPesStarts = Packets(Sample).Count(p => Pid(p) == VideoPid && IsPayloadStart(p));
            // The last video PES has no next start, so End leaves it unreported, one payload fewer
            // than start packets.
            Assert.Equal(videoPesStarts - 1, demuxed.Payloads[VideoId].Count);
            Assert.All(demuxed.Payloads[VideoId], p => Assert.Equal(new byte[] { 0, 0, 0, 1, 9 }, p.Take(5)));
            // Timestamps are 90 kHz ticks divided by 90 to give ms; e.g. 133200 ticks is 1480 ms.
            Assert.Equal(new[] { 133200 / 90f, 126000 / 90f }, demuxed.Timestamps[VideoId][0]);

            // Bounded audio PES, the last one ending in the last two packets: whole ADTS frames that fill the payload exactly.
            Assert.Equal(Packets(Sample).Count(p => Pid(p) == AudioPid && IsPayloadStart(p)), demuxed.Payloads[AudioId].Count);
            Assert.All(demuxed.Payloads[AudioId], p =>
            {
                int frame = 0;
                while (frame < p.Length)
                {
                    // Each ADTS frame starts with the 12-bit sync 0xfff; its 13-bit frame_length,
                    // spread over bytes 3 to 5, includes the header, so adding it reaches the next
                    // frame.
                    Assert.Equal(0xfff, (p[frame] << 4) + (p[frame + 1] >> 4));
                    frame += ((p[frame + 3] & 0x03) << 11) + (p[frame + 4] << 3) + (p[frame + 5] >> 5);
                }
                // Landing exactly on p.Length shows the payload is whole frames, with nothing cut
                // off or appended.
                Assert.Equal(p.Length, frame);
            });
            // Audio PES carry only a PTS here, so the DTS slot is -1.
            Assert.Equal(new[] { 131110 / 90f, -1 }, demuxed.Timestamps[AudioId][0]);
        }

        [Fact]
        public void OutputFullHandsTheSamePesAgainOnTheNextDemux()
        {
            var reference = DemuxAll(Sample);
            var demuxed = new Demuxed(Sample);
            byte[] refused = null;
            // Refuses each payload the first time it is offered and accepts it when the identical
            // bytes return, so each payload costs exactly one OutputFull.
            demuxed.Decoder = bytes =>
            {
                if (refused == null)
                {
                    refused = bytes;
                    return DecoderStatus.OutputFull;
                }
                Assert.Equal(refused, bytes);
                refused = null;
                return DecoderStatus.Ok;
            };

            int outputFull = demuxed.DemuxToEnd();

            // The same payloads in the same order as an undisturbed run, with one OutputFull per
            // payload.
            Assert.Equal(reference.Payloads, demuxed.Payloads);
            Assert.Equal(demuxed.Payloads.Values.Sum(p => p.Count), outputFull);
        }

        [Fact]
        public void GarbageBetweenPacketsIsSkipped()
        {
            var reference = DemuxAll(Sample);
            var packets = Packets(Sample);
            // 100 zero bytes after packet 20 break the 188-byte spacing, forcing a resync.
            packets.Insert(20, new byte[100]);
            var trace = new TraceCapture();
            var demuxed = DemuxAll(packets.SelectMany(p => p).ToArray());
            trace.Dispose();

            // Only the last payloads are compared; those around the inserted bytes are not
            // checked.
            Assert.Equal(reference.Payloads[VideoId].Last(), demuxed.Payloads[VideoId].Last());
            Assert.Equal(reference.Payloads[AudioId].Last(), demuxed.Payloads[AudioId].Last());
            // The splitter traces at Warning: its resync lines are written, its Information lines are not.
            Assert.Contains(trace.Lines, l => l.StartsWith("MpegTsSplitter: Resyncing at "));
            Assert.DoesNotContain(trace.Lines, l => l.StartsWith("MpegTsSplitter: Demux status"));
        }

        [Theory]
        [InlineData(true, DemuxStatus.End)]
        [InlineData(false, DemuxStatus.InvalidBytes)]
        public void BytesWithNoPacketStartRaiseNoPacketStart(bool continueDemux, DemuxStatus expected)
        {
            // 1000 zero bytes hold no 0x47 sync byte, so the whole source is reported in one
            // NoPacketStart at position 0.
            var splitter = new MpegTsSplitter(new MemSource(new byte[1000]), -1);
            var raised = new List<long[]>();
            splitter.NoPacketStart += (object sender, long position, long bytesWithoutPacket, ref bool cont) =>
            {
                raised.Add(new[] { position, bytesWithoutPacket });
                cont = continueDemux;
            };

            Assert.Equal(expected, splitter.Demux());
            Assert.Equal(new[] { new long[] { 0, 1000 } }, raised);
        }

        public enum Change { DuplicatePacket, NullAndUnknownPidPackets, PmtSplitOverTwoPackets }

        [Theory]
        [InlineData(Change.DuplicatePacket)]
        [InlineData(Change.NullAndUnknownPidPackets)]
        [InlineData(Change.PmtSplitOverTwoPackets)]
        public void PacketsThatAddNothingLeaveThePayloadsAsTheyWere(Change change)
        {
            var reference = DemuxAll(Sample);
            var packets = Packets(Sample);
            // The first audio packet that continues a PES, so each change lands inside a payload.
            int audio = packets.FindIndex(p => Pid(p) == AudioPid && !IsPayloadStart(p));
            int pmt = packets.FindIndex(p => Pid(p) == PmtPid);

            switch (change)
            {
                case Change.DuplicatePacket:
                    // A repeat with the same continuity counter must be dropped, so the payloads
                    // stay as they were.
                    packets.Insert(audio + 1, packets[audio]);
                    break;

                case Change.NullAndUnknownPidPackets:
                    // 0x1fff is the null PID and 0x0123 is in neither PAT nor PMT; packets on
                    // either must add nothing.
                    packets.Insert(audio, WithPid(packets[audio], 0x1fff));
                    packets.Insert(audio, WithPid(packets[audio], 0x0123));
                    break;

                case Change.PmtSplitOverTwoPackets:
                    // The section begins after the 4-byte header and the pointer_field at byte 4,
                    // so at byte 5; its size is 3 plus section_length from bytes 6 and 7.
                    byte[] section = packets[pmt].Skip(5).Take(3 + (((packets[pmt][6] & 0x0f) << 8) + packets[pmt][7])).ToArray();
                    int continuityCounter = packets[pmt][3] & 0x0f;
                    // Every PMT packet goes, so the PMT reaches the splitter only through the two
                    // packets built below.
                    packets.RemoveAll(p => Pid(p) == PmtPid);
                    // Inserted at pmt before the start packet, so it ends up second; a counter of
                    // 15 plus 1 wraps to 0 in StuffedPacket.
                    packets.Insert(pmt, StuffedPacket(PmtPid, false, continuityCounter + 1, section.Skip(10).ToArray()));
                    // The start packet: pointer_field 0, then the first 10 section bytes, so the
                    // header and section_length arrive in this packet and the rest in the next.
                    packets.Insert(pmt, StuffedPacket(PmtPid, true, continuityCounter, new byte[] { 0 }.Concat(section.Take(10)).ToArray()));
                    break;
            }

            var demuxed = DemuxAll(packets.SelectMany(p => p).ToArray());

            // Both streams found shows the PMT was reassembled from its two packets.
            Assert.Equal(2, demuxed.Streams.Count);
            Assert.Equal(reference.Payloads, demuxed.Payloads);
        }

        [Fact]
        public void PacketWithTransportErrorIsDropped()
        {
            var reference = DemuxAll(Sample);
            var packets = Packets(Sample);
            int audio = packets.FindIndex(p => Pid(p) == AudioPid && !IsPayloadStart(p));
            // 0x80 in byte 1 is transport_error_indicator.
            packets[audio][1] |= 0x80;

            var demuxed = DemuxAll(packets.SelectMany(p => p).ToArray());

            Assert.Equal(reference.Payloads[VideoId], demuxed.Payloads[VideoId]);
            // The dropped packet belongs to the first audio PES, so that payload is lost and the
            // rest match.
            Assert.Equal(reference.Payloads[AudioId].Skip(1), demuxed.Payloads[AudioId]);
        }

        /// <summary>
        /// -1 takes every program; the sample's only program is 1, so choosing 2 finds no streams
        /// at all.
        /// </summary>
        [Theory]
        [InlineData(-1, 2)]
        [InlineData(1, 2)]
        [InlineData(2, 0)]
        public void OnlyTheChosenProgramsStreamsAreHandedOn(int program, int streams)
        {
            var demuxed = DemuxAll(Sample, program);

            Assert.Equal(streams, demuxed.Streams.Count);
            Assert.Equal(streams, demuxed.Payloads.Count);
        }

        [Fact]
        public void MoveToRestartsDemuxAtThatPacket()
        {
            var reference = DemuxAll(Sample);
            var demuxed = DemuxAll(Sample);
            demuxed.Payloads.Clear();

            // 20 * 188 lies on a packet boundary.
            Assert.True(demuxed.Splitter.MoveTo(20 * PacketSize));
            demuxed.DemuxToEnd();

            var all = reference.Payloads[VideoId];
            var later = demuxed.Payloads[VideoId];
            // After MoveTo, the recorded payloads are a tail of the full run's: at least one, but
            // not all.
            Assert.InRange(later.Count, 1, all.Count - 1);
            Assert.Equal(all.Skip(all.Count - later.Count), later);
            // A position past the end is refused.
            Assert.False(demuxed.Splitter.MoveTo(Sample.Length + PacketSize));
        }

        static byte[] Section(int sectionNumber, int lastSectionNumber)
        {
            // table_id 2, section_length 13, version 3 current, 4 data bytes, then the CRC.
            return new byte[] { 0x02, 0xb0, 13, 0, 1, 0xc7, (byte)sectionNumber, (byte)lastSectionNumber, 1, 2, 3, 4, 0xc1, 0xc2, 0xc3, 0xc4 };
        }

        [Fact]
        public void PsiListTakesSectionsUntilTheLastAndStopsAtStuffing()
        {
            // Two 16-byte sections, each followed by one 0xff, so bytes 16 and 33 are stuffing.
            var bytes = Section(0, 1).Concat(new byte[] { 0xff }).Concat(Section(1, 1)).Concat(new byte[] { 0xff }).ToArray();
            var list = new PsiList();
            // 10 bytes stop partway through the first section, past its header.
            int offset = 0, bytesLeft = 10;

            list.AddBytes(bytes, ref offset, ref bytesLeft);
            Assert.True(list.IsPartial);
            bytesLeft = bytes.Length - offset;
            list.AddBytes(bytes, ref offset, ref bytesLeft);
            // The first section ends at 16 and the stuffing byte there stops the loop unread;
            // section 0 of last 1 leaves the list partial.
            Assert.Equal(16, offset);
            Assert.True(list.IsPartial);

            // AddBytes leaves stuffing unread, so the test steps over it itself.
            offset = 17;
            bytesLeft = bytes.Length - offset;
            list.AddBytes(bytes, ref offset, ref bytesLeft);
            // Completion stops the loop, leaving the trailing 0xff unread: offset 33, 1 byte left.
            Assert.Equal(new[] { 33, 1 }, new[] { offset, bytesLeft });
            Assert.True(list.IsComplete);
            Assert.False(list.IsPartial);
            var section = list.Sections[1];
            // 0xc7 gives version 3, current; 16 bytes minus the 8-byte header leaves 8.
            Assert.Equal(new[] { 2, 3, 8 }, new[] { section.TableId, section.Version, section.DataLength });
            Assert.True(section.IsCurrent);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xc1, 0xc2, 0xc3, 0xc4 }, section.Data);

            // section_length 8 is below the minimum of 9.
            var notASection = new byte[] { 0x02, 0xb0, 8, 0, 1, 0xc7, 0, 0, 0, 0, 0, 0 };
            offset = 0;
            bytesLeft = notASection.Length;
            Assert.Throws<ArgumentOutOfRangeException>(() => new PsiList().AddBytes(notASection, ref offset, ref bytesLeft));
        }

        [Theory]
        [InlineData(0x81, 0L, Codec.Ac3)]
        [InlineData(0x86, 0x41432d33L, Codec.Ac3)]
        [InlineData(0x86, 0L, Codec.Unknown)]
        public void PrivateStreamIsAc3ByRegistrationOrStreamType(int streamType, long registrationId, Codec codec)
        {
            var stream = new MpegStreamDefinition(PrivateStream1);
            // Either stream_type 0x81 or the registration id marks AC-3; with neither, the codec
            // stays Unknown, and Language is copied in every case.
            stream.FindTSPrivateStreamCodec(new ProgramStreamMapEntry { RegistrationId = registrationId, Lang = "deu" }, streamType);

            Assert.Equal(codec, stream.Codec);
            Assert.Equal("deu", stream.Language);
        }

        /// <summary>
        /// A source that is not fixed length and never has data, like a live feed that has not
        /// grown yet.
        /// </summary>
        class EmptyLiveSource : ISource
        {
            public long Position { get { return 0; } }
            public bool IsFixedLength { get { return false; } }
            public int NextData(byte[] buffer, int offset, int length) { return 0; }
            public void Dispose() { }
        }

        [Fact]
        public void LiveSourceWithNoDataLeavesDemuxSourceEmpty()
        {
            // With IsFixedLength false, reading 0 bytes means more may come, so Demux reports
            // SourceEmpty rather than End.
            Assert.Equal(DemuxStatus.SourceEmpty, new MpegTsSplitter(new EmptyLiveSource(), -1).Demux());
        }
    }
}
