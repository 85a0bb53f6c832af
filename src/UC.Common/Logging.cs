/*
 * Appends timestamped lines to log files. FileName fixes a path as absolute, and FileLoggerTarget
 * appends one line for each call. Logger sends each message to every registered target while
 * holding one lock, so writes within the process don't interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UC.Common.IO
{
    public class FileName
    {
        public string Path { get; private set; }

        public static FileName FromPathString(string path)
        {
            // A relative path is resolved against the current directory at the time of this call.
            return new FileName { Path = System.IO.Path.GetFullPath(path) };
        }
    }
}

namespace UC.Common.Logging
{
    public class FileLoggerTarget
    {
        private readonly UC.Common.IO.FileName fileName;

        public FileLoggerTarget(UC.Common.IO.FileName fileName)
        {
            this.fileName = fileName;
        }

        public void Write(string level, string message)
        {
            // The file is opened and closed on every call and created if missing; the time is
            // local time.
            File.AppendAllText(fileName.Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }

    public static class Logger
    {
        /// <summary>
        /// The list is also the lock that guards adding targets and writing.
        /// </summary>
        private static readonly List<FileLoggerTarget> Targets = new List<FileLoggerTarget>();

        public static void AddTarget(FileLoggerTarget target)
        {
            lock (Targets)
            {
                Targets.Add(target);
            }
        }

        public static void Trace(string message)
        {
            Write("TRACE", message);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Exception(Exception ex)
        {
            // ToString includes the exception type, message, stack trace and inner exceptions.
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            // A slow target holds up writers on other threads, and a target that throws stops the
            // targets after it.
            lock (Targets)
            {
                foreach (var target in Targets)
                {
                    target.Write(level, message);
                }
            }
        }
    }
}
