/*
 * Writes timestamped, tab-separated lines to a rotating set of files named Log_ plus a timestamp,
 * all in one directory and guarded by a single lock. Init creates the directory path, stores the
 * settings and opens the first file through init. init closes any open writer and prunes the
 * oldest files before opening a new one. Log formats and writes each line, flushes on errors and
 * on every sixteenth line, and starts a new file once the line count reaches s_maxLines. Before a
 * file is open, or after Close, Log discards everything, and errors while creating, deleting or
 * writing are swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace Britetec.Util
{
    /// <summary>
    /// Gives a file based logger
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Setup path and style of logging
        /// </summary>
        /// <param name="directory">Path to logging files</param>
        /// <param name="debug">Output debug messages or not</param>
        /// <param name="maxFiles">Maxiumum number of files at the same time</param>
        public static void Init(string directory, bool debug, int maxFiles)
        {
            lock (s_mutex)
            {
                try
                {
                    // Builds the path one backslash-separated level at a time, starting from the
                    // first segment, and creates each missing level. A path without backslashes
                    // creates nothing here, though cleanup creates the whole directory later.
                    string[] dirs = directory.Split('\\');
                    string curDirTree = dirs[0];
                    for (int index = 1; index < dirs.Length; index++)
                    {
                        curDirTree += "\\" + dirs[index];
                        if (!Directory.Exists(curDirTree))
                        {
                            Directory.CreateDirectory(curDirTree);
                        }
                    }
                }
                catch
                {
                    // Do nothing in the off-chance that the logging directory can't be created 
                }

                // The settings are stored even when creating the directories failed.
                s_directory = directory;
                s_debug = debug;
                s_maxFiles = maxFiles;

                init(true);
            }
        }

        private static void init(bool first)
        {
            try
            {
                // Closing first lets a rollover release the previous file before the next one is
                // opened.
                close();
                cleanup(s_directory, s_maxFiles);
                // Name of the file being replaced, quoted in the rollover message. On the first
                // call s_fileName is empty, so prev is empty too.
                string prev = s_fileName.Substring(s_fileName.LastIndexOf("\\") + 1);
                // Each new file gets a fresh millisecond timestamp, so file names sort in creation
                // order.
                s_fileName = s_directory + "\\Log_" + GetCompactTimeStamp() + ".log";
                s_writer = new StreamWriter(s_fileName);
                // The opening message is written with count 0, so it is flushed at once and the
                // count becomes 1.
                s_lineCount = 0;

                if (first)
                {
                    // Log takes s_mutex again. The lock is reentrant, so calls from Init and from
                    // Log's own rollover do not block.
                    Log(LogType.Info, "Starting new log file");
                }
                else
                {
                    Log(LogType.Info, "Starting next log file, for preceeding logs see {0}", prev);
                }

            }
            catch
            {
                
                // Do nothing if the log file can't be opened
            }
        }

        /// <summary>
        /// Close the file for logging
        /// </summary>
        public static void Close()
        {
            lock (s_mutex)
            {
                close();
            }
        }

        private static void close()
        {
            // Makes up to three attempts and sleeps 200 ms after each failing Close. If all three
            // fail, s_writer still holds the old writer and init then replaces it.
            for (int i = 0; i < 3; ++i)
            {
                if (s_writer == null)
                {
                    break;
                }

                try
                {
                    if (s_writer != null)
                    {
                         s_writer.Close();
                    }
                    s_writer = null;
                }
                catch
                {
                    Thread.Sleep(200); // Try again on vista
                    continue;
                }

                break;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", MessageId = "System.Int32.ToString", Justification = "To be resolved")]        
        private static void cleanup(string directory, int maxFiles)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The timestamped names sort oldest first, so the oldest files are deleted. With
                // maxFiles 5 and 7 files, count is 2: the two oldest go, leaving 5 before init
                // opens a sixth. When maxFiles is at or above the file count, nothing is deleted.
                string[] files = Directory.GetFiles(directory, "Log_*.log");
                Array.Sort(files);
                int count = files.Length - maxFiles;
                foreach (string file in files)
                {
                    if (count <= 0)
                    {
                        break;
                    }
                    count--;
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // Do nothing if delete fails
                    }
                }
            }
            catch
            {
                
                // Do nothing if directory access fails
            }
        }

        private static string GetCompactTimeStamp()
        {
            DateTime now = DateTime.Now;
            // Produces the date and time in yyyyMMdd_HHmmss form followed by three-digit
            // milliseconds, which keeps file names sortable and distinct per millisecond.
            return string.Format(
                CultureInfo.CurrentCulture,
                "{0}_{1:D3}", 
                now.ToString("yyyyMMdd_HHmmss", CultureInfo.CurrentCulture),
                now.Millisecond);
        }

          private static string GetTimeStamp()
        {
            return GetTimeStamp(DateTime.Now);
        }

        /// <summary>
        /// Gets a timestamp tuned for the logging GUI
        /// </summary>
        /// <param name="time">The time to print</param>
        /// <returns>A timestamp string</returns>
        public static string GetTimeStamp(DateTime time)
        {
            // Gives the same moment in readable form with a dot and three-digit milliseconds. It
            // is used as the first column of every log line.
            return string.Format(
                "{0}.{1:D3}",
                time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture),
                time.Millisecond);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "To be resolved")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "To be resolved")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1305:SpecifyIFormatProvider", Justification = "To be resolved")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "System.IO.StreamWriter.#ctor", Justification = "To be resolved")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
            MessageId = "Britetec.Util.Logger.Log(Britetec.Util.Logger.LogType,System.String,System.Object[])", Justification = "Logger is for debugging purpose. Description shouldn't be localized.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
            Justification = "format is checked for null upon entering.")]
        public static void Log(LogType type, string format, params object[] args)
        {
            lock (s_mutex)
            {
                // Debug entries are dropped unless Init was called with debug set to true.
                if (!s_debug && type == LogType.Debug)
                {
                    return;
                }

                if (s_writer != null)
                {
                    try
                    {
                        string text;
                        // Without args the format is written as it is, so braces in a plain
                        // message are not treated as placeholders.
                        if (args.Length > 0)
                        {
                            text = string.Format(format, args);
                        }
                        else
                        {
                            text = format;
                        }

                        if (s_writer != null)
                        {
                            // Each line holds the timestamp, a tab, the type in brackets, a tab
                            // and then the text.
                            s_writer.WriteLine(string.Format("{0}\t[{1}]\t{2}", GetTimeStamp(), type.ToString(), text));
                            
                            // Always flush Error log type to file 
                            if(type==LogType.Error || (s_lineCount % 16 )==0)
                            {
                                s_writer.Flush();
                            }
                            s_lineCount++;

                            // At 32 * 1024 lines the file is flushed. init then closes it, prunes
                            // old files and opens the next, whose first line names the previous
                            // file.
                            if (s_lineCount >= s_maxLines)
                            {
                                s_writer.Flush();
                                init(false);
                            }
                        }

                        return;
                    }
                    catch (Exception e)
                    {
                        //
                        // Write an error on fail, then blaze through.
                        //
                        try
                        {
                            // A failing format or write leaves a note in the file, and the note
                            // still counts toward rollover.
                            if (s_writer != null)
                            {
                                s_writer.WriteLine("Failed to write log line: " + e.Message);
                                s_writer.Flush();
                            }
                            s_lineCount++;

                            if (s_lineCount >= s_maxLines)
                            {
                                init(false);
                            }
                        }
                        catch
                        {
                            // Do nothing in the off-chance that the actual attempt to write log is failing
                        }

                        return;
                    }
                }
            }
        }

        private static readonly object s_mutex = new object();
        private static string s_directory = "";
        private static int s_maxFiles = 0;
        private static int s_maxLines = 32 * 1024;
        private static int s_lineCount = 0;
        private static string s_fileName = "";
        private static StreamWriter s_writer = null;

        // Change to true to enable debugging messages
        // This enables logging of every event message sent to a publisher, which may severely impact performance
        private static bool s_debug = false;

        /// <summary>
        /// Logging type enums
        /// </summary>
        public enum LogType
        {
            /// <summary>
            /// Debugging messages
            /// </summary>
            Debug,
            /// <summary>
            /// Informative messages
            /// </summary>
            Info,
            /// <summary>
            /// Warnings
            /// </summary>
            Warning,
            /// <summary>
            /// Error messages
            /// </summary>
            Error
        }
    }
}
