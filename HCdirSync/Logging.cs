/*
 * Appends timestamped comma-separated rows to a log file, adding a header when the file is empty;
 * Close must be called to flush buffered rows.
 */
using System;
using System.IO;
using System.Linq;

namespace HCdirSync
{
    class Logging
    {
        private FileStream logFile;
        private StreamWriter logWriter;

        public Logging(string logFilePath)
        {
            if (!File.Exists(logFilePath))
            {
                logFile = new FileStream(logFilePath, FileMode.CreateNew, FileAccess.Write);
            }
            else
            {
                logFile = new FileStream(logFilePath, FileMode.Append, FileAccess.Write);
            }
            logWriter = new StreamWriter(logFile);
            // Checked after opening, so an existing empty file also gets the header.
            if (logFile.Length == 0)
            {
                logWriter.WriteLine("ISO8601 timestamp,action,object type,result");
            }
        }

        public void Log(string act, string obj, string res)
        {
            // Timestamp includes milliseconds and the local UTC offset.
            logWriter.WriteLine("{0},{1},{2},{3}", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"), act, obj, res);
        }

        public void Close()
        {
            // Closing the writer first flushes buffered rows.
            logWriter.Close();
            logFile.Close();
        }
    }
}
