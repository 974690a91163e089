/*
 * Downloads playlist text from a URI asynchronously, parses it into an M3U8Playlist and reports
 * the outcome through one completion event. Start begins the request; the completion handler
 * raises RetrievePlaylistCompleted with either the parsed playlist or an error message.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace ValraVan.HLSMediaSource {
    public class PlaylistRetriever {

        private string SourceURI;

        public event EventHandler<RetrievePlaylistCompletedEventArgs> RetrievePlaylistCompleted;

        public PlaylistRetriever(string sourceURI) {
            SourceURI = sourceURI;
        }


        /// <summary>
        /// Each call creates its own WebClient, so every Start issues a separate download;
        /// subscribe to the event before calling.
        /// </summary>
        public void Start() {

            var wc = new WebClient();
            wc.DownloadStringCompleted += wcPlaylist_DownloadStringCompleted;
            wc.DownloadStringAsync(new Uri(SourceURI));
        }


        private void wcPlaylist_DownloadStringCompleted(Object sender, DownloadStringCompletedEventArgs e) {

            RetrievePlaylistCompletedEventArgs args;

            // Cancellation, a transport error and an empty body all produce the same
            // download-failure message.
            if (!e.Cancelled && e.Error == null && !String.IsNullOrEmpty(e.Result)) {

                var playlist = new M3U8Playlist(SourceURI);
                playlist.BuildByParsingString(e.Result);
 
                // A playlist that parses but has no items is reported as a failure, with a null
                // playlist.
                if (playlist.Items.Count > 0) {
                    args = new RetrievePlaylistCompletedEventArgs(true, "", playlist);
                } else {
                    args = new RetrievePlaylistCompletedEventArgs(false, "No items were found in the playlist", null);
                }
            }
            else {
                args = new RetrievePlaylistCompletedEventArgs(false, "Could not download playlist from server", null);
            }
            if (RetrievePlaylistCompleted != null) {
                RetrievePlaylistCompleted(this, args);
            }
        }
    }
}
