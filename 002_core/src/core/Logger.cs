/*
 * Appends timestamped lines to log.txt beside the running assembly. begin sets the path and writes
 * a run header, end writes the footer, and Log can be called from any thread.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Reflection;

namespace core
{
    static class Logger
    {
        private static readonly object locker = new object();
        private static string logFilePath;
        
        public static void begin()
        {
            logFilePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "log.txt"
            );
            Log("----------------------------------------");
            Log("Begin New Core Run");
        }

        public static void end() {
            Log("End Core Run");
            Log("----------------------------------------");
        }

        public static void Log(string message)
        {
            // Any failure is swallowed so that logging never breaks the caller, including a call
            // before begin, while the path is still null.
            try
            {
                // Serializes appends from concurrent callers.
                lock (locker)
                {
                    using (StreamWriter logWriter = File.AppendText(logFilePath))
                    {
                        logWriter.WriteLine("[{0}]: {1}", DateTime.Now.ToString("yyyy/MM/dd hh:mm:ss.ff"), message);
                    }
                }
            }
            catch { }
        }
    }
}
