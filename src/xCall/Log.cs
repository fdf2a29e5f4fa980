/*
 * Writes timestamped lines to a log file per weekday, and only if a C:\debug directory exists when
 * Init runs. Init puts the weekday number into the file name and deletes a file last written on an
 * earlier date, so each file holds a single day. W reopens the file when the weekday changes.
 */
using System;
using System.IO;
using System.Threading;

namespace xCall
{
    class Log
    {
        static StreamWriter myStream = null;
        static string myFilename, myOrigFilename;
        static int myToday;

        public static void Init(string filename)
        {
            if (!Directory.Exists("C:\\debug"))
                return;

            try
            {
                myOrigFilename = filename;
                myFilename = filename;
                MakeFilename();

                if (File.Exists(myFilename))
                {
                    FileInfo fi = new FileInfo(myFilename);
                    if (fi.LastWriteTime.Date != DateTime.Now.Date)
                        fi.Delete();
                }

                myStream = new StreamWriter(myFilename, true);
            }
            catch
            {   // only affects logging
            }
        }

        public static void W(string s, params object[] args)
        {
            W(string.Format(s, args));
        }

        public static void W(object o)
        {
            W(o.ToString());
        }

        public static void W(Exception e)
        {
            W("******* Exception: ************ \r{0}\r{1}", e.Message, e.StackTrace.ToString());
        }

        static object thisLock = new object();

        public static void W(string s)
        {
            // When Init did not open a stream, every line is dropped without notice.
            if (myStream == null) return;
            lock (thisLock)
            {
                DateTime now = DateTime.Now;
                if ((int)now.DayOfWeek != myToday)    // day has changed.
                {
                    // The previous StreamWriter is closed once a new one replaces it.
                    StreamWriter old = myStream;
                    Init(myOrigFilename);
                    if (myStream != old)
                        old.Close();
                }

                string t = now.ToString("HH:mm:ss.fff");
                // Each line reads thread id, time, text, for example "7 14:03:22.105 Closing
                // Link".
                myStream.WriteLine("{2} {0} {1}", t, s, Thread.CurrentThread.ManagedThreadId);
                myStream.Flush();
            }
        }

        private static void MakeFilename()
        {
            // Make the filename.
            int today = (int)DateTime.Now.DayOfWeek;
            myToday = today;
            // Every '.' gets the digit. On Tuesday (2), "xcall.log" becomes "xcall2.log" and
            // "a.b.log" becomes "a2.b2.log".
            myFilename = myFilename.Replace(".", String.Format("{0}.", today));
        }
    }
}
