// Stand-in for the Silverlight host runtime, which can't run here: only the one host call this
// library makes, Application.GetResourceStream. Silverlight reads the resource from the application
// package; this reads the file at that relative path under the folder the program runs from.
using System;
using System.IO;
using System.Windows.Resources;

namespace System.Windows {
    public class Application {

        /// <summary>
        /// Returns null when there is no such resource, as Silverlight does.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource) {
            var path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString);
            if (!File.Exists(path)) {
                return null;
            }
            return new StreamResourceInfo(File.OpenRead(path));
        }

    }
}

namespace System.Windows.Resources {
    public class StreamResourceInfo {

        public Stream Stream { get; private set; }

        public StreamResourceInfo(Stream stream) {
            Stream = stream;
        }

    }
}
