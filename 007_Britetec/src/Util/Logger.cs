using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Britetec.Util
{
    /// <summary>
    /// Process-wide front end to a single GenericLogger. All calls are silently dropped until Init
    /// has run and again after Close.
    /// </summary>
    public static class Logger
    {
        public enum LogType { Debug, Info, Warning, Error, Information = Info, Trace = Debug, VLM = Info, ERR = Error };

        private static Object s_mutex = new Object();
        private static GenericLogger s_logger = null;

        public static void Init(string directory, bool debug, int maxFiles)
        {
            lock (s_mutex)
            {
                // Only the first Init takes effect. Later calls with another directory or file
                // limit are ignored until Close resets the logger.
                if (s_logger == null)
                {
                    s_logger = new GenericLogger();
                    // Every log file made through this front end starts with the prefix "Log", so
                    // cleanup counts only files named "Log_*.log".
                    s_logger.Init("Log", directory, debug, maxFiles);
                }
            }
        }

        public static void Close()
        {
            lock (s_mutex)
            {
                if (s_logger != null)
                {
                    s_logger.Close();
                    s_logger = null;
                }
            }
        }

        public static void Log(LogType type, string format, params object[] args)
        {
            lock (s_mutex)
            {
                if (s_logger != null)
                   s_logger.Log(type, false, format, args);
            }
        }

        public static void LogAndFlush(LogType type, string format, params object[] args)
        {
            lock (s_mutex)
            {
                if (s_logger != null)
                   s_logger.Log(type, true, format, args);
            }
        }

        public static void EnableDebugMode(bool debug)
        {
            lock (s_mutex)
            {
                if (s_logger != null)
                    s_logger.DebugMode = debug;
            }
        }
    };

    /// <summary>
    /// Standard class for logging purposes.
    /// This class allows you to log messages into a specific directory.
    /// Old log files are determined and deleted based on the parameters passed to the Init function.
    /// </summary>
    public class GenericLogger
    {
        public bool DebugMode { set { m_debug = value; } }

        #region Methods
        /// <summary>
        /// Initializes log directory.
        /// </summary>
        /// <param name="prefix">
        /// Each files logged by this class starts with the prefix followed by a timestamp.
        /// </param>
        /// <param name="directory">
        /// If this class shall be used then a directory should be provided.
        /// </param>
        /// <param name="debug">
        /// If false then logging for loglevel "debug" is disabled, otherwise it is enabled.
        /// </param>
        /// <param name="maxFiles">
        /// The maximum number of files sharing the same prefix in the directory. If the directory contains more then
        /// the oldest files are deleted until only maxFiles is present.
        /// </param>
        public void Init(string prefix, string directory, bool debug, int maxFiles)
        {
            // The lock keeps Log calls from another thread out while the directory, limits and
            // writer are swapped in.
            lock (m_mutex)
            {
                m_fileNamePrefix = prefix;
                
                // create directory if it doesn't exist yet
                try
                {
                    // use '\\' as separator
                    string[] directories = directory.Split('\\');
                    // The path is rebuilt one level at a time so each missing parent gets created.
                    // The first part, e.g. "C:", is never created itself.
                    string currentPath = directories[0];
                    for (int i = 1; i < directories.Length; ++i)
                    {
                        currentPath += '\\' + directories[i];

                        if (!System.IO.Directory.Exists(currentPath))
                            System.IO.Directory.CreateDirectory(currentPath);
                    }
                }
                catch
                {
                }

                m_directory = directory;
                m_debug = debug;
                m_maxFiles = maxFiles;
                // Any open writer is closed before the old files are pruned and a new file is
                // opened.
                init(true);
            }
        }

        /// <summary>
        /// Closes the current file, prunes old files and opens a new time-stamped one. A failure
        /// leaves m_writer null, and Log then does nothing, because it only writes when a writer
        /// exists.
        /// </summary>
        private void init(bool first)
        {
            try
            {
                close();

                cleanup(m_directory, m_maxFiles);

                // Keeps the short name of the previous file so the new file can point back to it.
                // On the first call m_fileName is empty and this gives "".
                string oldName = m_fileName.Substring(m_fileName.LastIndexOf("\\") + 1);
                // Example: prefix "Log" at 14:03:07.045 on 5 March 2021 gives
                // "Log_20210305_140307_045.log". Two rotations within the same millisecond would
                // reuse the same name.
                m_fileName = m_directory + "\\" + m_fileNamePrefix + "_" + GetCompactTimeStamp(DateTime.Now) + ".log";
                m_writer = new StreamWriter(m_fileName);

                // The header line logged just below counts toward the new file's line limit.
                m_lineCount = 0;

                if (first)
                    Log(Logger.LogType.Info, true, "Starting new log file");
                else
                    Log(Logger.LogType.Info, true, "Starting next log file, for preceeding logs see {0}", oldName);
            }
            catch
            {
                // nothing else we can do, just try again when next message gets logged
            }
        }

        /// <summary>
        /// Closes log file.
        /// </summary>
        public void Close()
        {
            lock (m_mutex)
            {
                close();
            }
        }

        /// <summary>
        /// Makes up to three attempts to flush and close the writer, sleeping 200 ms after each
        /// failure. If all three fail, m_writer keeps its old value.
        /// </summary>
        private void close()
        {
            // wait a while (within another 200ms) before failing to close writer
            for (int i = 0; i < 3; ++i)
            {
                if (m_writer == null)
                    return;

                try
                {
                    if (m_writer != null)
                    {
                        m_writer.Flush();
                        m_writer.Close();
                    }

                    m_writer = null;
                }
                catch
                {
                    System.Threading.Thread.Sleep(200);
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Deletes the oldest files with this prefix until at most maxFiles remain. The count is
        /// taken before the new file is created, so there can be maxFiles + 1 files once the new
        /// one exists.
        /// </summary>
        private void cleanup(string directory, int maxFiles)
        {
            try
            {
                if (!System.IO.Directory.Exists(directory))
                    System.IO.Directory.CreateDirectory(directory);

                string[] files = System.IO.Directory.GetFiles(directory, m_fileNamePrefix + "_*.log");
                // Sorting by name is also sorting by age, because the time stamp is fixed-width
                // and ordered from year to millisecond.
                Array.Sort(files);
                // if list contains more than maxFiles then delete beginning from oldest file
                int delCount = files.Length - maxFiles;
                foreach (string file in files)
                {
                    if (delCount <= 0)
                        break;

                    // delCount is one file down the road, however if the file deletion fails
                    // (e.g. because the file is still in use) then we are not able to free space,
                    // thus we must try again on next cleanup run
                    delCount--;

                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            catch
            {
                // nothing to do
            }

        }

        /// <summary>
        /// Generates a timestamp of the format "YYYYMMDD_HHmmss_FFF".
        /// </summary>
        /// <param name="time">The time to format.</param>
		/// <returns>A string holding the time-stamp.</returns>
        public static string GetCompactTimeStamp(DateTime time)
        {
            // Millisecond is padded to three digits so that names still sort by time.
            string str = String.Format("{0}_{1:D3}", time.ToString("yyyyMMdd_HHmmss"), time.Millisecond);
            return str;
        }

        /// <summary>
        /// Generates a timestamp of the format "YYYY-MM-DD HH:mm:ss.fff".
        /// This timestamp should only be used for file logging!
        /// </summary>
        /// <param name="time">The time to format.</param>
		/// <returns>A string holding the time-stamp.</returns>
        public static string GetTimeStamp(DateTime time)
        {
            string str = String.Format("{0}.{1:D3}", time.ToString("yyyy-MM-dd HH:mm:ss"), time.Millisecond);
            return str;
        }

        /// <summary>
        /// Writes a message to a text file.
        /// When the maximum number of lines is reached, a new log file is started.
        /// </summary>
        /// <param name="type">Type of this log message.</param>
        /// <param name="flush">If true, the file is flushed in this call. Normally this is not necessary and can slow down the application.</param>
        /// <param name="format">Format of the message following the StringFormat-Rules.</param>
        /// <param name="args">Variable number of arguments, according to the Format.</param>
        public void Log(Logger.LogType type, bool flush, string format, params object[] args)
        {
            lock (m_mutex)
            {
                // Debug messages are dropped before any formatting work when debug mode is off.
                if (!m_debug && (type == Logger.LogType.Debug))
                    return;

                if (m_writer != null)
                {
                    try
                    {
                        string message;
                        // With no arguments the text is written as is, so braces in a plain
                        // message do not make String.Format throw.
                        if (args.Length > 0)
                            message = String.Format(format, args);
                        else
                            message = format;

                        if (m_writer != null)
                        {
                            m_writer.WriteLine(String.Format("{0}\t[{1}]\t{2}",
                                GetTimeStamp(DateTime.Now), type.ToString(), message));

                            // Error lines are always flushed, so they reach disk even if the
                            // process is killed. Other lines are flushed on every 16th line (0,
                            // 16, 32, ...) or when the caller asks for it.
                            if (type == Logger.LogType.Error || m_lineCount % 16 == 0 || flush)
                                m_writer.Flush();
                            m_lineCount++;

                            // With m_maxLines at 32768, a file is rotated once it holds 32768
                            // lines, counting its own header line.
                            if (m_lineCount >= m_maxLines)
                            {
                                m_writer.Flush();
                                init(false);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Writing this fallback line may throw again. Any such failure is
                        // swallowed so that logging never throws to the caller.
                        try
                        {
                            if (m_writer != null)
                            {
                                m_writer.WriteLine("Failed to write log line: " + e.Message);
                                m_writer.Flush();
                            }

                            m_lineCount++;

                            if (m_lineCount >= m_maxLines)
                            {
                                init(false);
                            }
                        }
                        catch
                        {
                            // nothing else we can do, just try again when next message gets logged
                        }
                    }
                }
            }
        }
        #endregion

        #region Variables
        private readonly Object m_mutex = new Object();
        private string m_directory = "";
        private int m_maxFiles = 0;
        /// <summary>
        /// Maximum number of lines per log file before rotation.
        /// </summary>
        private int m_maxLines = 32768;
        private int m_lineCount = 0;
        private string m_fileNamePrefix = "";
        private string m_fileName = "";
        private StreamWriter m_writer = null;
        private bool m_debug = false;
        #endregion

    }
}
