/*
 * Appends timestamped lines to a per-day log file in the TEMP folder, or C:\temp if TEMP is unset,
 * and echoes each message to the console. The writer opens in the constructor, flushes on every
 * write, and is released by Close.
 */
using System;
using System.IO;

namespace PelvoBex.Classes
{
    public class SimpleLogger
    {
        private readonly StreamWriter _streamWriter;

        public SimpleLogger()
        {
            string tempPath = Environment.GetEnvironmentVariable("TEMP");
            if (tempPath == null)
                tempPath = @"C:\temp";

            // The name is fixed at construction, so a logger that runs past midnight keeps writing
            // to the first day's file.
            string fileName = "RenriRel" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            _streamWriter = new StreamWriter(Path.Combine(tempPath, fileName), true);
            _streamWriter.AutoFlush = true;
        }

        public void Close()
        {
            _streamWriter?.Close();
        }

        public void Log(string message)
        {
            // The lock keeps the timestamp and message from concurrent callers on one line.
            lock (_streamWriter)
            {
                _streamWriter.Write(DateTime.Now.ToString("HH-mm-ss.fff"));
                _streamWriter.Write(": ");
                _streamWriter.WriteLine(message);
            }

            Console.WriteLine(message);
        }
    }
}
