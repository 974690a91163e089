/*
 * Result of a playlist retrieval, read-only to callers: a success flag, an error message and the
 * parsed playlist.
 */
using System;
using System.Runtime.Serialization.Json;


namespace ValraVan.HLSMediaSource {
    public class RetrievePlaylistCompletedEventArgs : EventArgs {

        public bool Success { get; private set; }
        public String ErrorMessage { get; private set; }
        public M3U8Playlist Playlist { get; private set; }

        /// <summary>
        /// PlaylistRetriever passes an empty message on success and a null playlist on failure.
        /// </summary>
        public RetrievePlaylistCompletedEventArgs(bool success, string strErrorText, M3U8Playlist playlist) {
            this.ErrorMessage = strErrorText;
            this.Success = success;
            this.Playlist = playlist;
        }

    }
}
