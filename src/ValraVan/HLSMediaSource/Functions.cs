/*
 * Static helpers that load a packaged application resource into a byte array and write part of a
 * byte buffer to the debug output as comma-separated hex pairs.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace ValraVan.HLSMediaSource {
    public class Functions {

        /// <summary>
        /// Resolves streamName as a relative resource URI, sizes the buffer to the whole stream
        /// length, reads it, then disposes the stream.
        /// </summary>
        public static Byte[] ReadBytesFromStream(String streamName) {
            Byte[] buffer;
            var uri = new Uri(streamName, UriKind.Relative);
            var info = Application.GetResourceStream(uri);
            buffer = new Byte[info.Stream.Length];
            info.Stream.Read(buffer, 0, (int)info.Stream.Length);
            info.Stream.Dispose();
            return buffer;
        }

        /// <summary>
        /// Prints count bytes starting at offset, and every byte, the last included, is followed by
        /// a comma: 0x0A and 0xFF print as "0A,FF,".
        /// </summary>
        public static void writeBufferInfoToDebug(Byte[] Buffer, int offset, int count) {
            StringBuilder hexLine = new StringBuilder();
            for (int i = 0; i < count; i++) {
                hexLine.Append(byteAsHex(Buffer[i + offset]));
                hexLine.Append(",");
            }
            System.Diagnostics.Debug.WriteLine(hexLine.ToString());

        }

        private static String byteAsBinary(Byte b) {
            return Convert.ToString(b, 2).PadLeft(8, '0');
        }

        /// <summary>
        /// The "X" format writes 10 as "A", and the padding turns it into "0A".
        /// </summary>
        private static String byteAsHex(Byte b) {
            return b.ToString("X").PadLeft(2, '0');
        }

    }
}
