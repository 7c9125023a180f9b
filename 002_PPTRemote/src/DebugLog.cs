/*
 * Keeps a plain-text debug log named DebugLog.txt in the folder given by PPTRemote.mUserDataPath.
 * The constructor creates the file with a header only when it does not exist yet, LogMessageToFile
 * appends one timestamped line per call, and Reset empties the file. Each method opens and closes
 * the file within the call, so no handle stays open between calls. Every I/O exception is caught
 * and ignored, so a failed log write never reaches the caller.
 */
using System;
using System.IO;

namespace PPTRemote
{
    class DebugLog
    {
        /// <summary>
        /// Built once when the object is created, from the user data path as it is at that moment.
        /// </summary>
        public string fileName = PPTRemote.mUserDataPath + @"\DebugLog.txt";
        private string CRLF = "\r\n";

        public DebugLog()
            {
                if (!File.Exists(fileName))
                {
                    try
                    {
                                                
                        using (StreamWriter w = new StreamWriter(File.Open(fileName, FileMode.Create)))
                        {
                            DateTime Now = System.DateTime.Now;
                            // Day of week, day number, month name and 24-hour time; the year is
                            // not included.
                            string CurrDate = Now.DayOfWeek + " " + Now.Day + " " + Now.ToString("MMMM") + " " + Now.ToString("HH:mm:ss");
                            w.Write("DEBUG LOG CREATED: " + CurrDate + CRLF + CRLF);
                            w.Close();
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                    }

                }
                
         }
         
        public void LogMessageToFile(string msg)
        {
            try
            {
                using (StreamWriter w = File.AppendText(fileName))
                {
                    // The G format gives the current culture's short date plus long time, and a
                    // full stop is appended after the message.
                    string logLine = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                    w.WriteLine(logLine);
                    w.Flush();
                    w.Close();
                   

                }
            }
            catch
            {
            }
            finally
            {
            }
        }

        public void Reset()
        {
            try
            {
                // FileMode.Create truncates an existing log, so afterwards the file holds only one
                // empty line and no header.
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    using (TextWriter tw = new StreamWriter(fs))
                        tw.WriteLine("");
                }
            }
            catch
            {
            }
            finally
            {
            }
        }
    }
}
