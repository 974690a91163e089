/*
 * Downloads the HLS playlist named on the command line, then downloads each listed segment whole
 * and demuxes it with an MpegTsSplitter to tally, for each elementary stream, its PES payloads,
 * payload bytes and first and last PTS. The playlist is retrieved asynchronously: Main blocks on a
 * ManualResetEvent that the completion handler sets after storing the event args. For each
 * segment, the StreamFound handler creates the stream's tally and connects a bytes handler that
 * updates it, so the dictionary fills only while Demux runs; the summary prints once Demux returns
 * End.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Mpeg2Codecs;
using ValraVan.HLSMediaSource;

namespace HLSMediaSource.Example {
    /// <summary>
    /// Retrieves an HLS playlist, then demuxes each of its segments and prints what it found.
    /// </summary>
    class Program {

        /// <summary>
        /// Tally for one stream; FirstPts and LastPts are in milliseconds, like
        /// StreamDefinition.Pts.
        /// </summary>
        class StreamCount {
            public int PesCount;
            public long PayloadBytes;
            public float FirstPts;
            public float LastPts;
        }

        static int Main(string[] args) {
            if (args.Length != 1) {
                Console.WriteLine("usage: HLSMediaSource.Example <playlist address, http:// or file://>");
                return 1;
            }

            RetrievePlaylistCompletedEventArgs result = null;
            using (var completed = new ManualResetEvent(false)) {
                var retriever = new PlaylistRetriever(args[0]);
                retriever.RetrievePlaylistCompleted += (sender, e) => {
                    result = e;
                    completed.Set();
                };
                retriever.Start();
                // Waits with no timeout; result is assigned before Set, so it is non-null once
                // WaitOne returns.
                completed.WaitOne();
            }

            if (!result.Success) {
                Console.WriteLine(result.ErrorMessage);
                return 1;
            }

            var web = new WebClient();
            foreach (var item in result.Playlist.Items) {
                Console.WriteLine("{0} ({1} s)", item.Uri, item.Duration);

                // A fresh dictionary per segment, so tallies never carry over from one segment to
                // the next.
                var counts = new Dictionary<StreamDefinition, StreamCount>();
                var splitter = new MpegTsSplitter(new MemSource(web.DownloadData(item.Uri)), -1);
                splitter.StreamFound += (sender, e) => {
                    counts[e.StreamDefinition] = new StreamCount();
                    e.StreamDefinition.Connect((stream, data, offset, length, position) => {
                        var count = counts[stream];
                        // The post-increment compares the old count, so only the first payload of
                        // a stream records FirstPts.
                        if (count.PesCount++ == 0) {
                            count.FirstPts = stream.Pts;
                        }
                        count.LastPts = stream.Pts;
                        count.PayloadBytes += length;
                        return DecoderStatus.Ok;
                    });
                };
                // The handler above returns Ok every time, so the loop just keeps calling Demux
                // until End.
                while (splitter.Demux() != DemuxStatus.End) {
                }

                Console.WriteLine("  programs: {0}", String.Join(", ", splitter.ProgramList));
                foreach (var pair in counts) {
                    var stream = pair.Key;
                    Console.WriteLine("  stream 0x{0:x2} {1} {2} language '{3}': {4} PES, {5} payload bytes, PTS {6:F1} to {7:F1} ms",
                        stream.Id, stream.StreamType, stream.Codec, stream.Language, pair.Value.PesCount, pair.Value.PayloadBytes, pair.Value.FirstPts, pair.Value.LastPts);
                }
            }
            return 0;
        }

    }
}
