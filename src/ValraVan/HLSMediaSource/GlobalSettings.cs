/*
 * Process-wide static settings: a program name that callers assign, and a per-user data directory
 * built from that name.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace ValraVan.HLSMediaSource {
    public class GlobalSettings {

        public const String ExceptionLogFileName = "ExceptionLog.txt";

        private static String programName;
        private static String userFileDirectory;

        public static String ProgramName {
            get {
                return programName;
            }
            set {
                programName = value;
            }
        }


        /// <summary>
        /// On the first read, the path is built as the application-data folder plus ProgramName,
        /// and the folder is created if it is missing. The path is then cached, so ProgramName must
        /// be set before this read; changing it later has no effect.
        /// </summary>
        public static String UserFileDirectory {
            get {
                if (userFileDirectory == null) {
                    var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    userFileDirectory = System.IO.Path.Combine(folder, ProgramName);

                    // Create UserFileDirectory if it does not already exist
                    if (!Directory.Exists(userFileDirectory)) {
                        Directory.CreateDirectory(userFileDirectory);
                    }
                }
                return userFileDirectory;
            }
        }

    }
}
