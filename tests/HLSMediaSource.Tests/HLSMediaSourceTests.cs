/*
 * Tests the HLS-side helpers: playlist retrieval end to end against a local HttpListener,
 * MemSource reading, seeking and cloning, NAL unit joining, resource reading, hex trace output and
 * the user file directory. Retrieve does the HTTP work for the playlist tests. It finds a free
 * port, serves exactly one request with the given playlist or a 404, and returns the args the
 * retriever's completion event delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValraVan.HLSMediaSource;
using Xunit;

namespace HLSMediaSource.Tests
{
    public class HLSMediaSourceTests
    {
        /// <summary>
        /// Retrieves http://127.0.0.1:port/live/index.m3u8 from a server that answers it with the
        /// playlist given, or with 404 when there is none.
        /// </summary>
        static RetrievePlaylistCompletedEventArgs Retrieve(string playlist, out string baseAddress)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            using (var server = new HttpListener())
            using (var completed = new ManualResetEventSlim())
            {
                server.Prefixes.Add(baseAddress);
                server.Start();
                RetrievePlaylistCompletedEventArgs result = null;
                var retriever = new PlaylistRetriever(baseAddress + "live/index.m3u8");
                retriever.RetrievePlaylistCompleted += (sender, e) =>
                {
                    result = e;
                    completed.Set();
                };

                retriever.Start();
                // GetContext blocks until the retriever's request arrives, so Start must come
                // first; only this one request is served.
                var context = server.GetContext();
                Assert.Equal("/live/index.m3u8", context.Request.Url.AbsolutePath);
                if (playlist == null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    var body = Encoding.UTF8.GetBytes(playlist);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                // Closing the response ends it so the retriever can finish; for null the 404 goes
                // out with no body.
                context.Response.Close();

                // Waits at most 30 s, so a retriever that never completes fails the test instead
                // of hanging it.
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
                return result;
            }
        }

        [Fact]
        public void PlaylistIsRetrievedWithItsSegmentsResolved()
        {
            string baseAddress;
            // The segment lines resolve against .../live/index.m3u8 three ways: relative to the
            // live folder, rooted at the server, and absolute. CRLF endings and a blank line must
            // not disturb parsing.
            var result = Retrieve("#EXTM3U\r\n#EXT-X-TARGETDURATION:10\r\n#EXTINF:9.5,\r\nsegment0.ts\r\n\r\n#EXTINF:10,title\r\n/other/segment1.ts\r\n#EXTINF:4.25,\r\nhttp://media.example.com/segment2.ts\r\n#EXT-X-ENDLIST\r\n", out baseAddress);

            Assert.True(result.Success);
            Assert.Equal("", result.ErrorMessage);
            Assert.Equal(new[] { baseAddress + "live/segment0.ts", baseAddress + "other/segment1.ts", "http://media.example.com/segment2.ts" },
                result.Playlist.Items.Select(i => i.Uri.ToString()));
            // Each duration comes from the #EXTINF before its segment; the title after the comma
            // is ignored.
            Assert.Equal(new[] { 9.5, 10, 4.25 }, result.Playlist.Items.Select(i => i.Duration));
        }

        /// <summary>
        /// An ENDLIST-only playlist parses to no items, and a 404 fails the download; both leave
        /// Playlist null.
        /// </summary>
        [Theory]
        [InlineData("#EXTM3U\n#EXT-X-ENDLIST\n", "No items were found in the playlist")]
        [InlineData(null, "Could not download playlist from server")]
        public void PlaylistThatGivesNoItemsFails(string playlist, string errorMessage)
        {
            string baseAddress;
            var result = Retrieve(playlist, out baseAddress);

            Assert.False(result.Success);
            Assert.Equal(errorMessage, result.ErrorMessage);
            Assert.Null(result.Playlist);
        }

        [Fact]
        public void MemSourceReadsAndSeeksWithinItsData()
        {
            var source = new MemSource(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            var buffer = new byte[60];

            // 100 bytes come back as 60, then the remaining 40, then 0 at the end.
            Assert.Equal(60, source.NextData(buffer, 0, 60));
            Assert.Equal(59, buffer[59]);
            Assert.Equal(40, source.NextData(buffer, 0, 60));
            Assert.Equal(99, buffer[39]);
            Assert.Equal(0, source.NextData(buffer, 0, 60));

            // From the start, 99 is reachable, but moving on to 100 or back to -1 is refused and
            // Position stays 99.
            source.SeekToStart();
            Assert.True(source.SeekOffset(99));
            Assert.False(source.SeekOffset(1));
            Assert.False(source.SeekOffset(-100));
            Assert.Equal(99, source.Position);
            // 99 - 49 = 50.
            Assert.True(source.SeekOffset(-49));
            Assert.Equal(50, source.Position);

            // The clone reads from byte 0 while the original stays at 50.
            var clone = source.Clone();
            Assert.Equal(1, clone.NextData(buffer, 0, 1));
            Assert.Equal(0, buffer[0]);
            Assert.Equal(50, source.Position);

            // A second Dispose must not throw.
            source.Dispose();
            source.Dispose();
        }

        [Fact]
        public void NALUnitsAreJoinedInListOrder()
        {
            var header = new MpegPESHeader();
            var args = new NALUSReceivedEventArgs(header, new List<NALUnit> { new NALUnit(new byte[] { 1, 2, 3 }), new NALUnit(new byte[] { 4, 5, 6, 7, 8 }) });

            // The bytes of both units, joined in list order with nothing between them.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, args.NALUStream);
            Assert.Same(header, args.PESHeader);
        }

        [Fact]
        public void ResourceIsReadWholeFromTheApplicationFolder()
        {
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            // Written under AppContext.BaseDirectory, where Application.GetResourceStream looks up
            // resource paths.
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "resource.bin"), bytes);

            Assert.Equal(bytes, Functions.ReadBytesFromStream("resource.bin"));
        }

        [Fact]
        public void BufferInfoIsWrittenAsHexToTheDebugOutput()
        {
            using (var trace = new TraceCapture())
            {
                // Offset 1, count 2 picks 0x0a and 0xff, written as uppercase hex, each followed
                // by a comma, on one line.
                Functions.writeBufferInfoToDebug(new byte[] { 1, 0x0a, 0xff, 2 }, 1, 2);

                Assert.Equal(new[] { "0A,FF," }, trace.Lines);
            }
        }

        [Fact]
        public void UserFileDirectoryIsCreatedUnderTheApplicationData()
        {
            // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so a fresh temp folder
            // makes the expected path known. The assembly disables test parallelization, so no
            // other test runs while this process-wide state changes.
            var home = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            GlobalSettings.ProgramName = "HLSMediaSourceTests";

            Assert.Equal(Path.Combine(home, "HLSMediaSourceTests"), GlobalSettings.UserFileDirectory);
            Assert.True(Directory.Exists(Path.Combine(home, "HLSMediaSourceTests")));
        }
    }
}
