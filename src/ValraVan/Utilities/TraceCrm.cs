using System;
using System.Diagnostics;

namespace ValraVan.Utilities {
    /// <summary>
    /// Severity of a trace line, the most severe first.
    /// </summary>
    public enum TraceType {
        Error,
        Warning,
        Important,
        Information,
    }

    /// <summary>
    /// Writes one class's trace lines through System.Diagnostics.Trace, prefixed with the class's
    /// name; only lines at or above the level's severity are written.
    /// </summary>
    public class TraceCrm {

        private String className;
        private TraceType level;

        public TraceCrm(Type type) : this(type, TraceType.Warning) {
        }

        public TraceCrm(Type type, TraceType level) {
            this.className = type.Name;
            this.level = level;
        }

        public void WriteLine(TraceType type, String format, params object[] args) {
            if (type <= level) {
                Trace.WriteLine(className + ": " + String.Format(format, args));
            }
        }

    }
}
