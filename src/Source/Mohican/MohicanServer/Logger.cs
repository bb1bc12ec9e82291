using System;
using System.IO;

namespace MohicanCore
{
    /// <summary>
    /// This class writes time-stamped lines to the log file, from any thread
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Log file writer, null while logging is off
        /// </summary>
        private static StreamWriter m_Writer;

        /// <summary>
        /// Monitor object of the writer
        /// </summary>
        private static readonly object m_Lock = new object();

        /// <summary>
        /// This function opens the log file for appending, if logging is enabled
        /// </summary>
        public static bool Initialize(string FileName, bool Enabled)
        {
            lock(m_Lock)
            {
                m_Writer = null;
                if(!Enabled)
                    return true;
                try
                {
                    m_Writer = new StreamWriter(FileName, true);
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// This function writes a time-stamped line to the log
        /// </summary>
        public static void WriteLog(string Text)
        {
            lock(m_Lock)
            {
                if(m_Writer != null)
                    m_Writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + Text);
            }
        }

        /// <summary>
        /// This function writes the buffered lines to the log file
        /// </summary>
        public static void Flush()
        {
            lock(m_Lock)
            {
                if(m_Writer != null)
                    m_Writer.Flush();
            }
        }

        /// <summary>
        /// This function closes the log file
        /// </summary>
        public static void Shutdown()
        {
            lock(m_Lock)
            {
                if(m_Writer != null)
                    m_Writer.Close();
                m_Writer = null;
            }
        }
    }
}
