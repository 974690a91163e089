/*
 * Reassembles PSI sections that arrive split across transport packet payloads. AddBytes first
 * gathers the 3-byte section header and reads section_length from it to learn the full size, then
 * gathers the rest into one reused buffer. Each finished section is copied into a
 * ProgramSpecificInfo, and the list is complete once a section's section_number equals its
 * last_section_number. The caller feeds each payload in turn and checks IsComplete; offset and
 * bytesLeft come back advanced past what was taken.
 */
using System;
using System.Collections.Generic;

namespace Mpeg2Codecs
{
    /// <summary>
    /// The sections of one PSI table, gathered as their bytes arrive over packets.
    /// </summary>
    public class PsiList
    {
        private const int SectionHeaderLength = 3;
        private const int MinimumSectionLength = 9;
        /// <summary>
        /// 1021 plus the 3 header bytes sizes the section buffer at 1024.
        /// </summary>
        private const int MaximumSectionLength = 1021;
        private const byte StuffingTableId = 0xff;

        private List<ProgramSpecificInfo> sections = new List<ProgramSpecificInfo>();
        private byte[] section = new byte[SectionHeaderLength + MaximumSectionLength];
        private int sectionReceived;
        private int sectionSize;
        private bool isComplete;

        public bool IsPartial
        {
            // True from the first byte taken until the last section is in.
            get { return !isComplete && (sectionReceived != 0 || sections.Count != 0); }
        }

        public bool IsComplete
        {
            get { return isComplete; }
        }

        public IList<ProgramSpecificInfo> Sections
        {
            get { return sections; }
        }

        /// <summary>
        /// Takes section bytes, moving offset on and bytesLeft down, until the last section is in or
        /// stuffing starts.
        /// </summary>
        public void AddBytes(byte[] buffer, ref int offset, ref int bytesLeft)
        {
            while (bytesLeft > 0 && !isComplete)
            {
                // Checked only at a section boundary: a 0xff where a table_id would start means
                // stuffing, and those bytes are left unread for the caller.
                if (sectionReceived == 0 && buffer[offset] == StuffingTableId)
                {
                    break;
                }

                // Reads to the end of the header first, then to the end of the section; e.g.
                // section_length 13 makes sectionSize 16, so after 3 bytes, 13 more are wanted.
                int wanted = (sectionSize == 0 ? SectionHeaderLength : sectionSize) - sectionReceived;
                int count = Math.Min(wanted, bytesLeft);

                Buffer.BlockCopy(buffer, offset, section, sectionReceived, count);
                sectionReceived += count;
                offset += count;
                bytesLeft -= count;

                if (sectionSize == 0 && sectionReceived == SectionHeaderLength)
                {
                    // The low 4 bits of byte 1 followed by byte 2; e.g. 0xb0, 13 gives 13.
                    int sectionLength = ((section[1] & 0x0f) << 8) + section[2];

                    if (sectionLength < MinimumSectionLength || sectionLength > MaximumSectionLength)
                    {
                        // Below 9 there is no room for the 5 bytes after section_length plus the
                        // 4-byte CRC.
                        throw new ArgumentOutOfRangeException("section_length", sectionLength, "Not a PSI section");
                    }

                    sectionSize = SectionHeaderLength + sectionLength;
                }

                else if (sectionReceived == sectionSize)
                {
                    // The section buffer is reused for the next section, so ProgramSpecificInfo
                    // copies what it keeps.
                    sections.Add(new ProgramSpecificInfo(section, sectionSize));

                    // section_number == last_section_number
                    isComplete = section[6] == section[7];
                    // Zeroing both makes the next pass start a new header, or stop on stuffing.
                    sectionReceived = 0;
                    sectionSize = 0;
                }
            }
        }
    }

    /// <summary>
    /// One PSI section: Data holds the bytes after its 8-byte header, through the CRC.
    /// </summary>
    public class ProgramSpecificInfo
    {
        private const int HeaderLength = 8;

        public ProgramSpecificInfo(byte[] section, int sectionSize)
        {
            TableId = section[0];
            // version_number is bits 1 to 5 of byte 5; e.g. 0xc7 gives version 3, with bit 0 set
            // for current.
            Version = (section[5] >> 1) & 0x1f;
            IsCurrent = (section[5] & 0x01) != 0;
            // e.g. sectionSize 16 leaves 8 bytes: the data and the 4-byte CRC.
            DataLength = sectionSize - HeaderLength;
            Data = new byte[DataLength];
            Buffer.BlockCopy(section, HeaderLength, Data, 0, DataLength);
        }

        public int TableId { get; private set; }

        public int Version { get; private set; }

        /// <summary>
        /// current_next_indicator.
        /// </summary>
        public bool IsCurrent { get; private set; }

        public byte[] Data { get; private set; }

        public int DataLength { get; private set; }
    }
}
