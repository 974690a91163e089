using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace HLSMediaSource.Tests
{
    /// <summary>
    /// Collects the lines written through Trace and Debug while it is in place.
    /// </summary>
    class TraceCapture : TraceListener
    {
        public readonly List<string> Lines = new List<string>();

        public TraceCapture()
        {
            Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            Lines.Add(message);
        }

        public override void WriteLine(string message)
        {
            Lines.Add(message);
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
