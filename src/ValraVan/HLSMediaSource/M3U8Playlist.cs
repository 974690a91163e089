using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValraVan.HLSMediaSource {
    /// <summary>
    /// The media segments of an M3U8 playlist, each address resolved against the playlist's own.
    /// </summary>
    public class M3U8Playlist {

        private Uri sourceUri;

        public List<M3U8PlaylistItem> Items { get; private set; }

        public M3U8Playlist(string sourceUri) {
            this.sourceUri = new Uri(sourceUri);
            Items = new List<M3U8PlaylistItem>();
        }

        /// <summary>
        /// Each line that is neither blank nor a '#' tag is a segment; "#EXTINF:duration,title" before
        /// it gives its duration in seconds.
        /// </summary>
        public void BuildByParsingString(String playlist) {
            double duration = 0;
            foreach (var rawLine in playlist.Split('\n')) {
                var line = rawLine.Trim();
                if (line.StartsWith("#EXTINF:")) {
                    var value = line.Substring("#EXTINF:".Length).Split(',')[0];
                    duration = Double.Parse(value, CultureInfo.InvariantCulture);
                } else if (line.Length > 0 && !line.StartsWith("#")) {
                    Items.Add(new M3U8PlaylistItem(new Uri(sourceUri, line), duration));
                    duration = 0;
                }
            }
        }

    }

    public class M3U8PlaylistItem {

        public Uri Uri { get; private set; }
        public double Duration { get; private set; }

        public M3U8PlaylistItem(Uri uri, double duration) {
            Uri = uri;
            Duration = duration;
        }

    }
}
