/*
 * Appends timestamped lines to a log file under the documents folder, with one lock guarding both
 * the file writes and the set of already-reported error keys; any failure while writing is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KSA;

namespace DebrisSweep {
    // =====================================================================================
    //  LOGGING
    // =====================================================================================
    internal static class Log {
        private static readonly object Gate = new();
        public static readonly string UserDir = Constants.DocumentsFolderPath;
        public static readonly string FilePath = Path.Combine(UserDir, "logs", "DebrisSweep.log");
        private static readonly HashSet<string> Once = new();

        public static void Info(string m) => Write("info", m);
        public static void Error(string m) => Write("ERROR", m);

        public static void ErrorOnce(string key, Exception e) {
            lock (Gate) {
                // Add returns false for a repeated key, so only the first error per key is
                // written; the lock is released before writing.
                if (!Once.Add(key)) return;
            }
            Write("ERROR", $"{key}: {e}");
        }

        private static void Write(string level, string m) {
            try {
                lock (Gate) {
                    // Creates the logs folder on each write; this does nothing if it already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {m}{Environment.NewLine}");
                }
            } catch {
            }
        }
    }
}
