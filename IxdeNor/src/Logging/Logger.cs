/*
 * Appends timestamped lines to a per-user UTF-16 text file and rolls the file over once an
 * estimated size is reached. The constructor opens the file in append mode and starts the size
 * count from the file's current length. _Write stamps, writes, flushes and counts each line, then
 * calls Rolling at the limit; Rolling keeps one previous file. Failures while writing are
 * swallowed instead of reaching callers.
 */
namespace Logging
{
    using System;
    using System.IO;
    using System.Text;

    public class Logger : IDisposable
    {
        private const string EXTENSION = ".txt";
        private string _dir;
        private string _fileNameWithoutExtension;
        private StreamWriter _sw;
        private long _size;
        /// <summary>
        /// 0x300000 is 3,145,728 bytes. At two bytes counted per character, rolling happens after
        /// about 1,572,864 characters of message text.
        /// </summary>
        private const long ROLLING_SIZE = 0x300000;

        public Logger(string iDir, string iFileNameWithoutExtension)
        {
            try
            {
                if (!new DirectoryInfo(iDir).Exists)
                {
                    Directory.CreateDirectory(iDir);
                }
                // For example, name DORMELIO.service and user SYSTEM give
                // DORMELIO.service.SYSTEM.txt, so each account writes to its own file.
                string path = Path.Combine(iDir, iFileNameWithoutExtension + "." + Environment.UserName + EXTENSION);
                FileInfo info = new FileInfo(path);
                if (info.Exists)
                {
                    // Appending continues an existing file, so its current length counts toward
                    // the rolling limit.
                    this._size = info.Length;
                }
                // If any step here throws, _sw stays null; later writes then fail inside _Write's
                // catch, and nothing is logged.
                this._sw = new StreamWriter(path, true, Encoding.Unicode);
                this._dir = iDir;
                this._fileNameWithoutExtension = iFileNameWithoutExtension;
                this.Debug("Start Application.");
            }
            catch (Exception)
            {
            }
        }

        public void Debug(string iText)
        {
        }

        public void Debug(Exception iEx)
        {
            try
            {
                this._Write("[DBG]:" + iEx.ToString() + System.Environment.NewLine + iEx.StackTrace);
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (this._sw != null)
            {
                this.Debug("Dispose logger.");
                this._sw.Close();
                this._sw.Dispose();
            }
        }

        private void _Write(string iText)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(DateTime.Now.ToString("[yyyy/MM/dd HH:mm:ss.ffff]"));
                builder.Append(iText);
                this._sw.WriteLine(builder.ToString());
                // Flushing after every line keeps the file complete if the process ends abruptly.
                this._sw.Flush();
                // Counts two bytes per character of the message text, which matches UTF-16.
                this._size += iText.Length * 2L;
                if (ROLLING_SIZE <= this._size)
                {
                    this.Rolling();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Rolling()
        {
            try
            {
                this._sw.Close();
                this._sw = null;
                string sourceFileName = Path.Combine(this._dir, this._fileNameWithoutExtension + "." + Environment.UserName + EXTENSION);
                string destFileName = Path.Combine(this._dir, this._fileNameWithoutExtension + "." + Environment.UserName + ".Rolling" + EXTENSION);
                // Deleting first lets File.Move succeed, since Move fails when the target exists;
                // as a result, only one rolled file is kept.
                File.Delete(destFileName);
                File.Move(sourceFileName, destFileName);
                this._sw = new StreamWriter(sourceFileName, true, Encoding.Unicode);
                this._size = 0L;
            }
            catch (Exception)
            {
            }
        }

        public void Error(string iText)
        {
            this._Write("[ERR]:" + iText);
        }

        public void Write(string iText)
        {
            this._Write(":" + iText);
        }

        public void Write(Exception iEx)
        {
            try
            {
                this._Write(":" + iEx.ToString() + System.Environment.NewLine + iEx.StackTrace);
            }
            catch (Exception)
            {
            }
        }
    }
}
